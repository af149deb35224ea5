/*
 * A page that lists which user may see which organisational unit, and lets permitted users grant,
 * edit and end these scopes, bind accounts, depots and current accounts to units, and run an
 * access review. Yenile must fill the _k and _b name lookups before the table, because the column
 * lambdas read them when rows are displayed. Every call to S builds a fresh KurumsalServisi from
 * Db and O, and every write goes through it. The grant and review actions are added, and opening a
 * row works, only when Yonet holds.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

public sealed class KrErisimSayfasi : Sayfa
{
    /// <summary>
    /// _k maps user id to full name and _b maps unit id to unit name; Yenile replaces both, and ids
    /// missing from them show as "?" in the table.
    /// </summary>
    private readonly Tablo _t = new();
    private Dictionary<int, string> _k = new();
    private Dictionary<int, string> _b = new();

    public KrErisimSayfasi() : base("Birim erişimi", "Kullanıcıya şube / departman / bölge kapsamı verin; kapsamı olmayan kullanıcı birim raporlarında hiçbir birimi görmez. Firma yöneticisi ve konsolide yetkilisi hepsini görür. Kayıt silinmez, bitirilir.") { }

    private KurumsalServisi S => new(Db, O);
    /// <summary>
    /// Requires both the kurumsal write right and kullanici.yonet; it is a property, so the Acildi
    /// handler checks it again at click time.
    /// </summary>
    private bool Yonet => Yazabilir("kurumsal", "kurumsal.yonet") && Var("kullanici.yonet");

    protected override void Kur()
    {
        _t.Kolon<KurumsalKapsam>("Kullanıcı", x => _k.GetValueOrDefault(x.KullaniciId, "?"), KolonTuru.Metin, 1.3)
            .Kolon<KurumsalKapsam>("Birim", x => _b.GetValueOrDefault(x.BirimId, "?"), KolonTuru.Metin, 1.3)
            .Kolon<KurumsalKapsam>("Rol", x => KurumsalServisi.RolAd(x.Rol))
            .Kolon<KurumsalKapsam>("Alt birimler", x => x.AltBirimler ? "Dahil" : "Hayır")
            .Kolon<KurumsalKapsam>("Başlangıç", x => x.Baslangic, KolonTuru.Tarih)
            .Kolon<KurumsalKapsam>("Bitiş", x => x.Bitis is { } d ? Tarih.Yaz(d) : "—", KolonTuru.Metin, renk: x => x.Bitis is { } d && d < O.Saat.Bugun ? "#33888888" : null)
            .Kolon<KurumsalKapsam>("Veren", x => x.Veren);
        _t.Acildi += o => { if (Yonet) Ac((KurumsalKapsam)o); };
        if (Yonet)
        {
            // A new scope starts today with Id 0, which makes Formu title the panel "Kapsam ver".
            Eylem("+ Kapsam ver", () => Formu(new KurumsalKapsam { Baslangic = O.Saat.Bugun }), "BirincilDugme");
            Eylem("Erişim gözden geçirme", Gozden);
        }
        if (Yazabilir("kurumsal", "kurumsal.yonet"))
            Eylem("Kasa / depo / cari → birim", KaynakFormu, ipucu: "Kapsamlı kullanıcılar yalnız kendi birimine bağlı kasa, banka, depo ve carileri görür");
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile()
    {
        _k = Db.Kullanicilar.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        _b = Db.OrgBirimler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        _t.Doldur(S.Kapsamlar());
    }

    private void Formu(KurumsalKapsam k)
    {
        // User and unit are preselected only when their ids are non-zero, and only active users
        // are offered.
        var f = new Form()
            .Secim("ku", "Kullanıcı", Db.Kullanicilar.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.AdSoyad)
                .Select(x => new Secenek(x.Id, x.AdSoyad)).ToList(), k.KullaniciId == 0 ? null : k.KullaniciId)
            .Secim("bi", "Birim", Kr.Birimler(Db, S), k.BirimId == 0 ? null : k.BirimId)
            .Secim("rol", "Rol", Sayfa.EnumSec<KapsamRolu>(KurumsalServisi.RolAd), k.Rol, true, false, "", false)
            .Onay("alt", "Alt birimleri de kapsasın", k.AltBirimler)
            .Tarih("bas", "Başlangıç", k.Baslangic)
            .Tarih("bit", "Bitiş (geçici erişim için)", k.Bitis, false)
            .Metin("not", "Not", k.Not, false);
        FormPaneli(k.Id == 0 ? "Kapsam ver" : "Kapsamı düzenle", f, () =>
        {
            // Builds a new entity rather than changing k, carrying k.Id so the service receives
            // the edited record's id, or 0 for a new scope.
            S.KapsamKaydet(new KurumsalKapsam
            {
                Id = k.Id, KullaniciId = f.SeciliId("ku")!.Value, BirimId = f.SeciliId("bi")!.Value,
                Rol = f.Secili<KapsamRolu>("rol"), AltBirimler = f.Onay("alt"),
                Baslangic = f.TarihZorunlu("bas"), Bitis = f.Tarih("bit"), Not = f.Metin("not")
            });
            Bildirim.Goster("Kaydedildi. Ekran yetkileri ayrıca rol / yetki ayarlarından verilir.", BildirimTuru.Olumlu);
            return true;
        }, ust: Ui.Metin("Kapsam yalnız hangi birimin verisini göreceğini belirler; ekran ve işlem yetkileri kullanıcı rolünden gelir.", 12, "Metin3"));
    }

    private void Ac(KurumsalKapsam k)
    {
        // After confirmation, the end button ends the scope, closes the panel and calls Yenile to
        // reload the lookups and the table.
        PanelAc("Kapsam", Ui.Dikey(Ui.Metin($"{_k.GetValueOrDefault(k.KullaniciId)} · {_b.GetValueOrDefault(k.BirimId)} · {KurumsalServisi.RolAd(k.Rol)}", 14, "Metin", FontWeights.SemiBold, true)),
            Ui.Dugme("Düzenle", () => Formu(k)),
            Ui.Dugme("Bugün bitir", () => { if (Ui.Onayla("Kapsamı bitir", "Bu erişim dünden itibaren kapatılsın mı? Kayıt geçmişte kalır.", "Bitir", true)) { S.KapsamBitir(k.Id); PanelKapat(); Yenile(); } }, "TehlikeDugme"));
    }

    private void KaynakFormu()
    {
        var s = S;
        // Keyed by (type, record id) and mapped to the bound unit; only its Count is used, in the
        // header text.
        var mevcut = s.Kaynaklar().ToDictionary(x => (x.Tur, x.KayitId), x => x.BirimId);
        // Each option id is a "type:id" string such as "depo:7". ToList runs before Select, so the
        // labels are built in memory, and only active current accounts are listed.
        var kaynaklar = Db.Hesaplar.AsNoTracking().OrderBy(x => x.Ad).ToList().Select(x => new Secenek("hesap:" + x.Id, "Kasa / banka · " + x.Ad))
            .Concat(Db.Depolar.AsNoTracking().OrderBy(x => x.Ad).ToList().Select(x => new Secenek("depo:" + x.Id, "Depo · " + x.Ad)))
            .Concat(Db.Cariler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).ToList().Select(x => new Secenek("cari:" + x.Id, "Cari · " + x.Ad))).ToList();
        var f = new Form().Secim("k", "Kaynak", kaynaklar).Secim("b", "Birim (boş = bağı kaldır)", Kr.Birimler(Db, s), null, false);
        FormPaneli("Kaynağı birime bağla", f, () =>
        {
            // Splits "depo:7" into "depo" and 7; an empty unit choice passes null, which removes
            // the binding.
            var t = f.SeciliMetin("k").Split(':');
            var id = int.Parse(t[1]);
            S.KaynakBagla(t[0], id, f.SeciliId("b"));
            Bildirim.Goster(f.SeciliId("b") is null ? "Bağ kaldırıldı." : "Bağlandı. Kapsamlı kullanıcılar bir sonraki girişte görür.", BildirimTuru.Olumlu);
            return false;
        }, ust: Ui.Metin($"Şu an {mevcut.Count} kaynak bir birime bağlı. Birime bağlı olmayan kasa / depo / cari kapsamlı kullanıcılara görünmez (cari, birimin belgelerinde geçiyorsa görünür).", 12, "Metin3"));
    }

    private void Gozden()
    {
        var bugun = O.Saat.Bugun;
        // A scope is active if it started on or before today and ends today or later: with today
        // the 10th, Bitis on the 10th counts, Bitis on the 9th does not, and a start on the 11th
        // does not.
        var aktif = S.Kapsamlar().Where(x => x.Baslangic <= bugun && (x.Bitis is null || x.Bitis >= bugun)).ToList();
        var f = new Form();
        foreach (var k in aktif) f.Onay("k" + k.Id, $"{_k.GetValueOrDefault(k.KullaniciId)} · {_b.GetValueOrDefault(k.BirimId)} · {KurumsalServisi.RolAd(k.Rol)}", true);
        f.CokSatir("not", "Not");
        FormPaneli($"Erişim gözden geçirme · {aktif.Count} aktif kapsam", f, () =>
        {
            // Unchecked boxes become removal ids. If there are any, the user must confirm, and
            // declining returns false with nothing saved; with no removals there is no prompt.
            var kaldir = aktif.Where(x => !f.Onay("k" + x.Id)).Select(x => x.Id).ToList();
            if (kaldir.Count > 0 && !Ui.Onayla("Erişimleri kaldır", $"{kaldir.Count} kapsam kapatılacak. Devam edilsin mi?", "Kaldır", true)) return false;
            var sonuc = S.GozdenGecir(kaldir, f.Metin("not"));
            Bildirim.Goster($"Gözden geçirme kaydedildi: {sonuc.Onaylanan} onaylandı, {sonuc.Kaldirilan} kaldırıldı.", BildirimTuru.Olumlu);
            return true;
        }, ust: Ui.Metin("İşaretini kaldırdığınız erişimler bugün kapanır. Gözden geçirme işlem geçmişine yazılır.", 12, "Metin3"));
    }
}
