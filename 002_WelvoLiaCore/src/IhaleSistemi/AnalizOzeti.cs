/*
 * Summarizes one analysis and derives its display status from the archive state, the error text
 * and the rayiç counts.
 */
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>Bir analizin özeti: analiz, bilgi, çözüm sonucu, hata ve eksik/güncellenecek rayiç sayıları.</summary>
public sealed record AnalizOzeti(
    BirimFiyatAnaliz Analiz, AnalizBilgi? Bilgi, AnalizSonuc? Sonuc,
    string Hata, int EksikRayic, int Guncellenecek)
{
    public bool Arsiv => Bilgi?.Durum == AnalizDurumu.Arsiv;
    /// <summary>
    /// The checks run in order: archive comes before an error, an error before missing rayiç, and
    /// missing rayiç before pending updates.
    /// </summary>
    public string DurumAd => Arsiv ? "Arşiv" : Hata != ""
           ? "Hesap hatası" : EksikRayic > 0 ? "Eksik rayiç"
           : Guncellenecek > 0 ? "Güncelleme bekliyor" : "Güncel";
    /// <summary>
    /// Returns 0 when Sonuc is null or the type has no entry in Turler.
    /// </summary>
    public long Tur(AnalizSatirTuru t) => Sonuc?.Turler.GetValueOrDefault(t) ?? 0;
}
