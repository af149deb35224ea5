/*
 * Shows organisation units as an indented tree table and lets users with "ayar.yonet" create and
 * edit them. When the accounting module is open and the user has "muhasebe.gor", it also offers a
 * per-unit income and expense report for a date range. Kur sets the columns and event handlers
 * once. Yenile refills the table from the service tree, including inactive units only when the
 * checkbox is ticked. Opening a row leads to Duzenle, which builds one form for both viewing and
 * editing. Without edit permission that form appears in a plain panel with no save action.
 */
using System.Windows;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Organizasyon: şirketin en üstünden personele kadar bağlı şirket / şube / departman / lokasyon / ekip ağacı.
/// Personel birimlere tarih aralıklı atanır (geçmişi de korunur); belgelerde masraf / gelir kaynağı olarak birim seçilir ve
/// birime göre gelir-gider bu sayfadan görülür.</summary>
public sealed class OrganizasyonSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly System.Windows.Controls.CheckBox _pasif = new() { Content = "Pasifleri göster", VerticalAlignment = VerticalAlignment.Center };

    public OrganizasyonSayfasi() : base("Organizasyon",
        "Şirketin bağlı şirket, şube, departman, lokasyon ve ekip yapısı. Personel birimlere tarih aralıklı atanır; belgelerde masraf / gelir kaynağı olarak birim seçilir.")
    { }

    /// <summary>
    /// A new service is built from Db and O on every read.
    /// </summary>
    private OrganizasyonServisi S => new(Db, O);

    protected override void Kur()
    {
        // Indentation is Derinlik times four spaces, plus "└ " below the root level. At depth 2
        // the name gets eight spaces and "└ " in front of it.
        _t.Kolon<OrgDugum>("Birim", x => new string(' ', x.Derinlik * 4) + (x.Derinlik > 0 ? "└ " : "") + x.Birim.Ad, KolonTuru.Metin, 2.6)
          .Kolon<OrgDugum>("Tür", x => OrganizasyonServisi.TurAd(x.Birim.Tur))
          .Kolon<OrgDugum>("Kod", x => x.Birim.Kod, KolonTuru.Metin, 0.6)
          .Kolon<OrgDugum>("Sorumlu", x => x.Birim.Sorumlu)
          .Kolon<OrgDugum>("Bugün çalışan", x => x.AktifPersonel, KolonTuru.Sayi, 0.7)
          .Kolon<OrgDugum>("Durum", x => x.Birim.Aktif ? "" : "Pasif", KolonTuru.Rozet, 0.6, x => x.Birim.Aktif ? null : "#22808080");
        // The cast holds because the table is only ever filled with OrgDugum rows from Agac.
        _t.Acildi += o => Duzenle(((OrgDugum)o).Birim);
        _pasif.Click += (_, _) => Yenile();
        if (O.Var("ayar.yonet")) Eylem("+ Birim", Yeni, "BirincilDugme");
        if (O.ModulAcik("muhasebe") && O.Var("muhasebe.gor")) Eylem("Birime göre gelir / gider", GelirGider);
        Icerik(ListeDuzeni(_t, _pasif));
    }

    /// <summary>
    /// IsChecked is nullable, and comparing it with true treats an unset state as unticked.
    /// </summary>
    public override void Yenile() => _t.Doldur(S.Agac(_pasif.IsChecked == true));
    /// <summary>
    /// Without the permission this does nothing, with no message.
    /// </summary>
    public override void Yeni() { if (O.Var("ayar.yonet")) Duzenle(new OrgBirim()); }

    private void Duzenle(OrgBirim b)
    {
        // Parent choices come from S.Agac() called with no argument, labelled by path. Only the
        // unit being edited is excluded, so it can't pick itself as its parent.
        var ust = S.Agac().Where(x => x.Birim.Id != b.Id).Select(x => new Secenek(x.Birim.Id, x.Yol)).ToList();
        var f = new Form()
            .Secim("tur", "Tür", Enum.GetValues<OrgTuru>().Select(t => new Secenek(t, OrganizasyonServisi.TurAd(t))), b.Tur)
            .Metin("ad", "Ad", b.Ad, true).Secim("ust", "Bağlı olduğu birim", ust, b.UstId, false, true, "Boş = şirketin doğrudan altında")
            .Metin("kod", "Kod", b.Kod).Metin("sorumlu", "Sorumlu", b.Sorumlu).Metin("adres", "Adres / konum", b.Adres, false, "", true)
            .CokSatir("not", "Not", b.Not);
        // The Aktif checkbox exists only for saved units. New units are always stored as active,
        // as shown in the save lambda.
        if (b.Id > 0) f.Onay("aktif", "Aktif", b.Aktif);
        if (!O.Var("ayar.yonet")) { PanelAc(b.Ad, f.Ciz(2)); return; }
        FormPaneli(b.Id == 0 ? "Yeni birim" : b.Ad, f, () =>
        {
            // A new OrgBirim is built instead of changing b. Id 0 marks a new unit, and an empty
            // parent choice means the unit sits directly under the company.
            S.BirimKaydet(new OrgBirim { Id = b.Id, Tur = f.Secili<OrgTuru>("tur"), Ad = f.Metin("ad"), UstId = f.SeciliId("ust"),
                Kod = f.Metin("kod"), Sorumlu = f.Metin("sorumlu"), Adres = f.Metin("adres"), Not = f.Metin("not"), Aktif = b.Id == 0 || f.Onay("aktif") });
            Bildirim.Goster("Birim kaydedildi.");
            return true;
        }, "Kaydet");
    }

    /// <summary>Seçilen tarih aralığında her birimin gelir / gider tutarı — kesin belgelerden ve belgeye atanmış birimden.</summary>
    private void GelirGider()
    {
        // The range defaults to 1 January of the current year through today.
        var f = new Form().Tarih("bas", "Başlangıç", new DateOnly(Bugun.Year, 1, 1)).Tarih("bit", "Bitiş", Bugun);
        FormPaneli("Birime göre gelir / gider", f, () =>
        {
            var veri = S.BirimMaliyetleri(f.TarihZorunlu("bas"), f.TarihZorunlu("bit"));
            // Fark is computed per row as Gelir minus Gider. For example, 1,000 of income and
            // 1,500 of expense show -500.
            var t = new Tablo().Kolon<BirimMaliyet>("Birim", x => x.Birim, KolonTuru.Metin, 2).Kolon<BirimMaliyet>("Gelir", x => x.Gelir, KolonTuru.Para).Kolon<BirimMaliyet>("Gider", x => x.Gider, KolonTuru.Para).Kolon<BirimMaliyet>("Fark", x => x.Gelir - x.Gider, KolonTuru.Para);
            t.Doldur(veri);
            PanelAc("Birime göre gelir / gider", Ui.Dikey(Ui.Metin("Kesin belgelerin KDV hariç matrahı. Belgeye birim, belge kartındaki \"Masraf kaynağı…\" ile atanır; atanmamışlar ayrı satırda.", 12, "Metin3"), Ui.Bosluk(8), t.Grid));
            // It returns false after opening the result panel, whereas the save handlers return
            // true.
            return false;
        }, "Göster");
    }
}
