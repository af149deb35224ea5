/*
 * Turns one timesheet row, and optionally its period pay figures, into the display strings and
 * colours a page shows. Olustur is the only way values get in: it fills every property once
 * through init setters. The pay columns stay empty when no pay object is given.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Ekrandaki bir puantaj satırı: <see cref="PuantajSatir"/>'dan sayfanın gösterdiği biçime çevrilmiş hali.</summary>
public sealed class PuantajSatirVm
{
    public int PersonelId { get; init; }
    public string Ad { get; init; } = "";
    public string Gorev { get; init; } = "";
    /// <summary>
    /// Gunler and Renk are built from the same day list in the same order, so index i refers to the
    /// same day in both.
    /// </summary>
    public string[] Gunler { get; init; } = System.Array.Empty<string>();
    public string[] Renk { get; init; } = System.Array.Empty<string>();
    public string Gun { get; init; } = "";
    public string Saat { get; init; } = "";
    public string Fm { get; init; } = "";
    public string Izin { get; init; } = "";
    public string Rapor { get; init; } = "";
    public string Devamsiz { get; init; } = "";
    public string Tatil { get; init; } = "";
    public string HakEdilen { get; init; } = "";
    public string Odenen { get; init; } = "";
    public string Kalan { get; init; } = "";
    /// <summary>Kalan hakedişin rengi: borçlu (kalan &gt; 0) turuncu, fazla ödenmiş (kalan &lt; 0) kırmızı, eşitse düz.</summary>
    public string? KalanRenk { get; init; }
    public string UcretIpucu { get; init; } = "";

    public static PuantajSatirVm Olustur(PuantajSatir s, DonemUcret? u = null)
    {
        return new PuantajSatirVm
        {
            PersonelId = s.Personel.Id,
            Ad = s.Personel.AdSoyad,
            Gorev = s.Personel.Gorev,
            Gunler = s.Gunler.Select(g => g.Metin).ToArray(),
            Renk = s.Gunler.Select(g => g.Renk is { Length: 7 } r ? "#66" + r[1..] : g.TatilGunu ? "#18808080" : null).ToArray(),
            Gun = s.Personel.UcretTuru switch { UcretTuru.Gunluk => PersonelServisi.GunKatsayiYaz(s.GunKatsayi), UcretTuru.Saatlik => "", _ => s.CalisilanGun.ToString() },
            Saat = s.Personel.UcretTuru == UcretTuru.Saatlik ? Tarih.Sure(s.CalisilanDk) : "",
            Fm = Tarih.Sure(s.FazlaDk),
            Izin = s.Izin.ToString(),
            Rapor = s.Rapor.ToString(),
            Devamsiz = s.Devamsiz.ToString(),
            Tatil = s.TatilCalisma.ToString(),
            HakEdilen = u == null ? "" : !u.UcretTanimli ? "ücret yok"
                : Para.Yaz(u.HakEdilen) + (u.KesinVar ? (u.Fark != 0 ? " *" : "") : " ≈"),
            Odenen = u == null || !u.UcretTanimli ? "" : Para.Yaz(u.Odenen),
            Kalan = u == null || !u.UcretTanimli ? "" : Para.Yaz(u.Kalan),
            KalanRenk = u == null ? null : (u.Kalan > 0 ? "#33E2B04A" : u.Kalan < 0 ? "#33F0665E" : null),
            UcretIpucu = u == null ? "" : !u.UcretTanimli ? "Personel kartında ücret girilmemiş."
                : (u.KesinVar
                    ? "Kesinleşmiş hak ediş" + (u.Fark != 0 ? $" — puantaj değişti, yeni hesap {Para.Yaz(u.Hesaplanan)} (fark {Para.Yaz(u.Fark)}). Personel hesabından \"Farkı kaydet\"." : "")
                    : "≈ Puantajdan hesaplandı, henüz kesinleşmedi (ödeme yapılınca kesinleşir).") + "\n" + string.Join("\n", u.Dokum),
        };
    }
}
