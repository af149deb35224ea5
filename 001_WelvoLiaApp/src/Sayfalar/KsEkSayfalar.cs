/*
 * Two personal-finance pages built on the Sayfa base: one lists assets in a table and edits them
 * in a form panel, the other builds a chosen personal report and shows it in a table. Each page
 * reaches its service through the S property, which calls Ks.S with the current Db and O on every
 * access. Kur sets up columns, event handlers, actions and layout, and Yenile loads data into the
 * table. The report page keeps the last report it built in _son, so the export actions save what
 * is on screen.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using System.Windows;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

// ----------------------------- Varlıklarım -----------------------------
public sealed class KsVarlikSayfasi : Sayfa
{
    private readonly Tablo _t = new Tablo();
    public KsVarlikSayfasi() : base("Varlıklarım",
        "Araç, elektronik, ev eşyası… Alış bilgisi, garanti bitişi, tahmini değer ve bakım tarihi. " +
        "Tahmini değer sizin girdiğiniz bilgidir; piyasa değeri değildir.") { }
    private KisiselServisi S => Ks.S(Db, O);

    protected override void Kur()
    {
        // The next-maintenance column adds BakimPeriyotGun days to SonBakim, so a 90-day period
        // shows a date 90 days after the last maintenance. If either value is missing, the column
        // shows a dash.
        _t.Kolon<KsVarlik>("Varlık", x => x.Ad, KolonTuru.Metin, 1.4)
          .Kolon<KsVarlik>("Tür", x => x.Tur, KolonTuru.Metin)
          .Kolon<KsVarlik>("Alış", x => x.AlisTarihi.HasValue ? Tarih.Yaz(x.AlisTarihi.Value) : "—", KolonTuru.Metin)
          .Kolon<KsVarlik>("Alış tutarı", x => x.AlisKurus.HasValue ? Para.Yaz(x.AlisKurus.Value) : "—", KolonTuru.Metin)
          .Kolon<KsVarlik>("Garanti bitişi", x => x.GarantiBitis.HasValue ? Tarih.Yaz(x.GarantiBitis.Value) : "—", KolonTuru.Metin)
          .Kolon<KsVarlik>("Tahmini değer", x => x.TahminiDegerKurus.HasValue ? Para.Yaz(x.TahminiDegerKurus.Value) : "—", KolonTuru.Metin)
          .Kolon<KsVarlik>("Sonraki bakım", x => x.BakimPeriyotGun.HasValue && x.SonBakim.HasValue
              ? Tarih.Yaz(x.SonBakim.Value.AddDays(x.BakimPeriyotGun.Value)) : "—", KolonTuru.Metin);
        // Write permission is checked on every row activation, so without it rows only display and
        // never open the form.
        _t.Acildi += o => { if (Yazabilir("kisisel", "kisisel.yaz")) Formu((KsVarlik)o); };
        // The add action is created only if write permission holds when Kur runs.
        if (Yazabilir("kisisel", "kisisel.yaz"))
            Eylem("+ Varlık", () => Formu(new KsVarlik()), "BirincilDugme");
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile() => _t.Doldur(S.Varliklar());

    private void Formu(KsVarlik v)
    {
        // For a new record (Id 0) the "Elimde" checkbox starts checked; for an existing one it
        // mirrors Aktif.
        var f = new Form()
            .Metin("ad", "Ad", v.Ad, true)
            .Metin("tur", "Tür", v.Tur, false, "Araç, elektronik, ev, mücevher…")
            .Tarih("at", "Alış tarihi", v.AlisTarihi)
            .Para("ak", "Alış tutarı", v.AlisKurus)
            .Tarih("gb", "Garanti bitişi", v.GarantiBitis)
            .Para("td", "Tahmini değer", v.TahminiDegerKurus)
            .Tarih("dt", "Değer tarihi", v.DegerTarihi)
            .Sayi("bp", "Bakım aralığı (gün)", v.BakimPeriyotGun)
            .Tarih("sb", "Son bakım", v.SonBakim)
            .CokSatir("not", "Not", v.Not)
            .Onay("aktif", "Elimde", v.Id == 0 || v.Aktif);
        // New records get the "Yeni varlık" title, and existing ones are titled with their name.
        // On save, a fresh KsVarlik is built from the form values and keeps the original Id.
        FormPaneli(v.Id == 0 ? "Yeni varlık" : v.Ad, f, () =>
        {
            S.VarlikKaydet(new KsVarlik
            {
                Id = v.Id, Ad = f.Metin("ad"), Tur = f.Metin("tur"),
                AlisTarihi = f.Tarih("at"), AlisKurus = f.ParaBos("ak"),
                GarantiBitis = f.Tarih("gb"), TahminiDegerKurus = f.ParaBos("td"),
                DegerTarihi = f.Tarih("dt"), BakimPeriyotGun = f.Sayi("bp"),
                SonBakim = f.Tarih("sb"), Not = f.Metin("not"), Aktif = f.Onay("aktif"),
            });
            return true;
        });
    }
}

// ----------------------------- Kişisel raporlar -----------------------------
public sealed class KsRaporSayfasi : Sayfa
{
    /// <summary>
    /// Each Deger key must match a case in the switch in Yenile. "kategori" has no case of its own
    /// and reaches the expense category report through the default branch.
    /// </summary>
    private static readonly (string Deger, string Ad)[] Raporlar =
    {
        ("kategori", "Kategoriye göre harcama"),
        ("kategori_gelir", "Kategoriye göre gelir"),
        ("gelirgider", "Aylık gelir - gider (12 ay)"),
        ("butce", "Bütçe durumu"),
        ("birikim", "Birikim hedefleri"),
        ("borc", "Borç ve alacaklar"),
        ("abonelik", "Abonelikler"),
        ("yukumluluk", "Yaklaşan ödemeler (60 gün)"),
        ("netdeger", "Net değer (varlık − yükümlülük)"),
    };

    /// <summary>
    /// _son stays null until Yenile first runs, and both export actions do nothing while it is
    /// null.
    /// </summary>
    private RaporTablo? _son;
    private readonly Tablo _t = new Tablo();
    private readonly ComboBox _rapor = new ComboBox { MinWidth = 240 };
    private readonly DatePicker _bas = new DatePicker(), _bit = new DatePicker();

    public KsRaporSayfasi() : base("Kişisel raporlar",
        "Kategoriye göre harcama, aylık gelir-gider, bütçe, birikim, borç, abonelik ve yaklaşan " +
        "ödemeler. Excel / CSV / PDF olarak alınabilir.") { }
    private KisiselServisi S => Ks.S(Db, O);

    protected override void Kur()
    {
        foreach (var (deger, ad) in Raporlar) _rapor.Items.Add(new Secenek(deger, ad));
        _rapor.SelectedIndex = 0;
        // By default the range runs from the first day of the current month to today, so on the
        // 15th it covers the 1st through the 15th.
        var bas = O.Saat.Bugun;
        _bas.SelectedDate = new DateTime(bas.Year, bas.Month, 1);
        _bit.SelectedDate = bas.ToDateTime(TimeOnly.MinValue);
        // The handlers are attached after the default dates are set, so setup itself does not
        // trigger a rebuild. After that, every change rebuilds the report.
        _rapor.SelectionChanged += (_, _) => Yenile();
        _bas.SelectedDateChanged += (_, _) => Yenile();
        _bit.SelectedDateChanged += (_, _) => Yenile();
        Eylem("Excel", () => { if (_son != null) Sayfa.Kaydet(_son, "xlsx"); });
        Eylem("PDF", () => { if (_son != null) Sayfa.Kaydet(_son, "pdf"); });
        Icerik(ListeDuzeni(_t, _rapor, _bas, _bit));
    }

    public override void Yenile()
    {
        var s = S;
        // An empty picker falls back to DateTime.Today rather than O.Saat.
        var bas = DateOnly.FromDateTime(_bas.SelectedDate ?? DateTime.Today);
        var bit = DateOnly.FromDateTime(_bit.SelectedDate ?? DateTime.Today);
        // Only the two category reports use the picked dates. The others use fixed windows of 12
        // months or 60 days, or take no range at all.
        _son = ((_rapor.SelectedItem as Secenek)?.Deger as string) switch
        {
            "kategori_gelir" => s.KategoriRaporu(bas, bit, true),
            "gelirgider" => s.GelirGiderRaporu(12),
            "butce" => s.ButceRaporu(),
            "birikim" => s.BirikimRaporu(),
            "borc" => s.BorcRaporu(),
            "abonelik" => s.AbonelikRaporu(),
            "yukumluluk" => s.YukumlulukRaporu(60),
            "netdeger" => s.NetDegerRaporu(),
            _ => s.KategoriRaporu(bas, bit),
        };
        RaporlarSayfasi.TabloDoldur(_t, _son);
    }
}
