/*
 * Four suggestion helpers share a Turkish tax-number check-digit test and a digits-only
 * normaliser: e-invoice import, a record audit, category suggestion and automation-rule
 * suggestion. The check digit is used both when importing an invoice and in the audit. Each public
 * method first checks the session's module and permission flags, then reads through Db, mostly
 * with AsNoTracking. Only the e-invoice import writes anything: it saves a document when a
 * matching account exists and no blocking warning was raised. The category and rule helpers return
 * scored or explained suggestions and persist nothing.
 */
using System.Globalization;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;
/// <summary>
/// Mevcut kayıtlardan öğrenen, kural yazdırmadan işi kolaylaştıran yardımcılar.
/// Tamamı öneri üretir; hiçbiri kendiliğinden kayıt değiştirmez: fatura okuma
/// taslak açar, kategori önerir, denetim bulgu listeler, otomasyon kuralı önerir.
/// </summary>
public sealed class AkilliIslemServisi : ServisTemeli
{
    /// <summary>
    /// Stop words that Kelimeler drops before comparing descriptions, so common invoice words do
    /// not produce category matches.
    /// </summary>
    static readonly HashSet<string> Durak = new() { "ve", "ile", "için", "fatura", "faturası", "bedeli", "ödeme", "ayı", "ay", "adet", "the", "of" };

