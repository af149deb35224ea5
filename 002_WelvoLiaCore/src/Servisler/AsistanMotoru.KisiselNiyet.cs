/*
 * Turns one user sentence from the personal-finance area into either a pending write proposal or a
 * read-only answer built from KisiselServisi queries. Keyword checks run in a fixed order: bill
 * payment first, then income or expense entries that carry an amount, then read questions (top
 * spending, spending total, income, budget, subscriptions, upcoming payments, goals, debts,
 * expiring documents, daily summary), and finally a redirect for business-data words. Read
 * branches check a permission and store topic and period on B, so a later "peki" can continue the
 * spending topic. Writes go through IslemHazirla, which parks a BekleyenIslem whose closure saves
 * only after confirmation.
 */
using System.Text.Json;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Asistan motoru — kural-temelli niyet tespiti + DB'den yanıt.
///
/// Bu bir dil modeli değil, kapsam-kilitli niyet sınıflandırıcısı: kullanıcının cümlesinden
/// niyeti (intent) ve varlığı (slot) çıkarır, işletmenin kendi kayıtlarından deterministik
/// okuma yapar, doğal dilde yanıt üretir. İki kural kilittir:
///   1) AÇIK NİYET — tek anlamlı niyet varsa yanıt; belirsizse netleştirici soru.
///   2) VERİSİZ ÜRETME — bir sayı/varlık ancak DB'deki bir kayıttan gelir; yoksa yok denir.
///
/// İşlemler yalnız: önce ÖNERİ → "evet/tamam" ile onay → servis. Asla doğrudan yazma.
/// </summary>
public sealed partial class AsistanMotoru : ServisTemeli
{
    // ---------------- kişisel yönetim ----------------

