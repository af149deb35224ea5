/*
 * Builds two settings tabs and the approval chain editor. The general tab lists categories and
 * prepared descriptions, with edit forms that save through FinansGirisServisi. The security tab
 * covers turning MFA off, approval threshold amounts, approval chains, delegations and critical
 * operation requests, all through KritikOnayServisi. ZincirFormu edits one chain with a fixed
 * number of step slots, and stores each role or person choice as a string prefixed with "r" or "k"
 * followed by the id. Each successful action ends with Tekrar().
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

public sealed partial class AyarlarSayfasi : Sayfa
{
    // ── Kategoriler ve hazır açıklamalar ─────────────────────────────────
    private void GenelSekmesi(StackPanel ic)
    {
        // FG is shared by every nested form and table action below. katAd is an id-to-name
        // snapshot taken once when the tab is built, and both the description labels and the
        // category column read from it.
        var FG = new FinansGirisServisi(Db, O);
        var katAd = Db.Kategoriler.AsNoTracking().ToDictionary(k => k.Id, k => k.Ad);

        // Serves both new categories (Id 0) and existing ones. Parent options are only top-level
        // categories other than this one, so a category cannot pick itself as parent. Each label
        // carries its type prefix, for example "Gider · Kira".
        void KategoriFormu(Kategori c)
        {
            var katlar = Db.Kategoriler.AsNoTracking().Where(x => x.UstId == null && x.Id != c.Id)
                .OrderBy(x => x.Tur).ThenBy(x => x.Ad).ToList()
                .Select(x => new Secenek(x.Id, (x.Tur == KategoriTuru.Gelir ? "Gelir · " : "Gider · ") + x.Ad));
            var kf = new Form()
                .Metin("ad", "Ad", c.Ad, true, "", false)
                .Secim("tur", "Tür", EnumSec<KategoriTuru>(t => t == KategoriTuru.Gelir ? "Gelir" : "Gider"), c.Tur, true, true, "", false, false)
                .Secim("ust", "Ana kategori (alt kategori ise)", katlar, c.UstId, false, true, "Boş: ana kategori. En çok iki seviye.", true, false)
                .Onay("aktif", "Aktif (pasif kategori yeni girişlerde görünmez; eski kayıtlar etkilenmez)", c.Id == 0 || c.Aktif, "");
            FormPaneli("Kategori", kf, () =>
            {
                // A new object carrying the original Id is passed, so the untracked instance c
                // loaded with AsNoTracking is left untouched.
                FG.KategoriKaydet(new Kategori { Id = c.Id, Ad = kf.Metin("ad"), Tur = kf.Secili<KategoriTuru>("tur"), UstId = kf.SeciliId("ust"), Aktif = kf.Onay("aktif") });
                Tekrar();
                return true;
            });
        }

        // Unlike the category form, every category is offered here. Child categories are labelled
        // with their parent's name from katAd, for example "Gider · Ev › Kira". A parent missing
        // from katAd leaves only " › " before the name.
        void AciklamaFormu(HazirAciklama a)
        {
            var katlar2 = Db.Kategoriler.AsNoTracking().OrderBy(x => x.Tur).ThenBy(x => x.Ad).ToList()
                .Select(x => new Secenek(x.Id, (x.Tur == KategoriTuru.Gelir ? "Gelir · " : "Gider · ")
                    + (x.UstId == null ? "" : katAd.GetValueOrDefault(x.UstId.Value, "") + " › ") + x.Ad));
            var af = new Form()
                .Metin("metin", "Açıklama", a.Metin, true, "", true)
                .Secim("tur", "Tür", EnumSec<KategoriTuru>(t => t == KategoriTuru.Gelir ? "Gelir" : "Gider"), a.Tur, true, true, "", false, false)
                .Secim("kat", "Kategori (boş: bu türdeki bütün kategorilerde)", katlar2, a.KategoriId, false, true, "", true, false)
                .Onay("aktif", "Aktif", a.Id == 0 || a.Aktif, "");
            FormPaneli("Hazır açıklama", af, () =>
            {
                // A cleared category selection gives a null KategoriId, which the table shows as
                // "Bütün gelirler" or "Bütün giderler" depending on Tur.
                FG.AciklamaKaydet(new HazirAciklama { Id = a.Id, Metin = af.Metin("metin"), Tur = af.Secili<KategoriTuru>("tur"), KategoriId = af.SeciliId("kat"), Aktif = af.Onay("aktif") });
                Tekrar();
                return true;
            });
        }

        var tabloKat = new TabloKart<Kategori>
        {
            Baslik = "Kategoriler", ArananAd = "kategori", Aranacak = x => x.Ad,
            Sil = x => FG.KategoriSil(x.Id),
            Onizle = o => KategoriFormu((Kategori)o),
        };

        var tabloAcik = new TabloKart<HazirAciklama>
        {
            Baslik = "Hazır açıklamalar ve otomatik kategori önerisi", ArananAd = "açıklama",
            Aranacak = x => x.Metin,
            Sutunlar =
            [
                new() { Baslik = "Açıklama", Deger = x => x.Metin },
                new()
                {
                    Baslik = "Kategori",
                    Deger = x => x.KategoriId == null ? (x.Tur == KategoriTuru.Gelir ? "Bütün gelirler" : "Bütün giderler")
                        : katAd.GetValueOrDefault(x.KategoriId.Value, ""),
                },
            ],
            Sil = x => FG.AciklamaSil(x.Id),
            Onizle = o => AciklamaFormu((HazirAciklama)o),
        };

        tabloKat.Ekle =
        [
            new() { Metin = "+ Gider", Tiklandi = () => KategoriFormu(new Kategori { Tur = KategoriTuru.Gider }) },
            new()
            {
                Metin = "Eksik hazır kategorileri ekle",
                Tiklandi = () =>
                {
                    // KatalogUygula returns how many items it added, and the message branches on
                    // whether that count is above zero.
                    var eklenen = FG.KatalogUygula(true);
                    Bildirim.Goster(eklenen > 0 ? $"{eklenen} eksik hazır kategori / açıklama eklendi." : "Eksik hazır kategori yok.", BildirimTuru.Olumlu);
                    Tekrar();
                },
            },
        ];
        tabloAcik.Ekle =
        [
            new() { Metin = "+ Hazır açıklama", Tiklandi = () => AciklamaFormu(new HazirAciklama { Tur = KategoriTuru.Gider }) },
        ];

        // Categories are sorted by type, then by name; descriptions are loaded in whatever order
        // the query returns.
        tabloKat.VeriDoldur(Db.Kategoriler.AsNoTracking().OrderBy(x => x.Tur).ThenBy(x => x.Ad).ToList());
        tabloAcik.VeriDoldur(Db.HazirAciklamalar.AsNoTracking().ToList());

        ic.Children.Add(tabloKat);
        ic.Children.Add(tabloAcik);
    }

    // ── Güvenlik: MFA, onay eşikleri, zincirler, vekâletler, talepler ────
    private void GuvenlikSekmesi(StackPanel ic)
    {
        var s = new KullaniciServisi(Db, O);
        var ko = new KritikOnayServisi(Db, O);
        var kad = Db.Kullanicilar.AsNoTracking().ToDictionary(k => k.Id, k => k.AdSoyad);

        // MFA
        if (O.Kullanici.MfaAcik)
        {
            var mfa = new StackPanel();
            mfa.Children.Add(new TextBlock { Text = "MFA etkin. Kapatmak için uygulamadaki güncel kod istenir.", TextWrapping = TextWrapping.Wrap });
            var kapat = new Button { Content = "MFA'yı kapat" };
            kapat.Click += (_, _) => Ui.Guvenli(() =>
            {
                var kod = Ui.Sor("MFA kapat", "Uygulamadaki güncel kod:", "", false);
                // Ui.Sor returns null when the prompt is cancelled, so MfaKapat is not called.
                if (kod == null) return;
                s.MfaKapat(kod);
                Bildirim.Goster("MFA kapatıldı.", BildirimTuru.Olumlu);
                Tekrar();
            });
            mfa.Children.Add(kapat);
            ic.Children.Add(Kart("MFA", mfa));
        }

        // Eşikler
        var ef = new Form();
        // One money field is added per threshold type, keyed by the tuple's first element and
        // prefilled with the stored threshold.
        foreach (var (a, e) in KritikOnayServisi.EsikTurleri)
            ef.Para(a, e, ko.Esik(a));
        var efKaydet = Ui.Dugme("Kaydet", () => Ui.Guvenli(() =>
        {
            foreach (var (a, _) in KritikOnayServisi.EsikTurleri)
                ko.EsikYaz(a, ef.ParaBos(a) ?? 0);
            Bildirim.Goster("Onay eşikleri kaydedildi.", BildirimTuru.Olumlu);
        }));
        ic.Children.Add(Kart("Onay eşikleri", Ui.Dikey(ef.Ciz(), efKaydet)));

        // Zincirler
        var zincirTablo = new TabloKart<(OnayZinciri Zincir, List<OnayZinciriAdimi> Adimlar)>
        {
            Baslik = "Onay zincirleri", ArananAd = "zincir",
            Aranacak = x => x.Zincir.Ad,
            Sutunlar =
            [
                new() { Baslik = "Zincir", Deger = x => x.Zincir.Ad },
                new()
                {
                    Baslik = "Adımlar (sıralı)",
                    Deger = x => string.Join(" → ", x.Adimlar.Select(a => ko.AdimMetni(new OnayTalepAdimi { Ad = a.Ad, RolId = a.RolId, KullaniciId = a.KullaniciId }))),
                },
                new() { Baslik = "Eşik", Deger = x => x.Zincir.EnAzTutar == 0 ? "Her zaman" : Para.Yaz(x.Zincir.EnAzTutar) },
                new() { Baslik = "Yükseltme", Deger = x => ko.Yukseltme(x.Zincir.Id) is not { Saat: > 0 } y ? "" : y.Saat + " sa → " + ko.AdimMetni(new OnayTalepAdimi { RolId = y.RolId, KullaniciId = y.KullaniciId }) },
                new() { Baslik = "Durum", Deger = x => x.Zincir.Aktif ? "Aktif" : "Pasif", Renk = x => x.Zincir.Aktif ? "#3322C55E" : "#33888888" },
            ],
            Ekle =
            [
                new() { Metin = "+ Yeni zincir", Tiklandi = () => ZincirFormu(ko, null, new List<OnayZinciriAdimi>()) },
            ],
            Onizle = x =>
            {
                // Onizle hands over the row as object, so it is cast back to the tuple before it
                // is deconstructed.
                var (zincir, adimlar) = ((OnayZinciri, List<OnayZinciriAdimi>))x;
                ZincirFormu(ko, zincir, adimlar);
            },
        };

        // Vekâletler
        var bizim = O.Var("ayar.yonet");
        var vekalet = new TabloKart<OnayVekaleti>
        {
            Baslik = bizim ? "Vekâletler" : "Benim vekâletlerim", ArananAd = "vekâlet",
            Aranacak = x => kad.GetValueOrDefault(x.VerenId, "") + " " + kad.GetValueOrDefault(x.VekilId, "") + " " + x.Not,
            Sutunlar =
            [
                new() { Baslik = "Veren", Deger = x => kad.GetValueOrDefault(x.VerenId, "") },
                new() { Baslik = "Vekil", Deger = x => kad.GetValueOrDefault(x.VekilId, "") },
            ],
            Sil = x => ko.VekaletBitir(x.Id),
            Ekle =
            [
                new()
                {
                    Metin = "+ Vekâlet ver",
                    Tiklandi = () =>
                    {
                        // Only active users are offered. The delegate list always leaves out the
                        // current user, even when an administrator picks a different giver.
                        var kullanicilar = Db.Kullanicilar.Where(k => k.Aktif).OrderBy(k => k.AdSoyad).ToList();
                        var vf = new Form();
                        if (O.Var("ayar.yonet"))
                            vf.Secim("veren", "Veren", kullanicilar.Select(k => new Secenek(k.Id, k.AdSoyad)).ToList(), O.Kullanici.Id, true, false, "", true, false);
                        vf.Secim("vekil", "Vekil", kullanicilar.Where(k => k.Id != O.Kullanici.Id).Select(k => new Secenek(k.Id, k.AdSoyad)).ToList(), null, true, true, "", true, false)
                          .Tarih("bas", "Başlangıç", Bugun, true)
                          .Tarih("bit", "Bitiş (gün sonuna kadar)", Bugun.AddDays(7), true)
                          .Metin("not", "Not", "", false, "ör. yıllık izin", false);
                        FormPaneli("Vekâlet ver", vf, () =>
                        {
                            var bas = vf.TarihZorunlu("bas");
                            var bit = vf.TarihZorunlu("bit");
                            // Without ayar.yonet the giver is always the current user. A start
                            // date of today becomes the current clock time, and any other start
                            // date becomes midnight. The end is 23:59 of the chosen day, so a
                            // default end of Bugun plus seven days covers that whole final day.
                            ko.VekaletVer(O.Var("ayar.yonet") ? vf.Secili<int>("veren") : O.Kullanici.Id, vf.Secili<int>("vekil"),
                                bas == Bugun ? O.Saat.Simdi : bas.ToDateTime(TimeOnly.MinValue),
                                bit.ToDateTime(new TimeOnly(23, 59)), vf.Metin("not"));
                            Bildirim.Goster("Vekâlet kaydedildi.", BildirimTuru.Olumlu);
                            Tekrar();
                            return true;
                        });
                    }
                },
            ],
        };

        // Kritik işlem talepleri
        var talep = new TabloKart<KritikOnayTalebi>
        {
            Baslik = "Kritik işlem talepleri", ArananAd = "talep",
            Sutunlar =
            [
                new() { Baslik = "Açan", Deger = x => x.TalepEden },
                new()
                {
                    Baslik = "Durum",
                    Deger = x => x.Durum switch
                    {
                        KritikOnayDurumu.Bekliyor => AdimDurum(ko, x),
                        KritikOnayDurumu.Uygulandi => "Uygulandı · " + x.KararVeren,
                        KritikOnayDurumu.Reddedildi => "Reddedildi · " + x.KararVeren,
                        KritikOnayDurumu.Iptal => "Geri çekildi",
                        KritikOnayDurumu.SuresiDoldu => "Süresi doldu",
                        _ => "Uygulanamadı",
                    },
                },
            ],
            Onizle = x => Ui.Guvenli(() =>
            {
                var t = (KritikOnayTalebi)x;
                var tf = new Form();
                // A request that is no longer pending opens an empty panel whose save does nothing
                // but return true.
                if (t.Durum != KritikOnayDurumu.Bekliyor)
                {
                    FormPaneli("Kritik işlem talebi", tf, () => true);
                    return;
                }
                // For pending requests the panel shows a summary and a comment box. The comment is
                // passed only to Reddet; approval ignores it.
                tf.SaltOkunur("", $"Talep eden: {(string.IsNullOrWhiteSpace(t.TalepEden) ? "—" : t.TalepEden)}\nAdım: {AdimDurum(ko, t)}", true);
                tf.Metin("yorum", "Yorum", "", false, "", true);
                var reddet = new Button { Content = "Reddet" };
                reddet.Click += (_, _) => Ui.Guvenli(() =>
                {
                    ko.Reddet(t.Id, tf.Metin("yorum"));
                    Bildirim.Goster("Talep reddedildi.", BildirimTuru.Uyari);
                    // The reject button sits outside FormPaneli's save callback, so it closes the
                    // panel itself before refreshing.
                    PanelKapat();
                    Tekrar();
                });
                FormPaneli("Kritik işlem talebi", tf, () =>
                {
                    ko.Onayla(t.Id);
                    Bildirim.Goster("Talep onaylandı.", BildirimTuru.Olumlu);
                    Tekrar();
                    return true;
                }, "Onayla", null, null, reddet);
            }),
        };

        zincirTablo.VeriDoldur(ko.Zincirler());
        vekalet.VeriDoldur(bizim ? Db.OnayVekaletleri.AsNoTracking().ToList() : ko.Vekaletler());
        // All recent requests (pending and decided) the user may see.
        talep.VeriDoldur(ko.Liste(true));

        ic.Children.Add(zincirTablo);
        ic.Children.Add(vekalet);
        ic.Children.Add(talep);
    }

    // ── Onay zinciri formu ───────────────────────────────────────────────
    private void ZincirFormu(KritikOnayServisi ko, OnayZinciri? z, List<OnayZinciriAdimi> adimlar)
    {
        // Roles and people share one option list: values are "r" or "k" followed by the id, for
        // example "r3" or "k12". The local deger function produces the same encoding from a stored
        // step, preferring the role when both are set.
        var secenekler = new List<Secenek>();
        secenekler.AddRange(Db.Roller.AsNoTracking().OrderBy(r => r.Ad).ToList().Select(r => new Secenek("r" + r.Id, "Rol · " + r.Ad)));
        secenekler.AddRange(Db.Kullanicilar.AsNoTracking().Where(k => k.Aktif).OrderBy(k => k.AdSoyad).ToList().Select(k => new Secenek("k" + k.Id, "Kişi · " + k.AdSoyad)));
        string? deger(int? rolId, int? kullaniciId) => rolId != null ? "r" + rolId : kullaniciId != null ? "k" + kullaniciId : null;

        var f = new Form()
            .Metin("ad", "Zincir adı", z?.Ad ?? "", true, "", false)
            .Secim("islem", "Hangi işlemler", [new Secenek("*", "Tüm kritik işlemler"), .. KritikOnayServisi.Islemler.Select(x => new Secenek(x.Key, x.Value.Ad))], z?.Islem, true, true, "", false, false)
            .Para("tutar", "En az tutar (boşsa her zaman)", z?.EnAzTutar)
            .Onay("aktif", "Aktif", z?.Aktif ?? true, "");
        // EnCokAdim slots are always rendered. Existing steps fill the leading slots in order, and
        // the rest start empty.
        for (var d = 0; d < KritikOnayServisi.EnCokAdim; d++)
        {
            var adim = d < adimlar.Count ? adimlar[d] : null;
            f.Secim("o" + d, $"{d + 1}. adım", secenekler, adim == null ? null : deger(adim.RolId, adim.KullaniciId), false, true, "", true, false)
             .Metin("a" + d, $"{d + 1}. adım adı", adim?.Ad ?? "", false, "", false);
            // The "p" checkbox marks a step that runs together with the previous one. It starts
            // ticked when both steps share a nonzero Grup; for example, groups 0, 2, 2 tick only
            // the third slot.
            if (d > 0)
                f.Onay("p" + d, "Önceki adımla birlikte", adim != null && adim.Grup != 0 && adimlar[d - 1].Grup == adim.Grup, "");
        }
        // A new chain has no escalation record, so both escalation fields start empty.
        var yuk = z == null ? null : ko.Yukseltme(z.Id);
        f.Sayi("yksaat", "Yükseltme (saat, 0 = yok)", yuk?.Saat)
         .Secim("ykhedef", "Yükseltme hedefi", secenekler, yuk == null ? null : deger(yuk.RolId, yuk.KullaniciId), false, true, "", true, false);

        var dugmeler = new List<Button>();
        if (z != null)
        {
            var sil = new Button { Content = "Zinciri sil" };
            sil.Click += (_, _) => Ui.Guvenli(() =>
            {
                // The null-forgiving operator holds because this button is created only when z is
                // not null.
                if (Ui.Onayla("Zinciri sil", $"\"{z!.Ad}\" silinsin mi? Bekleyen talepler kendi adımlarıyla sürer.", "Sil", true))
                {
                    ko.ZincirSil(z!.Id);
                    PanelKapat();
                    Tekrar();
                }
            });
            dugmeler.Add(sil);
        }

        FormPaneli("Onay zinciri", f, () =>
        {
            // Slots with no selection are skipped, so gaps close up: if slots 0 and 2 are filled,
            // two inputs are sent. The parallel flag is still read from each step's original slot,
            // and slot 0 never gets one.
            var girdiler = new List<KritikOnayServisi.ZincirAdimGirdi>();
            for (var d = 0; d < KritikOnayServisi.EnCokAdim; d++)
            {
                var secim = f.SeciliMetin("o" + d);
                if (secim != null && secim.Length > 1)
                    girdiler.Add(new KritikOnayServisi.ZincirAdimGirdi(
                        secim[0] == 'r' ? int.Parse(secim[1..]) : null,
                        secim[0] == 'k' ? int.Parse(secim[1..]) : null,
                        f.Metin("a" + d), d > 0 && f.Onay("p" + d)));
            }
            // An empty minimum amount is saved as 0, which means always. The escalation is saved
            // after the chain because it needs the Id of the returned record, which a new chain
            // only has after this call.
            var kayit = ko.ZincirKaydet(new OnayZinciri { Id = z?.Id ?? 0, Ad = f.Metin("ad"), Islem = f.SeciliMetin("islem"), EnAzTutar = f.ParaBos("tutar") ?? 0, Aktif = f.Onay("aktif") }, girdiler);
            var hedef = f.SeciliMetin("ykhedef");
            // Empty hours are saved as 0. A target with neither prefix, or no target at all, sends
            // both the role and the user as null.
            ko.YukseltmeKaydet(kayit.Id, f.Sayi("yksaat") ?? 0,
                hedef != null && hedef.Length > 1 && hedef[0] == 'r' ? int.Parse(hedef[1..]) : null,
                hedef != null && hedef.Length > 1 && hedef[0] == 'k' ? int.Parse(hedef[1..]) : null);
            Bildirim.Goster("Onay zinciri kaydedildi.", BildirimTuru.Olumlu);
            Tekrar();
            return true;
        }, "Kaydet", null, null, dugmeler.ToArray());
    }
}
