namespace WelvoLia.Core.Servisler;

/// <summary>Sistem sağlığı ölçümünün sonucu.</summary>
public enum SaglikDurumu { Iyi, Uyari, Sorun }