    /// <summary>Harcama/gelir/fatura/bütçe/hedef/borç — sağlıklı para düzeni.
    /// Tutarlı: yalnız TRY hesapları/rapor; çok para birimli kayıtlar sayılmaz.</summary>
    private AsistanYanit? KisiselNiyet(string s)
    {
        // Built once per call on the shared Db and O; every branch below reads through this same
        // instance.
        var ks = new KisiselServisi(Db, O);
        bool Yt(string yetki) => Yetkili("kisisel", yetki);
        // Adı (sadeleşmiş) cümlede geçen fatura / abonelik.
        bool Ilgili(KsFatura f) => S(f.Ad).Length > 0 && Var(s, S(f.Ad));
        // The period defaults to the current month so far; for example, on the 17th it runs from
        // the 1st to the 17th. "gecen ay" or "onceki ay" switches it to GecenAy().
        var (ilk, son) = Var(s, "gecen ay", "onceki ay") ? GecenAy() : (new DateOnly(Bugun.Year, Bugun.Month, 1), Bugun);
        // tutar konuşması: "250 lira harcadım", "3000 maaşım yattı"
        var tutar = Sayi(s);
        var gider = Var(s, "harcadim", "odedim", "verdim", "gider ekle", "masraf", "aldim");
        // Both flags can be true at once, because "aldim" is an expense word and "aldim maas" an
        // income word; the type choice below settles this.
        var gelir = Var(s, "maasim yatti", "yatti", "kazandim", "gelir ekle", "aldim maas", "geldi");
        // Runs before the amount branch because "odedim" is also an expense verb. "ne zaman" is
        // excluded so that "when is the bill due" falls through to the upcoming-payments branch.
        if (Var(s, "fatura", "abonelik") && Var(s, "odendi", "odedim", "yatirdim") && !Var(s, "ne zaman"))
            return FaturaOdeHazirla(ks, s, tutar);

        // "ne kadar" and "kac" mark a question, not an entry. The type is income unless an
        // explicit expense verb appears: "3000 aldim maas" sets both flags, yet "aldim" is not in
        // the inner list, so the entry becomes Gelir.
        if (tutar is > 0m && (gider || gelir) && !Var(s, "ne kadar", "kac"))
            return IslemHazirla(ks, gelir && !Var(s, "harcadim", "odedim", "verdim", "gider ekle", "masraf")
                ? KsIslemTuru.Gelir : KsIslemTuru.Gider, Kurus(tutar!.Value), s);

        // Looks at expenses only (false flag) in TRY, keeps the three largest category totals and
        // names them.
        if (Var(s, "en cok", "neye harca", "nereye harca"))
        {
            if (!Yt("kisisel.gor")) return Yetkisiz("kisisel.harcama");
            B.Konu = "ks.harcama"; B.Bas = ilk; B.Bit = son;
            var kat = ks.Dagilim(ilk, son, false).Where(x => x.Key.ParaBirimi == "TRY").OrderByDescending(x => x.Value).Take(3).ToList();
            if (kat.Count == 0) return new AsistanYanit(Donem(ilk, son) + " döneminde gider kaydı yok.", "kisisel/islemler", null, false, null, "", false, null, "kisisel.harcama", null);
            // Maps category ids to names; an id missing from the map prints "?", while a null
            // category prints "kategorisiz".
            var kat2 = ks.Kategoriler().ToDictionary(x => x.Id, x => x.Ad);
            return new AsistanYanit(Donem(ilk, son) + ": en çok " + string.Join(", ", kat.Select(x => (x.Key.KategoriId is int k ? kat2.GetValueOrDefault(k, "?") : "kategorisiz") + " " + Para.Yaz(x.Value))) + ".",
                "kisisel/raporlar", null, false, null, "Kişisel hareketler", false, null, "kisisel.harcama", null);
        }

        // "peki" continues only if the previous topic was spending. The period comes from the
        // current sentence, so "peki gecen ay" answers for last month.
        if (Var(s, "harcadim", "harcamam", "harcama", "giderim", "ne kadar harca") || (B.Konu == "ks.harcama" && Var(s, "peki")))
        {
            if (!Yt("kisisel.gor")) return Yetkisiz("kisisel.harcama");
            B.Konu = "ks.harcama"; B.Bas = ilk; B.Bit = son;
            var t = ks.Toplam(ilk, son, false, "TRY");
            // The comparison month ends the day before ilk; for example, ilk = 1 March gives 1
            // February to the end of February. It is shown only when positive.
            var onceki = ks.Toplam(ilk.AddMonths(-1), ilk.AddDays(-1), false, "TRY");
            return new AsistanYanit(Donem(ilk, son) + " harcamanız " + Para.Yaz(t) + (onceki > 0 ? $" (önceki ay {Para.Yaz(onceki)})." : "."),
                "kisisel/islemler", null, false, null, "Kişisel hareketler (TRY)", false, null, "kisisel.harcama", null);
        }
        if (Var(s, "gelirim", "ne kadar kazandim", "gelir ne kadar", "kazancim"))
        {
            if (!Yt("kisisel.gor")) return Yetkisiz("kisisel.gelir");
            B.Konu = "ks.gelir"; B.Bas = ilk; B.Bit = son;
            return new AsistanYanit(Donem(ilk, son) + " geliriniz " + Para.Yaz(ks.Toplam(ilk, son, true, "TRY")) + ".",
                "kisisel/islemler", null, false, null, "Kişisel hareketler (TRY)", false, null, "kisisel.gelir", null);
        }
        // Exceeded budgets show their percentage. Near-limit budgets are those with a warning flag
        // but not exceeded, so no budget appears in both lists.
        if (Var(s, "butce"))
        {
            if (!Yt("kisisel.gor")) return Yetkisiz("kisisel.butce");
            var d = ks.ButceDurumu();
            if (d.Count == 0) return new AsistanYanit("Tanımlı bütçe yok.", "kisisel/butce", null, false, null, "", false, null, "kisisel.butce", null);
            var asildi = d.Where(x => x.Asildi).ToList();
            var yakin = d.Where(x => x.Uyari && !x.Asildi).ToList();
            return new AsistanYanit((asildi.Count > 0 ? $"Aşılan: {string.Join(", ", asildi.Select(x => $"{x.Butce.Ad} (%{x.Yuzde:0})"))}. " : "Aşılan bütçe yok. ")
                + (yakin.Count > 0 ? $"Sınıra yakın: {string.Join(", ", yakin.Select(x => x.Butce.Ad + " (kalan " + Para.Yaz(x.Kalan) + ")"))}." : ""),
                "kisisel/butce", null, false, null, "Bütçeler", false, null, "kisisel.butce", null);
        }
        if (Var(s, "abonelik"))
        {
            if (!Yt("kisisel.gor")) return Yetkisiz("kisisel.abonelik");
            var ab = ks.Faturalar().Where(x => x.Tur == KsFaturaTuru.Abonelik).ToList();
            if (ab.Count == 0) return new AsistanYanit("Kayıtlı abonelik yok.", "kisisel/faturalar", null, false, null, "", false, null, "kisisel.abonelik", null);
            // The count and the names cover all currencies, but the monthly total adds only TRY
            // subscriptions, each converted to a monthly figure from its period. At most six names
            // are listed.
            var ay = ab.Where(x => x.ParaBirimi == "TRY").Sum(x => KisiselServisi.AylikKarsilik(x.BeklenenKurus, x.Periyot));
            return new AsistanYanit($"{ab.Count} aktif abonelik, aylık yaklaşık {Para.Yaz(ay)}: {string.Join(", ", ab.Take(6).Select(x => x.Ad))}.",
                "kisisel/faturalar", null, false, null, "Fatura ve abonelikler", false, null, "kisisel.abonelik", null);
        }
        if (Var(s, "fatura", "yaklasan odeme", "ne odemem", "bu hafta ne", "odemelerim", "ne zaman odeme", "taksit"))
        {
            if (!Yt("kisisel.gor")) return Yetkisiz("kisisel.yukumluluk");
            // The window is 30 days when "ay" appears without "hafta", otherwise 7 days.
            var y = ks.Yukumlulukler(Var(s, "ay") && !Var(s, "hafta") ? 30 : 7);
            // If no bill name appears in the sentence, the branch falls through to the general
            // upcoming list instead of failing.
            if (Var(s, "ne zaman"))
            {
                var ilgili = ks.Faturalar().FirstOrDefault(Ilgili);
                if (ilgili != null) return new AsistanYanit($"{ilgili.Ad} için sonraki ödeme {Tarih.Yaz(ilgili.SonrakiTarih)}, beklenen {Para.Yaz(ilgili.BeklenenKurus)}.",
                    "kisisel/faturalar", ilgili.Id, false, null, "Fatura ve abonelikler", false, null, "kisisel.yukumluluk", null);
            }
            if (y.Count == 0) return new AsistanYanit("Yakın zamanda ödenecek kayıt görünmüyor.", "kisisel/faturalar", null, false, null, "", false, null, "kisisel.yukumluluk", null);
            return new AsistanYanit(string.Join("; ", y.Take(6).Select(x => $"{Tarih.Yaz(x.Tarih)} {x.Ad} {Para.Yaz(x.TutarKurus)}" + (x.Geciken ? " (gecikti)" : ""))) + ".",
                "kisisel/faturalar", null, false, null, "Yaklaşan ödemeler", false, null, "kisisel.yukumluluk", null);
        }
        if (Var(s, "hedef", "birikim"))
        {
            if (!Yt("kisisel.gor")) return Yetkisiz("kisisel.hedef");
            var h = ks.Hedefler();
            if (h.Count == 0) return new AsistanYanit("Birikim hedefi yok.", "kisisel/hedefler", null, false, null, "", false, null, "kisisel.hedef", null);
            return new AsistanYanit(string.Join("; ", h.Select(x => $"{x.Hedef.Ad} %{x.Yuzde:0} (kalan {Para.Yaz(x.Kalan)}" + (x.TahminiBitis is { } t ? $", tahmini {Tarih.Yaz(t)}" : "") + ")")) + ".",
                "kisisel/hedefler", null, false, null, "Birikim hedefleri", false, null, "kisisel.hedef", null);
        }
        if (Var(s, "borc", "alacag", "kime borc"))
        {
            if (!Yt("kisisel.gor")) return Yetkisiz("kisisel.borc");
            var b = ks.Borclar(false);
            if (b.Count == 0) return new AsistanYanit("Açık borç ya da alacak yok.", "kisisel/borclar", null, false, null, "", false, null, "kisisel.borc", null);
            return new AsistanYanit(string.Join("; ", b.Take(6).Select(x => (x.Borc.Yon == KsBorcYonu.Borcum ? "borcunuz" : "alacağınız") + " " + x.Borc.Karsi + " " + Para.Yaz(x.Kalan) + (x.GecikenKurus > 0 ? " (gecikmiş taksit var)" : ""))) + ".",
                "kisisel/borclar", null, false, null, "Borç ve alacaklar", false, null, "kisisel.borc", null);
        }
        if (Var(s, "sigorta", "garanti", "belge", "police", "suresi bit"))
        {
            // Either permission is enough to enter. Documents are added only when "kisisel.belge"
            // is enabled; without it, only warranties are checked.
            if (!Yt("kisisel.belge") && !Yt("kisisel.gor")) return Yetkisiz("kisisel.belge_bitis");
            var sinir = Bugun.AddDays(90);
            var hits = new List<string>();
            // Documents have no lower date bound, so items already expired also appear. Warranties
            // below are limited to the range from today to 90 days ahead.
            if (O.Var("kisisel.belge"))
                hits.AddRange(ks.Belgeler().Where(x => x.BitisTarihi != null && x.BitisTarihi <= sinir)
                    .OrderBy(x => x.BitisTarihi).Select(x => $"{x.Ad} {Tarih.Yaz(x.BitisTarihi)}"));
            hits.AddRange(ks.Varliklar().Where(x => x.GarantiBitis is { } g && g <= sinir && g >= Bugun)
                .Select(x => $"{x.Ad} garantisi {Tarih.Yaz(x.GarantiBitis)}"));
            return new AsistanYanit(hits.Count == 0 ? "Önümüzdeki 90 günde süresi dolan belge ya da garanti yok."
                : "90 gün içinde: " + string.Join("; ", hits.Take(6)) + ".", "kisisel/belgeler", null, false, null, "Belge kasası / varlıklar", false, null, "kisisel.belge_bitis", null);
        }
        // Morning or summary phrases list at most five reminders; "gunaydin" adds a greeting in
        // front.
        if (Var(s, "bugun neler", "neler var", "ozetle", "gunaydin"))
        {
            if (!Yt("kisisel.gor")) return Yetkisiz("kisisel.yukumluluk");
            var h = ks.Hatirlatmalar();
            return new AsistanYanit((Var(s, "gunaydin") ? "Günaydın. " : "") + (h.Count == 0 ? "Bugün dikkat isteyen bir kişisel iş görünmüyor." : string.Join(" ", h.Take(5))),
                "genel", null, false, null, "Kişisel hatırlatmalar", false, null, "kisisel.yukumluluk", null);
        }
        // Kişisel alanda işletme verisi SORULURSA: aptalca e-tablo varsaymak değil — söyle.
        if (Var(s, "tahsilat", "cari", "stok", "santiye", "personel", "sube"))
            return new AsistanYanit("Bu kişisel alan; işletme kayıtları burada yok. İşletme verisi için ilgili firmaya geçin.",
                null, null, false, null, "", false, null, "ekran.ac", null);
        // Reached only when no keyword group matched.
        return null;
    }