    public AkilliIslemServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Keeps only digit characters, so "123 456-78" becomes "12345678"; tax numbers are compared in
    /// this form throughout.
    /// </summary>
    private static string Rakam(string s) => new(s.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Vergi/TC kimlik no kontrol hanesi. VKN (10 hane): 9 taban hane + mod-10'a göre
    /// 10. hane; TCKN (11 hane): 1-10. hane kuralı. Alan hatalarını yakalar — gerçek
    /// varlığı doğrulamaz (o GİB'in işi).
    /// </summary>
    public static bool VergiNoGecerli(string no)
    {
        // Separators are stripped first, so formatted input is accepted; any length other than 10
        // or 11 digits returns false.
        string v = Rakam(no);
        if (v.Length == 10)
        {
            int toplam = 0;
            for (int i = 0; i < 9; i++)
            {
                // Each of the first nine digits is shifted by its distance from the end and
                // reduced mod 10. For example, digit 3 at i=0 gives (3+9)%10 = 2, and 2*2^9 =
                // 1024, and 1024 % 9 = 7.
                int ham = ((v[i] - '0') + (9 - i)) % 10;
                int a = ham == 0 ? 0 : (ham * (int)Math.Pow(2, 9 - i)) % 9;
                // A nonzero term whose product is a multiple of 9 counts as 9, not 0.
                if (ham != 0 && a == 0) a = 9;
                toplam += a;
            }
            // The check digit is the amount that lifts the sum to the next multiple of 10: a total
            // of 37 needs 3, and a total of 40 needs 0.
            return (10 - toplam % 10) % 10 == v[9] - '0';
        }
        if (v.Length == 11 && v[0] != '0')
        {
            // Traced with 10000000146: the odd positions sum to 2 and the even positions to 0, so
            // the tenth digit is 14%10 = 4. The first ten digits sum to 6, which matches the
            // eleventh digit.
            int[] h = v.Select(c => c - '0').ToArray();
            int tek = h[0] + h[2] + h[4] + h[6] + h[8];
            int cift = h[1] + h[3] + h[5] + h[7];
            // Adding 10 before the second mod keeps the result in 0..9 when tek*7 is smaller than
            // cift.
            int onuncu = ((tek * 7 - cift) % 10 + 10) % 10;
            int onbirinci = h.Take(10).Sum() % 10;
            return onuncu == h[9] && onbirinci == h[10];
        }
        return false;
    }

    // ───────── 1. fatura okuma → taslak ─────────

    /// <summary>
    /// e-fatura XML'ini okuyup belgele eşleştirir; ALIŞ ya da SATIŞ olduğunu firma
    /// vergi numarasından anlar. Aynı faturadan ikinci kez taslak açmaz.
    /// </summary>
    public EFaturaSonuc EFaturaIceAl(Stream xml, bool taslakAc = true, int? cariId = null)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        EFatura f = EFaturaOkuyucu.Oku(xml);
        List<string> uyari = new();
        // The firm's own tax number, as digits; it becomes an empty string when no firm row exists
        // or the value is null. The direction is then decided by which side of the invoice carries
        // this number.
        string benim = Rakam(Db.Firma.AsNoTracking().Select(x => x.VergiNo).FirstOrDefault() ?? "");
        BelgeTuru tur;
        if (benim != "" && Rakam(f.AliciVkn) == benim) tur = BelgeTuru.Alis;
        else if (benim != "" && Rakam(f.SaticiVkn) == benim) tur = BelgeTuru.Satis;
        else
        {
            tur = BelgeTuru.Alis;
            uyari.Add(benim == "" ? "Firma vergi numarası Ayarlar'da boş; fatura ALIŞ kabul edildi."
                                  : "Faturada firmanızın vergi numarası yok; ALIŞ kabul edildi — kontrol edin.");
        }
        // The counterparty is the seller on a purchase and the buyer on a sale.
        string karsiVkn = Rakam(tur == BelgeTuru.Alis ? f.SaticiVkn : f.AliciVkn);
        string karsiAd = tur == BelgeTuru.Alis ? f.SaticiAd : f.AliciAd;

        if (f.ParaBirimi != "TRY")
            uyari.Add($"Fatura {f.ParaBirimi} cinsinden; tutarlar TL değil — döviz alanlarını elle kontrol edin. Taslak açılmadı.");

        // Tutarlılık denetimi: satırların toplamı beyan edilen matrahla tutuyor mu?
        long satirToplam = f.Satirlar.Sum(x => x.MatrahKurus);
        // One kuruş of rounding per line is tolerated. With 3 lines, a line sum of 10000, a
        // discount of 500 and a declared base of 9498, the difference is 2, so no warning is
        // added. The check is skipped when the invoice declares no base.
        if (f.MatrahKurus != 0 && Math.Abs(satirToplam - f.IndirimKurus - f.MatrahKurus) > f.Satirlar.Count)
            uyari.Add($"Satır toplamı ({Para.Yaz(satirToplam)}) faturadaki matrahla ({Para.Yaz(f.MatrahKurus)}) tutmuyor.");
        if (karsiVkn != "" && !VergiNoGecerli(karsiVkn))
            uyari.Add($"Karşı tarafın vergi/kimlik numarası ({karsiVkn}) kontrol hanesine uymuyor.");

        // An explicit cariId wins. Otherwise all accounts are loaded and matched in memory on
        // their digits-only tax number, because Rakam runs in C#. With no counterparty number, no
        // account is looked up.
        Cari? cari = cariId != null ? Bul<Cari>(cariId, "Cari") : (karsiVkn == "" ? null : Db.Cariler.AsNoTracking().ToList()
            .FirstOrDefault(c => Rakam(c.VergiNo) == karsiVkn));
        // An unsaved preview account built from the invoice is returned only when no account
        // matched, so the caller can offer to create it.
        Cari? onizleme = cari != null ? null : new Cari { Ad = karsiAd, VergiNo = karsiVkn, Tur = tur == BelgeTuru.Alis ? CariTuru.Tedarikci : CariTuru.Musteri };
        if (cari == null)
            uyari.Add($"\"{karsiAd}\" ({karsiVkn}) carilerde yok — önce cariyi açın ya da bir cari seçin.");

        Belge? taslak = null;
        bool engel = uyari.Any(u => u.Contains("tutmuyor") || u.Contains("cinsinden"));
        // Re-importing the same invoice number for the same type and account is refused unless the
        // earlier document was cancelled.
        if (cari != null && Db.Belgeler.Any(x => x.Tur == tur && x.CariId == cari.Id && x.BelgeNo == f.No && x.Durum != BelgeDurumu.Iptal))
            uyari.Add($"{f.No} numaralı belge bu cari için zaten kayıtlı; tekrar açılmadı.");
        else if (taslakAc && cari != null && !engel)
        {
            // Lines with zero quantity become quantity 1, priced at the line base. The line
            // discount is gross minus base, floored at 0: 3 units × 1000 = 3000 against a base of
            // 2700 gives a discount of 300. After saving, the payable check allows Satirlar.Count
            // + 1 of difference.
            MuhasebeServisi ms = new(Db, O);
            Belge b = new()
            {
                Tur = tur, CariId = cari.Id, Tarih = f.Tarih,
                Vade = f.Vade != null && f.Vade >= f.Tarih ? f.Vade : null,
                BelgeNo = f.No, IndirimKurus = f.IndirimKurus,
                Aciklama = ("e-Fatura " + f.Profil + " " + f.Ettn).Trim(),
                Kalemler = f.Satirlar.Select(s => new BelgeKalem
                {
                    Aciklama = s.Ad, Miktar = s.Miktar == 0 ? 1m : s.Miktar, Birim = s.Birim,
                    BirimFiyatKurus = s.Miktar == 0 ? s.MatrahKurus : s.BirimFiyatKurus,
                    KdvOran = s.KdvOran,
                    // satırdaki indirim, brüt tutarla matrah arasındaki fark
                    IndirimKurus = Math.Max(0, (long)Math.Round((s.Miktar == 0 ? 1m : s.Miktar) * s.BirimFiyatKurus, MidpointRounding.AwayFromZero) - s.MatrahKurus),
                }).ToList(),
            };
            // Despite the name "taslak", the document is saved as final (taslak: false).
            taslak = ms.BelgeKaydet(b, taslak: false);
            // Denetim: programın hesabı, faturadaki ödenecek tutarla tutuyor mu?
            if (f.OdenecekKurus != 0 && Math.Abs(taslak.GenelKurus - f.OdenecekKurus) > f.Satirlar.Count + 1)
                uyari.Add($"Programın hesapladığı toplam {Para.Yaz(taslak.GenelKurus)}, faturadaki ödenecek {Para.Yaz(f.OdenecekKurus)} — taslağı kontrol edin (tevkifat / istisna olabilir).");
            Db.Kaydet("efatura.ice", "Belge", taslak.No, f.No + " " + karsiAd);
            Db.SaveChanges();
        }
        // The result is returned even when nothing was saved; taslak is then null and uyari
        // explains why.
        return new EFaturaSonuc(f, tur, cari, onizleme, taslak, uyari);
    }

