/*
 * Lists maintenance and fault records per unit and lets users with write access on "konaklama" /
 * "kat.hizmet" open new records and close open ones. Kur defines the table columns, routes a row
 * open to Ac and adds the actions. Yenile reloads the unit-number lookup before filling the table
 * from KO.Arizalar. Yeni collects a new record and passes it to KO.ArizaAc. Ac shows a record
 * read-only and, only for an open record when the user has write access, adds a closing form that
 * calls KO.ArizaKapat.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Konaklama / kat hizmetleri: odadaki arıza ve bakım işleri.</summary>
public sealed class ArizaSayfasi : KonaklamaSayfa
{
    private readonly Tablo _t = new();
    /// <summary>
    /// Maps BirimId to the unit's No for display. It starts empty, so cells show "?" until Yenile
    /// fills it, and ids missing from it keep showing "?".
    /// </summary>
    private Dictionary<int, string> _no = [];

    public ArizaSayfasi() : base("Bakım ve arıza", "Odadaki arıza ve bakım işleri. "
        + "\"Birimi satıştan kaldır\" seçilirse birim Bakımda olur; kayıt kapanınca temizliğe döner. "
        + "Maliyet girilirse konaklama giderine yazılır.") { }

    protected override void Kur()
    {
        _t.Kolon<BakimAriza>("Birim", x => _no.GetValueOrDefault(x.BirimId, "?"), genislik: 0.6)
          .Kolon<BakimAriza>("Arıza", x => x.Baslik, genislik: 2)
          .Kolon<BakimAriza>("Öncelik", x => x.Oncelik == 1 ? "Acil" : x.Oncelik == 3 ? "Düşük" : "Normal",
            KolonTuru.Rozet, genislik: 0.6, renk: x => x.Oncelik == 1 && x.Durum == ArizaDurumu.Acik ? "#33EF5F57" : null)
          .Kolon<BakimAriza>("Durum", x => x.Durum == ArizaDurumu.Acik
                ? (x.BirimKapatildi ? "Açık · satışa kapalı" : "Açık") : "Kapandı", KolonTuru.Rozet, genislik: 0.9,
            renk: x => x.Durum == ArizaDurumu.Acik ? "#33E8B339" : "#223FBF7F")
          .Kolon<BakimAriza>("Açılış", x => x.Acilis, KolonTuru.Tarih)
          .Kolon<BakimAriza>("Bildiren", x => x.Bildiren)
          .Kolon<BakimAriza>("Maliyet", x => x.MaliyetKurus == 0 ? null : x.MaliyetKurus, KolonTuru.Para);
        // A row open casts the bound item to BakimAriza, so the table must only be filled with
        // BakimAriza rows.
        _t.Acildi += o => Ac((BakimAriza)o);
        // The add button is shown only with write access, and Yeni repeats the same check itself.
        if (Yazabilir("konaklama", "kat.hizmet"))
            Eylem("+ Arıza / bakım", Yeni, stil: "BirincilDugme");
        DisaAktarEylemleri(k => _t.RaporTablosu(Baslik, "", k), _t);
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile()
    {
        // The lookup is rebuilt before Doldur because the Birim column selector reads _no when
        // rows are drawn. AsNoTracking keeps this read-only query out of change tracking.
        _no = Db.Birimler.AsNoTracking().ToDictionary(b => b.Id, b => b.No);
        _t.Doldur(KO.Arizalar());
    }

    public override void Yeni()
    {
        if (!Yazabilir("konaklama", "kat.hizmet")) return;
        var f = new Form()
            .Secim("birim", "Birim", BirimSecenek(), null, true, true, "", true, false)
            .Metin("baslik", "Arıza / iş", zorunlu: true, ipucu: "ör. Klima su damlatıyor")
            .CokSatir("aciklama", "Açıklama")
            .Secim("oncelik", "Öncelik", new[] { new Secenek(1, "Acil"), new Secenek(2, "Normal"), new Secenek(3, "Düşük") }, deger: 2)
            .Onay("kapat", "Birimi satıştan kaldır (Bakımda)");
        FormPaneli("Yeni arıza / bakım kaydı", f, () =>
        {
            // The null-forgiving .Value assumes a unit was selected and throws if none was.
            KO.ArizaAc(f.SeciliId("birim")!.Value, f.Metin("baslik"), f.Metin("aciklama"), f.Secili<int>("oncelik"), f.Onay("kapat"));
            Bildirim.Goster("Kayıt açıldı."); return true;
        });
    }

    private void Ac(BakimAriza a)
    {
        var f = new Form()
            .SaltOkunur("Birim", _no.GetValueOrDefault(a.BirimId, "?"))
            .SaltOkunur("Arıza", a.Baslik)
            .SaltOkunur("Açıklama", a.Aciklama, genis: true)
            .SaltOkunur("Açılış", $"{Tarih.Yaz(a.Acilis)} · {a.Bildiren}");
        // A closed record only gets its closing date and resolution appended. An empty string is
        // shown when Kapanis is null, and no editing is offered.
        if (a.Durum == ArizaDurumu.Kapandi)
        {
            f.SaltOkunur("Kapanış", a.Kapanis is { } k ? Tarih.Yaz(k) : "").SaltOkunur("Yapılan", a.Cozum, genis: true);
            PanelAc(a.Baslik, f.Ciz(2));
            return;
        }
        // An open record viewed without write access gets the same read-only panel and no closing
        // form.
        if (!Yazabilir("konaklama", "kat.hizmet")) { PanelAc(a.Baslik, f.Ciz(2)); return; }
        // The resolution and cost fields are added to the detail form, so one panel shows the
        // record and collects its closing data.
        f.CokSatir("cozum", "Ne yapıldı").Para("maliyet", "Maliyet (isteğe bağlı)");
        FormPaneli(a.Baslik, f, () => { KO.ArizaKapat(a.Id, f.Metin("cozum"), f.Para("maliyet")); Bildirim.Goster("Kayıt kapandı."); return true; }, "Kapat");
    }
}