    /// <summary>
    /// Prepares a transaction but never writes it; the actual save happens inside the closure
    /// stored on B.Bekleyen. Both write permission and a writable license are required.
    /// </summary>
    private AsistanYanit IslemHazirla(KisiselServisi ks, KsIslemTuru tur, long tutar, string s)
    {
        if (!O.Var("kisisel.yaz") || !O.Lisans.Yazilabilir) return Yetkisiz("kisisel.islem_ekle");
        var hesaplar = ks.Hesaplar();
        if (hesaplar.Count == 0) return new AsistanYanit("Önce bir hesap tanımlayın (Hesaplarım).", "kisisel/hesaplar", null, false, null, "", false, null, "kisisel.islem_ekle", null);
        // Account choice order: first account with a name word longer than two characters found in
        // the sentence, else the first TRY account, else the first account.
        var h = hesaplar.FirstOrDefault(x => S(x.Hesap.Ad).Split(' ').Any(w => w.Length > 2 && Var(s, w))) ?? hesaplar.FirstOrDefault(x => x.Hesap.ParaBirimi == "TRY") ?? hesaplar[0];
        // Categories of the matching type are scored by how many name words (over two characters)
        // match, either whole or by their first five letters. The highest score wins; on a tie the
        // earlier category in list order wins, since the ordering is stable.
        var kat = ks.Kategoriler(tur == KsIslemTuru.Gelir).Select(k => (k, n: S(k.Ad).Split(' ').Count(w => w.Length > 2 && (Var(s, w) || Var(s, w[..Math.Min(w.Length, 5)])))))
            .Where(x => x.n > 0).OrderByDescending(x => x.n).Select(x => x.k).FirstOrDefault();
        var ozet = $"{Para.Yaz(tutar)} {(tur == KsIslemTuru.Gelir ? "gelir" : "gider")} · {h.Hesap.Ad}" + (kat != null ? $" · {kat.Ad}" : " · kategorisiz") + $" · {Tarih.Yaz(Bugun)}";
        // The ids are copied into locals so the closure captures fixed values and not the selected
        // objects.
        var hid = h.Hesap.Id; int? kid = kat?.Id;
        // The duplicate check runs before IslemKaydet, so the new entry cannot count itself. The
        // save uses a new KisiselServisi on the same Db and O.
        B.Bekleyen = new BekleyenIslem("kisisel.islem_ekle", ozet, () =>
        {
            // Bugun is read when the closure runs, so the date is the confirmation day.
            var e = new KsIslem { Tur = tur, Tarih = Bugun, HesapId = hid, KategoriId = kid, TutarKurus = tutar, Aciklama = "MIVODOR asistan ile (kullanıcı onayıyla)" };
            var benzer = ks.Benzerler(e).Count > 0;
            new KisiselServisi(Db, O).IslemKaydet(e);
            return "Kaydedildi: " + ozet + "." + (benzer ? " Not: aynı gün aynı tutarda başka bir kayıt da var." : "");
        }, yeni => IslemHazirla(ks, tur, yeni, s));
        // The true flag and the Evet/Hayır options ask the user to confirm; nothing has been saved
        // at this point.
        return new AsistanYanit(ozet + " kaydedeyim mi?", null, null, true, new[] { "Evet", "Hayır" }, "", false, null, "kisisel.islem_ekle", null);
    }
}
