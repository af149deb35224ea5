namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Disa aktarilan dosya, adi, geri okuma karsilastirmasi ve yazilan hucre sayisi.
/// </summary>
public sealed record DisaAktarim(byte[] Dosya, string Ad, ExcelKarsilastir.Sonuc Karsilastirma, int YazilanHucre);