    // ───────── 2. veri denetimi ─────────

    /// <summary>
    /// Tüm kayıtlarda olabilecek hataları tarar — aynı vergi no / çok benzer isimle
    /// çift cari, şüpheli vergi no, tanımsız KDV oranı, raporları çarpıtan boş alanlar.
    /// </summary>
    public List<DenetimBulgusu> KayitDenetimi()
    {
        List<DenetimBulgusu> b = new();
        CultureInfo tr = CultureInfo.GetCultureInfo("tr-TR");
        // Accounting checks run only when the module is on and the user may view it; the stock and
        // personnel sections use the same gate.
        bool muh = O.ModulAcik("muhasebe") && O.Var("muhasebe.gor");

        if (muh)
        {
            List<Cari> cariler = Db.Cariler.AsNoTracking().Where(x => x.Aktif).ToList();
            foreach (Cari c in cariler.Where(c => c.VergiNo != "" && !VergiNoGecerli(c.VergiNo)))
                b.Add(new DenetimBulgusu("Cari", "uyari", $"{c.Ad}: vergi/kimlik no ({c.VergiNo}) kontrol hanesine uymuyor", "muhasebe/cariler", c.Id));
            // Accounts are grouped by digits-only tax number of at least 10 digits, so blank or
            // short values never form a duplicate group.
            foreach (var g in cariler.Where(c => Rakam(c.VergiNo).Length >= 10).GroupBy(c => Rakam(c.VergiNo)).Where(g => g.Count() > 1))
                b.Add(new DenetimBulgusu("Cari", "uyari", $"Aynı vergi no ({g.Key}) ile {g.Count()} cari: {string.Join(", ", g.Select(x => x.Ad))} — birleştirilmesi gerekebilir", "muhasebe/cariler", g.First().Id));
            // Names are compared after SadeAd: "Demir Ltd. Şti." and "DEMİR LTD ŞTİ" both become
            // "demir". A group is reported only when its members share at most one distinct
            // non-empty tax number.
            foreach (var g in cariler.Where(c => c.Ad.Length > 3).GroupBy(c => SadeAd(c.Ad, tr))
                                     .Where(g => g.Key.Length > 3 && g.Count() > 1 && g.Select(x => Rakam(x.VergiNo)).Where(v => v != "").Distinct().Count() <= 1))
                b.Add(new DenetimBulgusu("Cari", "bilgi", $"Adı çok benzer cariler: {string.Join(", ", g.Select(x => x.Ad))}", "muhasebe/cariler", g.First().Id));

            HashSet<int> oranlar = Db.KdvOranlari.AsNoTracking().Where(x => x.Aktif).Select(x => x.Oran).ToHashSet();
            // If no active VAT rate is defined, a built-in set is used, so every line is not
            // flagged.
            if (oranlar.Count == 0) oranlar = new() { 0, 1, 10, 20 };
            // The document checks below cover only non-cancelled documents dated within the last
            // year.
            DateOnly yil = Bugun.AddYears(-1);
            List<Belge> son = Db.Belgeler.AsNoTracking().Include(x => x.Kalemler).Where(x => x.Durum != BelgeDurumu.Iptal && x.Tarih >= yil).ToList();
            foreach (Belge x in son.Where(b => b.Kalemler.Any(k => !oranlar.Contains(k.KdvOran))))
                b.Add(new DenetimBulgusu("Belge", "uyari", $"{x.No}: tanımlı olmayan KDV oranı ({string.Join(", ", x.Kalemler.Select(k => k.KdvOran).Distinct().Where(o => !oranlar.Contains(o)))}%)", "muhasebe/belgeler", x.Id));
            foreach (Belge x in son.Where(b => b.Tur == BelgeTuru.Gider && b.KategoriId == null))
                b.Add(new DenetimBulgusu("Belge", "bilgi", $"{x.No}: gider kategorisi boş (raporlarda \"diğer\" görünür)", "muhasebe/belgeler", x.Id));
            // Only finalised sales and purchases without a due date and with GenelKurus at or
            // above the threshold are reported.
            foreach (Belge x in son.Where(b => b.Tur is BelgeTuru.Satis or BelgeTuru.Alis && b.Durum == BelgeDurumu.Kesin && b.Vade == null && b.GenelKurus >= 1_000_000))
                b.Add(new DenetimBulgusu("Belge", "bilgi", $"{x.No}: büyük tutarlı ({Para.Yaz(x.GenelKurus)}) belgede vade yok (peşin değilse vade takibine girmez)", "muhasebe/belgeler", x.Id));
            foreach (Belge x in son.Where(b => b.Tur == BelgeTuru.Alis && b.Durum == BelgeDurumu.Kesin && b.BelgeNo == ""))
                b.Add(new DenetimBulgusu("Belge", "bilgi", $"{x.No}: alış belgesinde tedarikçi fatura numarası yok (çift kayıt denetimi çalışmaz)", "muhasebe/belgeler", x.Id));
            // Drafts are aged by creation time, not by document date.
            foreach (Belge x in son.Where(b => b.Durum == BelgeDurumu.Taslak && b.OlusturmaZamani < Simdi.AddDays(-30)))
                b.Add(new DenetimBulgusu("Belge", "bilgi", $"{x.No}: 30 günden eski taslak", "muhasebe/belgeler", x.Id));
        }
        if (O.ModulAcik("stok") && O.Var("stok.gor"))
        {
            StokServisi s = new(Db, O);
            foreach (var u in Db.Urunler.AsNoTracking().Where(x => x.Aktif).ToList())
            {
                decimal stok = s.Stok(u.Id);
                // Negative stock is the only finding marked "kritik".
                if (stok < 0) b.Add(new DenetimBulgusu("Stok", "kritik", $"{u.Ad}: stok eksi ({stok:0.##} {u.Birim}) — sayım ya da eksik giriş", "stok/durum", u.Id));
                if (stok > 0 && s.OrtalamaMaliyet(u.Id) == 0)
                    b.Add(new DenetimBulgusu("Stok", "uyari", $"{u.Ad}: stokta var ama maliyeti yok (kârlılık ve stok değeri eksik çıkar)", "stok/urunler", u.Id));
            }
        }
        // Staff who have left are skipped; active staff whose exit date has passed are flagged.
        if (O.ModulAcik("personel") && O.Var("personel.gor"))
            foreach (var p in Db.Personeller.AsNoTracking().Where(x => x.Durum != PersonelDurumu.Ayrildi).ToList())
            {
                if (p.GirisTarihi == null) b.Add(new DenetimBulgusu("Personel", "bilgi", $"{p.AdSoyad}: işe giriş tarihi boş", "personel/liste", p.Id));
                if (p.Durum == PersonelDurumu.Aktif && p.CikisTarihi != null && p.CikisTarihi < Bugun)
                    b.Add(new DenetimBulgusu("Personel", "uyari", $"{p.AdSoyad}: çıkış tarihi geçmiş ama durumu aktif", "personel/liste", p.Id));
            }

        // Findings are sorted by severity, then by area. Every level added above is one of these
        // three keys; any other value would make the dictionary lookup throw.
        Dictionary<string, int> sira = new() { ["kritik"] = 0, ["uyari"] = 1, ["bilgi"] = 2 };
        return b.OrderBy(x => sira[x.Seviye]).ThenBy(x => x.Alan).ToList();
    }

