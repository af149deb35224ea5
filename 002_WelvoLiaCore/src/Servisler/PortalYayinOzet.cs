namespace WelvoLia.Core.Servisler;

/// <summary>Müşteri portalına yapılan yayının sürümü, müşteri ve kayıt sayısı.</summary>
public sealed record PortalYayinOzet(long Surum, int Cari, int Kayit);
