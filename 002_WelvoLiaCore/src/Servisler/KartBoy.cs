namespace WelvoLia.Core.Servisler;

/// <summary>Ana ekran kartının boyu: S bir sütun, M iki sütun, L tüm satır.</summary>
public enum KartBoy { S, M, L }