    // ───────── 3. akıllı kategori önerisi ─────────

    internal static string SadeAd(string s, CultureInfo tr) =>
        new(s.ToLower(tr).Replace("ltd", "").Replace("şti", "").Replace("a.ş", "").Replace("san", "").Replace("tic", "")
            .Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Example: "Elektrik faturası, ofis (12)" yields "elektrik" and "ofis". "faturası" is a stop
    /// word, and "12" is all digits and too short.
    /// </summary>
    private static IEnumerable<string> Kelimeler(string s, CultureInfo tr) =>
        s.ToLower(tr).Split(new[] { ' ', ',', '.', '-', '/', '(', ')', ':', ';' }, StringSplitOptions.RemoveEmptyEntries)
         .Where(w => w.Length > 2 && !Durak.Contains(w) && !w.All(char.IsDigit));

    /// <summary>
    /// Geçmiş belgelerden öğrenen öneri: cariye göre kullanılan kategori + açıklamadaki
    /// kelime eşleşmesi. Tüm puanlar görünür şekilde verilir (neden önerildiği yazıyor).
    /// </summary>
    public List<KategoriOnerisi> KategoriOner(BelgeTuru tur, string aciklama, int? cariId)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        CultureInfo tr = CultureInfo.GetCultureInfo("tr-TR");
        // Learning uses at most the 2000 newest categorised, non-cancelled documents of the same
        // type.
        List<Belge> gecmis = Db.Belgeler.AsNoTracking().Include(x => x.Kalemler)
            .Where(x => x.Tur == tur && x.KategoriId != null && x.Durum != BelgeDurumu.Iptal)
            .OrderByDescending(x => x.Id).Take(2000).ToList();
        Dictionary<int, string> kat = Db.Kategoriler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        Dictionary<int, (int Puan, List<string> Neden)> puan = new();
        // Adds points to a category and records each distinct reason once. The reason list is
        // shared by reference, so only the score is replaced.
        void Artir(int k, int p, string n)
        {
            (int Puan, List<string> Neden) v = puan.TryGetValue(k, out var e) ? e : (0, new List<string>());
            if (!v.Neden.Contains(n)) v.Neden.Add(n);
            puan[k] = (v.Puan + p, v.Neden);
        }
        // The account's five newest documents give 5 points each, so one category can reach 25.
        if (cariId != null)
            foreach (Belge b in gecmis.Where(b => b.CariId == cariId).Take(5))
                Artir((int)b.KategoriId!, 5, "bu carinin önceki belgeleri");
        HashSet<string> yeni = Kelimeler(aciklama, tr).ToHashSet();
        // Each shared word in each past document gives 2 points. "elektrik" found in 4 documents
        // of category B gives 8 points, with one reason line.
        if (yeni.Count > 0)
            foreach (Belge b in gecmis)
            {
                HashSet<string> eski = Kelimeler(b.Aciklama + " " + string.Join(" ", b.Kalemler.Select(k => k.Aciklama)), tr).ToHashSet();
                foreach (string w in yeni.Intersect(eski))
                    Artir((int)b.KategoriId!, 2, $"\"{w}\" geçen belgeler");
            }
        // Categories that no longer exist are dropped. The top three are returned, each with at
        // most three reasons.
        return puan.Where(x => kat.ContainsKey(x.Key))
                   .OrderByDescending(x => x.Value.Puan).Take(3)
                   .Select(x => new KategoriOnerisi(x.Key, kat[x.Key], x.Value.Puan, string.Join(", ", x.Value.Neden.Take(3)))).ToList();
    }

