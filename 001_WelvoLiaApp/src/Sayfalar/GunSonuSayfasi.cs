/*
 * Shows today's day-end summary above a table of days already closed, and lets the user close
 * today. Yenile recomputes the summary with KO.GunSonuHazirla on every refresh and reloads the
 * closed days. Kapat recomputes it again, refuses a day already closed, and offers each no-show
 * candidate as a checkbox. Only the checked reservation ids and the note go to KO.GunSonuKapat.
 * With the "disa.aktar" permission, rows open a PDF report, the table can be exported, and a guest
 * list can be printed for a chosen night.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Günlük kapanış: o günün özeti ve geçmiş günlerin tutanakları.</summary>
public sealed class GunSonuSayfasi : KonaklamaSayfa
{
    private readonly Tablo _t = new();
    /// <summary>
    /// Holds the summary card; Yenile clears and rebuilds it each time so old cards do not pile up.
    /// </summary>
    private readonly StackPanel _ozet = new();

    public GunSonuSayfasi() : base("Gün sonu", "Günün giriş / çıkış, doluluk, tahsilat ve depozito özeti. "
        + "Gelmeyen misafirleri siz seçersiniz (otomatik işaretlenmez); kapatılan günün özeti dondurulur.") { }

    protected override void Kur()
    {
        _t.Kolon<GunSonu>("Gün", x => x.Tarih, KolonTuru.Tarih)
          .Kolon<GunSonu>("Giriş", x => x.Giris, KolonTuru.Sayi)
          .Kolon<GunSonu>("Çıkış", x => x.Cikis, KolonTuru.Sayi)
          .Kolon<GunSonu>("Konaklayan", x => x.Konaklayan, KolonTuru.Sayi)
          .Kolon<GunSonu>("Boş birim", x => x.BosBirim, KolonTuru.Sayi)
          .Kolon<GunSonu>("Gelmedi", x => x.Gelmedi, KolonTuru.Sayi)
          .Kolon<GunSonu>("Tahsilat", x => x.TahsilatKurus, KolonTuru.Para)
          .Kolon<GunSonu>("Açık bakiye", x => x.AcikBakiyeKurus, KolonTuru.Para)
          .Kolon<GunSonu>("Kapatan", x => x.Kapatan);
        if (RezYaz) Eylem("Bugünü kapat…", Kapat, stil: "BirincilDugme");
        if (Var("disa.aktar"))
        {
            // The row-open handler is attached only with export permission, so without it opening
            // a row does nothing. The row is cast to GunSonu and its Id selects the report.
            _t.Acildi += o => BelgeAktar(() => new CiktiServisi(Db, O).GunSonuTutanagi(((GunSonu)o).Id),
                "Gün sonu tutanağı", "pdf");
            DisaAktarEylemleri(k => _t.RaporTablosu("Gün sonu kayıtları", "", k), _t);
        }
        if (Var("disa.aktar"))
            Eylem("Konaklayan listesi…", () =>
            {
                // The prompt is pre-filled with today, and a blank or cancelled answer exits
                // without a message.
                var yaz = Ui.Sor("Konaklayan misafir listesi", "Hangi gece? (gg.aa.yyyy)", Tarih.Yaz(Bugun));
                if (string.IsNullOrWhiteSpace(yaz)) return;
                // The exact pattern requires two-digit day and month and a four-digit year, so a
                // day written without a leading zero is rejected with a warning.
                if (!DateOnly.TryParseExact(yaz.Trim(), "dd.MM.yyyy", out var gece))
                { Bildirim.Goster("Tarihi gg.aa.yyyy biçiminde yazın.", BildirimTuru.Uyari); return; }
                BelgeAktar(() => new SektorBelgeleri(Db, O).KonaklayanListesi(gece),
                    "Konaklayan listesi " + Tarih.Yaz(gece), "pdf");
            }, ipucu: "Seçilen gecede konaklayanlar (kimlik no yazılmaz; KBS bildirimi yerine geçmez)");
        Icerik(Ui.Dikey(_ozet, Ui.Bosluk(10), Ui.Metin("KAPATILAN GÜNLER", 11.5, "Metin3", FontWeights.SemiBold, true), _t.Grid));
    }

    public override void Yenile()
    {
        var bugun = KO.GunSonuHazirla(Bugun);
        _ozet.Children.Clear();
        // A non-null Kapanmis marks today as already closed, and the name of whoever closed it is
        // appended.
        var f = new Form().SaltOkunur("Bugün", $"{Tarih.Yaz(Bugun)}" + (bugun.Kapanmis is null ? "" : $" · KAPATILDI ({bugun.Kapanmis.Kapatan})"))
            .SaltOkunur("Giriş / çıkış", $"{bugun.Giris} giriş · {bugun.Cikis} çıkış")
            .SaltOkunur("Konaklayan / boş", $"{bugun.Konaklayan} konaklayan · {bugun.BosBirim} boş birim · {bugun.Kirli} temizlenecek")
            .SaltOkunur("Tahsilat", Para.Yaz(bugun.Tahsilat) + (bugun.TahsilatYontem.Count > 0
                ? " (" + string.Join(", ", bugun.TahsilatYontem.Select(x => KonaklamaServisi.YontemAd(x.Key) + " " + Para.Yaz(x.Value))) + ")" : ""))
            .SaltOkunur("Depozito (net)", Para.Yaz(bugun.Depozito))
            .SaltOkunur("Açık bakiyeler", Para.Yaz(bugun.AcikBakiye))
            .SaltOkunur("Gelmeyen adayı", bugun.GelmeyenAdaylar.Count == 0 ? "yok"
                : string.Join(", ", bugun.GelmeyenAdaylar.Select(x => x.Rez.No + " (" + x.Birim + ")")), true)
            .SaltOkunur("Açık arıza", bugun.AcikAriza.ToString());
        _ozet.Children.Add(Ui.Kart(f.Ciz(2)));
        _t.Doldur(KO.GunSonlari());
    }

    private void Kapat()
    {
        // The summary is rebuilt at click time rather than reused from Yenile, so a day closed
        // since the last refresh is caught and reported as a business-rule error.
        var bugun = KO.GunSonuHazirla(Bugun);
        if (bugun.Kapanmis is not null)
            throw new WelvoLia.Core.Ortak.IsKuraliHatasi("Bugün zaten kapatıldı.");
        var f = new Form();
        // Each checkbox key is "g_" plus the reservation id, for example "g_42". The submit
        // handler rebuilds the same key to read it back.
        foreach (var a in bugun.GelmeyenAdaylar)
            f.Onay("g_" + a.Rez.Id, $"{a.Rez.No} · {a.Birim} · {a.Misafir} · giriş {Tarih.Yaz(a.Rez.Giris)} → \"Gelmedi\" işaretle");
        f.CokSatir("not", "Gün sonu notu");
        FormPaneli("Gün sonu · " + Tarih.Yaz(Bugun), f, () =>
        {
            // The candidates captured in bugun are filtered by their checkboxes, so only ticked
            // reservations are sent and unticked ones are passed over.
            var onay = bugun.GelmeyenAdaylar.Where(x => f.Onay("g_" + x.Rez.Id)).Select(x => x.Rez.Id).ToList();
            KO.GunSonuKapat(Bugun, onay, f.Metin("not"));
            Bildirim.Goster("Gün kapatıldı."); return true;
        }, "Günü kapat",
        Ui.Metin(bugun.GelmeyenAdaylar.Count == 0
            ? "Giriş yapmamış misafir yok."
            : "Girişi bugün ya da önce olup hâlâ gelmemiş rezervasyonlar. Yalnız işaretlediğiniz \"Gelmedi\" olur.",
            12, "Metin3", null, true));
    }
}
