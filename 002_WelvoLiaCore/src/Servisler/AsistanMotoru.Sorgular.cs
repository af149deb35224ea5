/*
 * Answers the assistant's local data questions and resolves names in a user's sentence. The screen
 * and product lookups match words against lower-case, unaccented lists and names, so they only
 * match when `s` arrives in that form. The answer builders each check a module permission, query a
 * service or `Db`, and return an `AsistanYanit` with text, a target screen, a source note and a
 * tool tag. Several of them write the topic, dates, project, product or a pending depot choice
 * into `B` before returning. `Duzme` first uses `UrunBul`, then either prepares the stock issue or
 * offers a list of depots.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

using WelvoLia.Core.Platform;
namespace WelvoLia.Core.Servisler;

/// <summary>
/// SİSTEM ASİSTANI: niyeti anlar, soru sorar, doğrular, raporu kendi getirir. Tüm veri YEREL; finans
/// muhasebe yetkisi, stok sevk yetkisi, proje kârlılığı şantiye yetkisi gerektirir.
/// </summary>
public sealed partial class AsistanMotoru : ServisTemeli
{
    // Ekran adıyla aç: komut sözcükleri atılır, kalan metin yetkili ekranlar arasında puanlanır;
    // en yüksek puanlı ekran döner.
    private (string Anahtar, string Ad)? EkranBul(string s)
    {
        // Drops command words and keeps the rest in order, so "stok urunler ekranini ac" becomes
        // "stok urunler".
        var hedef = string.Join(' ', s.Split(' ').Where(w => w is not ("ac" or "git" or "goster" or "ekrani" or "ekranini" or "sayfasi" or "sayfasini" or "bana")));
        // A bare command such as "ac" leaves an empty or very short target, and scoring that would
        // match almost anything.
        if (hedef.Length < 3) return null;
        // Only screens the user is authorised for are scored. A score of zero is discarded. On a
        // tie the stable descending sort keeps catalogue order.
        var e = EkranKatalogu.Hepsi.Where(e => Yetkili(e.Modul, e.Yetki))
            .Select(e => (e, p: KomutArama.Puan(hedef, e.Ad, e.Anahtarlar))).Where(x => x.p > 0).OrderByDescending(x => x.p).FirstOrDefault();
        // When nothing matched, `FirstOrDefault` returns the default tuple, whose `e` is null.
        return e.e == null ? null : (e.e.Anahtar, e.e.Ad);
    }

    private (int Id, string Ad)? UrunBul(string s)
    {
        // A missing permission returns null, the same as "not found", so callers cannot tell the
        // two apart.
        if (!Yetkili("stok", "stok.gor")) return null;
        var gurultu = new HashSet<string> { "stok", "stokta", "kac", "tane", "torba", "adet", "kg", "kilo", "ton", "metre", "paket", "kutu", "ne", "kadar", "var", "dus", "dustur", "cikis", "cikar", "yap", "sevk", "depo", "deposu", "deposundan", "depodan", "santiye", "santiyeden", "merkez", "merkezden", "fire", "olarak", "tuketim", "icin", "ekle", "eklensin", "stoka", "stoga", "stogu", "depoya", "giris", "girisi", "girdi", "fiyat", "fiyati", "fiyatla", "tanesi", "birim", "lira", "tl", "maliyet", "maliyeti" };
        // Drops single-letter words, words in the unit and command list, and anything `Sayi` reads
        // as a number, so "10 torba cimento dus" leaves only "cimento".
        var kelimeler = s.Split(' ').Where(w => w.Length > 1 && !gurultu.Contains(w) && Sayi(w) is null).ToList();
        // Loads every active product once, so each word is matched in memory rather than with a
        // query per word.
        var urunler = Db.Urunler.AsNoTracking().Where(u => u.Aktif).Select(u => new { u.Id, u.Ad, u.Kod }).ToList();
        // The first word with any match decides the result, so word order in `s` matters. The stem
        // is cut only for words over five letters: "torbalar" (8 letters) gives "torba", and
        // "cimento" (7) gives "cime".
        foreach (var k in kelimeler)
        {
            // "Torbalar" → "torba" (sondaki ek yoksayılır); kök bir ürün adı kelimesinin başıyla eşleşir.
            var kok = k.Length > 5 ? k[..Math.Max(4, k.Length - 3)] : k;
            // The stem is tested against the start of each name word. The product code must equal
            // the whole, unstemmed word.
            var es = urunler.Where(u => S(u.Ad).Split(' ').Any(w => w.StartsWith(kok, StringComparison.Ordinal)) || S(u.Kod) == k).ToList();
            if (es.Count == 1) return (es[0].Id, es[0].Ad);
            if (es.Count > 1)
            {
                // Birden çok isim aynı kökü taşıyorsa TAM kelime eşleşeni önce ("çimento" > "çimentolu kum").
                var tam = es.Where(u => S(u.Ad).Split(' ').Any(w => w == k)).ToList();
                if (tam.Count == 1) return (tam[0].Id, tam[0].Ad);
                // This query has no ordering, so "first" means whatever order the database
                // returned.
                return (es[0].Id, es[0].Ad); // belirsiz — ilki
            }
        }
        return null;
    }

    private AsistanYanit GunlukOzet(string selam)
    {
        // The list is used below without a count check. Only the empty case is handled separately.
        var oge = new IsKutusuServisi(Db, O).Listele(null, null, 5);
        // Veri yoksa uyarı uydurma, "yok" de.
        if (oge.Count == 0) return new AsistanYanit(selam + "Bugün dikkat isteyen bir iş görünmüyor.", Kaynak: "İş kutusu", Arac: "gunluk.ozet");
        var kritik = oge.Count(x => x.Seviye == "kritik");
        // With 2 critical items out of 5, this reads "2 kritik, toplam 5 iş var.". The reply opens
        // the first item's screen and record, and offers the same three titles as choices.
        return new AsistanYanit(selam + (kritik > 0 ? $"{kritik} kritik, toplam {oge.Count} iş var. " : $"{oge.Count} iş var. ")
            + "Öne çıkanlar: " + string.Join("; ", oge.Take(3).Select(x => x.Baslik)) + ". Hangisine bakalım?",
            oge[0].Ekran, oge[0].KayitId, Secenekler: oge.Take(3).Select(x => x.Baslik).ToList(),
            Kaynak: "İş kutusu (riskler, onaylar, özet uyarıları, görevler)", Arac: "gunluk.ozet");
    }

    private AsistanYanit Konu(string konu, DateOnly? b, DateOnly? e)
    {
        // The topic and dates are stored before the permission check, so they are kept even when
        // the answer is a refusal.
        B.Konu = konu; B.Bas = b; B.Bit = e;
        switch (konu)
        {
            case "tahsilat":
            {
                if (!Yetkili("muhasebe", "muhasebe.gor")) return Yetkisiz("finans.tahsilat");
                // `b!.Value` and `e!.Value` throw if either date is null, so the collections topic
                // needs both dates. Amounts are in kuruş; an empty list gives a count and total of
                // 0.
                var ler = Db.Hareketler.AsNoTracking().Where(h => !h.Iptal && h.Tur == HareketTuru.Tahsilat && h.Tarih >= b!.Value && h.Tarih <= e!.Value).Select(h => h.TutarKurus).ToList();
                return new AsistanYanit($"{Donem(b, e)} arasında {ler.Count} tahsilat, toplam {Para.Yaz(ler.Sum())}.",
                    Ekran: "muhasebe/hareketler",
                    Kaynak: "Kasa/banka hareketleri: tahsilat, iptaller hariç · " + Donem(b, e), Arac: "finans.tahsilat");
            }
            case "zarar":
            {
                // Needs `santiye.maliyet` through `Yetkili` plus a separate `santiye.gor` check on
                // `O`.
                if (!Yetkili("santiye", "santiye.maliyet") || !O.Var("santiye.gor")) return Yetkisiz("proje.zarar");
                // An ascending sort on `NetKar` puts the biggest loss (or the smallest profit)
                // first.
                var kars = new KarlilikServisi(Db, O).ProjeKarliligi(false).OrderBy(x => x.NetKar).ToList();
                if (kars.Count == 0) return new AsistanYanit("Açık proje / şantiye kaydı yok.", Arac: "proje.zarar");
                var k = kars[0];
                B.SantiyeId = k.Id;
                // A given period does not change the profit figure, so the answer says so
                // explicitly.
                var not = b is not null ? " (Kâr proje başından bugüne hesaplanır; dönem süzgeci kâr hesabında yok.)" : "";
                // A negative `NetKar` of −150000 is shown as a loss of 150000. Zero or above is
                // reported as "no loss-making project".
                return k.NetKar >= 0
                    ? new AsistanYanit($"Zarar eden açık proje yok. En düşük kâr: {k.Ad}, {Para.Yaz(k.NetKar)}.{not}", "santiye/liste", k.Id, Kaynak: "Şantiye özeti", Arac: "proje.zarar")
                    : new AsistanYanit($"En çok zarar eden: {k.Ad}, {Para.Yaz(-k.NetKar)} zarar (gelir {Para.Yaz(k.Gelir)}, maliyet {Para.Yaz(k.Maliyet)}).{not} Açmamı ister misiniz?", "santiye/liste", k.Id, Kaynak: "Şantiye özeti: kesin belgeler + malzeme + işçilik", Arac: "proje.zarar");
            }
            case "geciken":
            {
                if (!Yetkili("muhasebe", "muhasebe.gor")) return Yetkisiz("finans.geciken");
                var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
                // A receivable counts as overdue when its due date, or its document date if there
                // is no due date, is before today. A document with no account is grouped under key
                // 0, and an unknown name shows as "(cari)".
                var liste = new MuhasebeServisi(Db, O).AcikBelgeler().Where(x => x.Alacak && (x.Belge.Vade ?? x.Belge.Tarih) < Bugun)
                    .GroupBy(x => x.Belge.CariId).Select(g => (Cari: cari.GetValueOrDefault(g.Key ?? 0) ?? "(cari)", Tutar: g.Sum(k => k.Kalan))).OrderByDescending(x => x.Tutar).ToList();
                if (liste.Count == 0) return new AsistanYanit("Vadesi geçmiş alacak yok.", Arac: "finans.geciken");
                return new AsistanYanit($"{liste.Count} müşterinin ödemesi gecikti, toplam {Para.Yaz(liste.Sum(x => x.Tutar))}. En büyükler: " + string.Join(", ", liste.Take(3).Select(x => x.Cari + " " + Para.Yaz(x.Tutar))) + ".",
                    Ekran: "muhasebe/cariler", Kaynak: "Açık satış belgeleri, vade < bugün", Arac: "finans.geciken");
            }
            // An unknown topic gets no permission check and is flagged as not understood.
            default: return new AsistanYanit("Bu konuyu anlayamadım.", Anlasilmadi: true);
        }
    }

    private AsistanYanit KritikStok()
    {
        if (!Yetkili("stok", "stok.gor")) return Yetkisiz("stok.kritik");
        var liste = new StokServisi(Db, O).KritikStoklar();
        if (liste.Count == 0) return new AsistanYanit("Kritik seviyede ürün yok.", Ekran: "stok/urunler", Arac: "stok.kritik");
        // The count covers every critical product, but only five are listed. The format "0.##"
        // shows at most two decimals, so 3.456 shows as 3.46, with the separator taken from `Tr`.
        return new AsistanYanit($"{liste.Count} ürün kritik seviyede: " + string.Join(", ", liste.Take(5).Select(x => $"{x.Item1.Ad} ({x.Item2.ToString("0.##", Tr)} {x.Item1.Birim})")) + ".",
            Ekran: "stok/urunler", Kaynak: "Ürün en az stok sınırı", Arac: "stok.kritik");
    }

    private AsistanYanit YaklasanOdemeler(int gun)
    {
        if (!Yetkili("muhasebe", "muhasebe.gor")) return Yetkisiz("finans.nakit");
        // Sums all weekly outflows, and separately the part marked certain, over the whole
        // horizon. For example, 10000 out with 7000 certain gives 3000 estimated.
        var k = new FinansAnalizServisi(Db, O).NakitAkisi(new NakitSecenek(gun));
        var cikis = k.Haftalar.Sum(x => x.Cikis);
        var kesin = k.Haftalar.Sum(x => x.KesinCikis);
        // Outflow lines are recognised by a leading "−" (the minus sign character, not a hyphen),
        // and only the first four are listed.
        var kalemler = k.Haftalar.SelectMany(x => x.Kalemler).Where(x => x.StartsWith("−")).Take(4).ToList();
        return new AsistanYanit($"Önümüzdeki {gun} günde {Para.Yaz(cikis)} ödeme görünüyor ({Para.Yaz(kesin)} kesin, {Para.Yaz(cikis - kesin)} tahmini)."
            + (kalemler.Count > 0 ? " " + string.Join("; ", kalemler) + "." : ""),
            Ekran: "muhasebe/finans", Kaynak: "Nakit akışı tahmini — gerçekleşen nakit değildir", Arac: "finans.nakit");
    }

    private AsistanYanit StokDurum(int urunId, string ad)
    {
        B.UrunId = urunId;
        // Rows with negative stock are kept too; only zero quantities are hidden.
        var liste = new StokServisi(Db, O).StokListesi().Where(x => x.Urun.Id == urunId && x.Miktar != 0).ToList();
        if (liste.Count == 0) return new AsistanYanit($"{ad} için stokta miktar görünmüyor.", Ekran: "stok/urunler", Arac: "stok.durum");
        return new AsistanYanit($"{ad}: " + string.Join(", ", liste.Select(x => $"{x.Depo} {x.Miktar.ToString("0.##", Tr)} {x.Urun.Birim}")) + ".",
            Ekran: "stok/urunler", Kaynak: "Stok hareketleri (depo bazında)", Arac: "stok.durum");
    }

    // Elle stok çıkışı: ürün ve miktar sorulur; depo metinden tek olarak anlaşılırsa çıkış
    // StokCikisHazirla ile hazırlanır, değilse depo seçimi sunulur.
    private AsistanYanit Duzme(string s)
    {
        // Returns null rather than an answer when no stock-issue phrase is present, so a caller
        // can try another intent.
        if (!Var(s, "dus", "dustur", "cikis yap", "cikisi yap", "cikar", "fire")) return null;
        if (!Yetkili("stok", "stok.yaz")) return Yetkisiz("stok.cikis");
        var u = UrunBul(s);
        if (u is null) return new AsistanYanit("Hangi üründen düşeyim? Ürün adını söyleyin.", Arac: "stok.cikis");
        B.UrunId = u.Value.Id;
        var miktar = Sayi(s);
        // A missing, zero or negative quantity asks again instead of issuing stock.
        if (miktar is null or <= 0) return new AsistanYanit($"{u.Value.Ad} için kaç birim düşeyim?", Arac: "stok.cikis");
        var satirlar = new StokServisi(Db, O).StokListesi().Where(x => x.Urun.Id == u.Value.Id && x.Miktar > 0).ToList();
        if (satirlar.Count == 0) return new AsistanYanit($"{u.Value.Ad} için hiçbir depoda stok yok; çıkış yapılamaz.", Arac: "stok.cikis");
        var depolar = Db.Depolar.AsNoTracking().ToDictionary(x => x.Id);
        // Keeps only stocked depots whose name `Var` finds in the text.
        var yeterli = satirlar.Where(x => depolar.TryGetValue(x.DepoId, out var depo) && Var(s, S(depo.Ad))).ToList();
        var not_ = s;
        // Exactly one named depot skips the question. The whole sentence becomes the note.
        if (yeterli.Count == 1) return StokCikisHazirla(u.Value.Id, yeterli[0].DepoId, not_, miktar);
        // No named depot offers every stocked depot. Several named depots offer just those. A
        // label looks like "Merkez (12,5 torba)".
        var secenekler = (yeterli.Count == 0 ? satirlar : yeterli).Select(x => (x.DepoId, $"{x.Depo} ({x.Miktar.ToString("0.##", Tr)} {x.Urun.Birim})")).ToList();
        // Keeps the choice kind, the options and the sentence in `B.Secim`.
        B.Secim = ("depo", secenekler, not_);
        return new AsistanYanit($"{u.Value.Ad}: " + string.Join(", ", secenekler.Select(x => x.Item2)) + ". Hangi depodan düşeyim?",
            Secenekler: secenekler.Select(x => x.Item2).ToList(), Arac: "stok.cikis");
    }
}