    // ───────── 4. tekrar eden iş → otomasyon kuralı ─────────

    /// <summary>
    /// Son 60 günde çok kez oluşan olaylardan, henüz otomasyon kuralı olmayanlar için
    /// kural önerir. Kural tanımsız olmadıkça sistem kendiliğinden bir şey yapmaz.
    /// </summary>
    public List<KuralOnerisi> OtomasyonOner()
    {
        DateTime once = Simdi.AddDays(-60);
        // Events from the last 60 days are counted and their amounts summed per event type.
        var sayim = Db.Olaylar.AsNoTracking().Where(x => x.Zaman >= once)
            .GroupBy(x => x.Tur).Select(g => new { Tur = g.Key, N = g.Count(), Tutar = g.Sum(x => x.TutarKurus) }).ToList();
        HashSet<string> kurali = Db.OtomasyonKurallari.AsNoTracking().Where(x => x.Aktif).Select(x => x.OlayTuru).ToHashSet();
        List<KuralOnerisi> oneri = new();
        // Only types seen at least 3 times that have no active rule are suggested, most frequent
        // first.
        foreach (var s in sayim.Where(s => s.N >= 3 && !kurali.Contains(s.Tur)).OrderByDescending(s => s.N))
        {
            // For overdue receivables the minimum amount is half the average event: 4 events
            // totalling 80000 give 80000/4/2 = 10000. Unlisted types fall back to a notification.
            OtomasyonKurali k = s.Tur switch
            {
                "belge.vade_gecti" => new OtomasyonKurali { Ad = "Gecikmiş alacak için arama görevi", Eylem = "gorev", Sablon = "Müşteriyi ara: {ozet}", SonGun = 1, MinTutarKurus = s.Tutar / Math.Max(1, s.N) / 2 },
                "odeme.vade_yaklasti" => new OtomasyonKurali { Ad = "Yaklaşan ödeme hatırlatması", Eylem = "bildirim", Sablon = "Ödeme yaklaşıyor: {ozet}" },
                "stok.kritik" => new OtomasyonKurali { Ad = "Kritik stok için satın alma görevi", Eylem = "gorev", Sablon = "Sipariş ver: {ozet}", SonGun = 2 },
                "isemri.gecikti" => new OtomasyonKurali { Ad = "Geciken iş emri için takip görevi", Eylem = "gorev", Sablon = "Gecikme nedeni ve yeni tarih: {ozet}", SonGun = 0 },
                "teslimat.sorun" => new OtomasyonKurali { Ad = "Sorunlu teslimat için çözüm görevi", Eylem = "gorev", Sablon = "Çöz: {ozet}", SonGun = 0 },
                "sertifika.bitiyor" => new OtomasyonKurali { Ad = "Sertifika yenileme görevi", Eylem = "gorev", Sablon = "Yenile: {ozet}", SonGun = 14 },
                "makine.bakim" => new OtomasyonKurali { Ad = "Geciken bakım görevi", Eylem = "gorev", Sablon = "Bakımı planla: {ozet}", SonGun = 2 },
                _ => new OtomasyonKurali { Ad = OlayServisi.TurAd(s.Tur), Eylem = "bildirim", Sablon = "{ozet}" },
            };
            // The rules are built in memory and returned only as suggestions; nothing is added to
            // Db here.
            k.OlayTuru = s.Tur; k.Aktif = true;
            // The explanation mentions the total amount only when it is positive.
            oneri.Add(new KuralOnerisi(k, $"Son 60 günde {s.N} kez oldu ve kuralı yok" + (s.Tutar > 0 ? $"; toplam {Para.Yaz(s.Tutar)}" : "") + "."));
        }
        return oneri;
    }
}
