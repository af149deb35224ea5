/*
 * Answers assistant requests about a person's balance and prepares stock entries and exits.
 * KisiHesap strips filler words from the sentence and searches personnel first, then current
 * accounts. When the matches are ambiguous it asks which one is meant; otherwise it reports the
 * wage receivable or the open-document balance. Ekleme resolves the product, quantity and
 * warehouse from the sentence, then hands off to StokGirisHazirla. StokGirisHazirla and
 * StokCikisHazirla only store a pending operation in B.Bekleyen, and stock is written when that
 * operation is later run after a yes. B.Secim, B.UrunId and B.PersonelId carry choices and the
 * current subject between turns.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Platform;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelvoLia.Core.Servisler;

public sealed partial class AsistanMotoru : ServisTemeli
{
    /// <summary>"X hesabına bak", "X'in alacağı ne kadar": önce personelin ücret alacağı,
    /// bulunamazsa carinin açık belgelere göre bakiyesi gösterilir.</summary>
    private AsistanYanit KisiHesap(string ham)
    {
        // Only the first element of the tuple from KomutArama.KayitTerimi is used as the subject
        // text.
        var konu = KomutArama.KayitTerimi(ham).Item1;
        // Each word of the subject is passed through S and dropped when the result is in this set,
        // so only the words that name the person or account are searched.
        var gurultu = new HashSet<string> { "hesabina", "hesabi", "bak", "alacagi", "alacak", "kalan", "ucret", "ucreti", "ucretini", "maasi", "maasini",
                                            "maas", "ne", "kadar", "bakiyesi", "var", "mi", "mivodor", "hey", "ode", "odeyelim", "odeyin", "odensin" };
        var metin = string.Join(' ', konu.Split(' ').Where(w => !gurultu.Contains(S(w))));
        // If fewer than two characters remain after filtering, the assistant asks whose account is
        // meant and does not search.
        if (S(metin).Length < 2) return new AsistanYanit("Kimin hesabına bakayım?", null, null, false, null, "",
                false, null, "personel.alacak");
        // Without personnel view permission, the personnel search is skipped and only current
        // accounts are tried.
        if (Yetkili("personel", "personel.gor"))
        {
            var ss = new KayitAramaServisi(Db, O).Ara(metin, "personel", 6);
            if (ss.Count > 1 && ss.Count(x => x.Puan >= 25) != 1)
            {
                // Each option pairs the Id with the title and the Alt text minus its "Personel · "
                // prefix. It is stored in B.Secim together with the raw sentence.
                var ops = ss.Select(x => (x.Id, (string?)x.Baslik + " (" + x.Alt.Replace("Personel · ", "") + ")")).ToList();
                B.Secim = ("personel", ops, ham);
                // The options are numbered from 1 in the question text.
                var soru = $"{ss.Count} kişi buldum: " + string.Join(", ", ops.Select((x, i) => $"{i + 1}) {x.Item2}")) + ". Hangisi?";
                return new AsistanYanit(soru, null, null, false, ops.Select(x => x.Item2!).ToList(), "", false, null, "personel.alacak");
            }
            if (ss.Count >= 1)
            {
                // The highest score wins. If the sentence also contains a payment word, the flow
                // goes straight to wage payment instead of showing the balance.
                var k = ss.OrderByDescending(x => x.Puan).First();
                return Kelime(S(ham), OdemeKelime) ? OdemeIcin(k.Id) : PersonelAlacak(k.Id, k.Baslik);
            }
        }
        // The current account search is reached only when the personnel branch returned nothing.
        if (Yetkili("muhasebe", "muhasebe.gor"))
        {
            var cs = new KayitAramaServisi(Db, O).Ara(metin, "cari", 6);
            if (cs != null && cs.Count > 0)
            {
                // Uses the same ambiguity rule as personnel, but only the first five titles are
                // offered and nothing is stored in B.Secim.
                if (cs.Count > 1 && cs.Count(x => x.Puan >= 25) != 1)
                {
                    var soru = $"{cs.Count} cari buldum: " + string.Join(", ", cs.Take(5).Select(x => x.Baslik)) + ". Hangisi?";
                    return new AsistanYanit(soru, null, null, false, cs.Take(5).Select(x => x.Baslik).ToList(), "", false, null, "kayit.ara");
                }
                var c = cs.OrderByDescending(x => x.Puan).First();
                var acik = new MuhasebeServisi(Db, O).AcikBelgeler().Where(x => x.Belge.CariId == c.Id);
                // Receivable documents add and payable documents subtract. For example, 1000
                // remaining receivable and 300 remaining payable give 700, reported as
                // "alacağınız". A net of zero is also reported as a receivable.
                var net = acik.Sum(x => x.Alacak ? x.Kalan : -x.Kalan); // pozitif = alacak, negatif = borç
                return new AsistanYanit($"{c.Baslik}: açık belgelere göre {(net >= 0 ? "alacağınız" : "borcunuz")} {Para.Yaz(Math.Abs(net))}.",
                    "muhasebe/cariler", null, false, null, "Açık satış/alış belgeleri (kalan tutar)", false, null, "kayit.ara");
            }
        }
        // Reached when neither search matched or the user lacks both view permissions.
        return new AsistanYanit($"\"{metin}\" adında yetkili olduğunuz bir kişi ya da cari bulamadım.", null, null, false, null, "",
            false, null, "kayit.ara");
    }

    /// <summary>Personel seçildi + ödeme kelimesi vardı → hemen ücret ödemesine yönlen.</summary>
    private AsistanYanit OdemeIcin(int personelId) { B.PersonelId = personelId; B.Konu = "alacak"; return UcretOdeHazirla(personelId, null); }

    /// <summary>Personelin ücret durumu (kesinleşmiş ve puantajdan hesaplanan alacak).</summary>
    private AsistanYanit PersonelAlacak(int personelId, string ad)
    {
        // B is updated before the permission check, so even a refused answer keeps this person as
        // the subject.
        B.PersonelId = personelId; B.Konu = "alacak";
        // All three permissions are required to show wage figures.
        if (!Yetkili("personel", "personel.ucret") || !O.Var("personel.finans.gor") || !O.Var("puantaj.gor"))
            return new AsistanYanit(ad + " bulundu; ücret bilgisini görme yetkiniz yok.", "personel/liste", null, false, null, "", false, null, "personel.alacak");
        var k = new PersonelFinansServisi(Db, O).UcretDurumu(personelId, 12);
        // The confirmed amount counts only periods with KesinVar, and a negative Kalan is clamped
        // to 0. Periods of 500 and -200 therefore give 500, not 300.
        var kesin = k.Donemler.Where(x => x.KesinVar).Sum(x => Math.Max(0, x.Kalan));
        // The payment hint is appended only when the total receivable is positive.
        return new AsistanYanit($"{ad}: toplam {Para.Yaz(k.ToplamAlacak)} ücret alacağı var ({Para.Yaz(kesin)} kesinleşmiş, " +
            $"{Para.Yaz(k.BekleyenHesaplanan)} puantajdan hesaplanan, henüz kesinleşmemiş)."
            + (k.ToplamAlacak > 0 ? " Ödemek isterseniz \"onu ödeyelim\" deyin." : ""),
            "personel/hesaplar", null, false, null, "Personel hesabı: ücret dönemleri (puantaj + kesinleşen hak ediş − ödemeler)",
            false, null, "personel.alacak");
    }

    /// <summary>"Stoka X ekle": ürün ve miktar bulunur, depo tek ise giriş hazırlanır; değilse depo sorulur.</summary>
    private AsistanYanit Ekleme(string s)
    {
        // Returns null to signal that the sentence is not a stock-add command. This also covers
        // sentences about tasks, notes or reminders.
        if (!Var(s, "ekle", "eklensin", "giris yap", "girisi yap", "stoka gir", "stoga gir") || Var(s, "gorev", "not ekle", "hatirlat")) return null!;
        var u = UrunBul(s);
        // With no product match, a stock or warehouse word is required. Otherwise phrases like
        // adding a file are not treated as stock.
        if (u == null && !Var(s, "stok", "stoka", "stoga", "depo", "depoya")) return null!; // "dosya ekle/belge ekle" → stok değil
        // Permission is checked only after the sentence is judged to be a stock command.
        if (!Yetkili("stok", "stok.yaz")) return Yetkisiz("stok.giris");
        // Falls back to the product remembered in B.UrunId, provided that record still exists.
        if (u == null && B.UrunId is int bu) { var r = Db.Urunler.AsNoTracking().FirstOrDefault(x => x.Id == bu); if (r != null) u = (r.Id, r.Ad); }
        if (u == null) return new AsistanYanit("Hangi ürünü ekleyeyim? Ürün adını söyleyin (ör. \"çimentoya 30 torba ekle\").", null, null, false, null, "", false, null, "stok.giris");
        B.UrunId = u.Value.Id;
        var miktar = Sayi(s);
        // A missing, zero or negative quantity makes the assistant ask for the amount.
        if (miktar == null || miktar <= 0) return new AsistanYanit(u.Value.Ad + " için kaç birim ekleyeyim?", null, null, false, null, "", false, null, "stok.giris");
        // Only active warehouses are used, ordered by Id so the offered options keep a stable
        // order.
        var depolar = Db.Depolar.AsNoTracking().Where(d => d.Aktif).OrderBy(d => d.Id).ToList();
        if (depolar.Count == 0) return new AsistanYanit("Tanımlı depo yok; önce Stok › Depolar'dan depo açın.", "stok/depolar", null, false, null, "", false, null, "stok.giris");
        // "şantiye" dendiyse şantiye depoları, "merkez" dendiyse merkez depoları aday olur
        var aday = depolar.Where(d => Var(s, "santiye", "santiyeye")
                ? d.SantiyeId != null || S(d.Ad).Contains("santiye")
                : !Var(s, "merkez", "merkeze") || S(d.Ad).Contains("merkez")).ToList();
        // tek kelimelik depo adı cümlede (ekleriyle) geçiyorsa o depo seçilir
        var adiGecen = aday.Where(d => { var da = S(d.Ad); return !da.Contains(' ') && s.Split(' ').Any(w => w.StartsWith(da, StringComparison.Ordinal) && w.Length - da.Length <= 3); }).ToList();
        // A single-word warehouse name matches a sentence word that starts with it and has at most
        // three extra characters. For example, "merkez" matches "merkeze" (one extra) but not
        // "merkezdekiler". The candidates are narrowed only when exactly one warehouse matches.
        if (adiGecen.Count == 1) aday = adiGecen;
        // With exactly one candidate, the entry is prepared directly using the quantity already
        // parsed.
        if (aday.Count == 1) return StokGirisHazirla(u.Value.Id, aday[0].Id, s, miktar.Value);
        // If the filters leave no candidate, every active warehouse is offered.
        var secenek = (aday.Count == 0 ? depolar : aday).Select(d => (d.Id, d.Ad)).ToList();
        B.Secim = ("giris-depo", secenek, s);
        return new AsistanYanit(u.Value.Ad + " hangi depoya girsin? " + string.Join(", ", secenek.Select(x => x.Item2)) + ".", null, null, false,
            secenek.Select(x => x.Item2).ToList(), "", false, null, "stok.giris");
    }

    /// <summary>Stok girişi: belge kesmez, onaydan sonra doğrudan satın alma giriş hareketi yazılır.</summary>
    private AsistanYanit StokGirisHazirla(int urunId, int depoId, string ham, decimal? miktar0 = null)
    {
        // An omitted quantity that cannot be parsed becomes 0.
        var miktar = miktar0 ?? Sayi(ham) ?? 0m;
        var urun = Db.Urunler.AsNoTracking().First(x => x.Id == urunId);
        var depo = Db.Depolar.AsNoTracking().First(x => x.Id == depoId);
        // maliyet: kullanıcı söylediyse o; yoksa son alış; yoksa ürün kartındaki alış fiyatı
        var fyt = FiyatRx.Match(ham);
        // The cost is kept in kuruş. A stated price of "250,5" becomes 250.5 after the comma is
        // replaced, then 25050 after multiplying by 100 and rounding.
        long maliyet;
        string? not_;
        // Takes the value of whichever FiyatRx group matched and parses it with invariant culture;
        // only a positive price is accepted.
        if (fyt.Success && decimal.TryParse((fyt.Groups[1].Success ? fyt.Groups[1].Value : fyt.Groups[2].Value).Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var f) && f > 0)
        { maliyet = (long)Math.Round(f * 100); not_ = "söylediğiniz fiyat"; }
        else
        {
            // Uses the latest purchase entry (highest Id) for this product that has a positive
            // unit cost.
            var son = Db.StokHareketleri.AsNoTracking().Where(h => h.UrunId == urunId && h.Tur == StokHareketTuru.SatinAlmaGiris && h.BirimMaliyetKurus > 0)
                                          .OrderByDescending(h => h.Id).Select(h => h.BirimMaliyetKurus).FirstOrDefault();
            if (son > 0) { maliyet = son; not_ = "son alış"; }
            else if (urun.AlisFiyatKurus > 0) { maliyet = urun.AlisFiyatKurus; not_ = "ürün kartındaki alış fiyatı"; }
            else
            {
                // With no cost source at all, no pending operation is created and the user is
                // asked to state a price.
                return new AsistanYanit($"{urun.Ad} için birim maliyet bilinmiyor. Fiyatıyla söyleyin: \"stoka {miktar.ToString("0.##", Tr)} {urun.Birim} ekle, tanesi 250 lira\".",
                    null, null, false, null, "", false, null, "stok.giris");
            }
        }
        var ozet = $"{depo.Ad} deposuna {miktar.ToString("0.##", Tr)} {urun.Birim} {urun.Ad} satın alma girişi (birim maliyet {Para.Yaz(maliyet)}, {not_})";
        // The delegate runs only when the user confirms, using the quantity, cost and summary
        // captured here.
        B.Bekleyen = new BekleyenIslem("stok.giris", ozet, () =>
        {
            new StokServisi(Db, O).Giris(urunId, depoId, miktar, urun.Birim, maliyet, StokHareketTuru.SatinAlmaGiris, "MIVODOR asistan ile");
            Db.Kaydet("asistan", "StokHareket", urunId.ToString(), ozet + " (kullanıcı onayıyla)");
            // Changes are saved before the recount, so the reported balance includes the new
            // movement.
            Db.SaveChanges();
            var son = new StokServisi(Db, O).StokListesi(depoId).Where(x => x.Urun.Id == urunId).Sum(x => x.Miktar);
            return $"İşlem tamamlandı. {depo.Ad} deposunda {son.ToString("0.##", Tr)} {urun.Birim} {urun.Ad} var.";
        });
        // The true flag together with the Evet/Hayır options asks for confirmation of the pending
        // operation.
        return new AsistanYanit(ozet + " hazırladım. Onaylıyor musunuz?", null, null, true, new[] { "Evet", "Hayır" }, "", false, null, "stok.giris");
    }

    /// <summary>Stok çıkışı: "fire/zayi" dendiyse fire çıkışı, değilse yalnız şantiye deposundan
    /// şantiye tüketimi; bakiyeden fazlası düşülmez, onaydan sonra hareket yazılır.</summary>
    private AsistanYanit StokCikisHazirla(int urunId, int depoId, string ham, decimal? miktar0 = null)
    {
        var miktar = miktar0 ?? Sayi(ham) ?? 0m;
        var urun = Db.Urunler.AsNoTracking().First(x => x.Id == urunId);
        var depo = Db.Depolar.AsNoTracking().First(x => x.Id == depoId);
        // The current balance is the sum of this product's rows in the warehouse's stock list.
        var bakiye = new StokServisi(Db, O).StokListesi(depoId).Where(x => x.Urun.Id == urunId).Sum(x => x.Miktar);
        // A quantity equal to the balance is allowed. With a balance of 20, a request for 25 is
        // refused.
        if (miktar > bakiye) return new AsistanYanit($"{depo.Ad} deposunda yalnız {bakiye.ToString("0.##", Tr)} {urun.Birim} {urun.Ad} var; {miktar.ToString("0.##", Tr)} düşülemez.",
            null, null, false, null, "", false, null, "stok.cikis");
        bool fire = Var(ham, "fire", "zayi", "kirildi");
        // A non-waste exit is allowed only from a warehouse tied to a site; other exits are sent
        // to the stock screen.
        if (!fire && depo.SantiyeId == null)
            return new AsistanYanit($"{depo.Ad} bir şantiye deposu değil. Bu çıkış fire mi? \"Fire olarak düş\" diyebilir ya da Stok ekranından satış/iade belgesiyle çıkış yapabilirsiniz.",
                "stok/hareketler", null, false, null, "", false, null, "stok.cikis");
        var tur = fire ? StokHareketTuru.Fire : StokHareketTuru.SantiyeTuketim;
        var ozet = $"{depo.Ad} deposundan {miktar.ToString("0.##", Tr)} {urun.Birim} {urun.Ad} {(fire ? "fire" : "şantiye tüketimi")} çıkışı";
        B.Bekleyen = new BekleyenIslem("stok.cikis", ozet, () =>
        {
            // The warehouse's SantiyeId is passed along, so a site consumption is recorded against
            // that site.
            new StokServisi(Db, O).Cikis(urunId, depoId, miktar, urun.Birim, tur, "MIVODOR asistan ile", depo.SantiyeId);
            Db.Kaydet("asistan", "StokHareket", urunId.ToString(), ozet + " (kullanıcı onayıyla)");
            Db.SaveChanges();
            var son = new StokServisi(Db, O).StokListesi(depoId).Where(x => x.Urun.Id == urunId).Sum(x => x.Miktar);
            return $"İşlem tamamlandı. {depo.Ad} deposunda {son.ToString("0.##", Tr)} {urun.Birim} {urun.Ad} kaldı.";
        });
        return new AsistanYanit(ozet + " hazırladım. Onaylıyor musunuz?", null, null, true, new[] { "Evet", "Hayır" }, "", false, null, "stok.cikis");
    }
}
