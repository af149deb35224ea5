/*
 * Keeps marketplace sales channels and moves their orders from New to Preparing, Shipped and
 * Delivered, with branches for cancellation and partial or full returns. Orders come in one at a
 * time through SiparisGir or in bulk from a CSV export. Each CSV order group goes through
 * SiparisGir as well, so both paths use the same checks. Shipping uses MuhasebeServisi to post a
 * VAT-inclusive sales invoice and a separate expense invoice for commission and shipping, and it
 * stores each line's average cost. Returns and profitability later read that stored cost. Money is
 * held as whole kuruş in long, and channel payouts are booked as collections on the channel's
 * account.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>E-ticaret: pazaryeri siparişleri tek ekranda, ödeme kanaldan hakedişle gelir.</summary>
public sealed class EticaretServisi : ServisTemeli
{
    public EticaretServisi(FirmaDb db, Oturum o) : base(db, o) { }
    /// <summary>
    /// Read-side permission guard for the listing methods; write methods call Yaz, while channel
    /// editing and profitability use the separate "eticaret.kanal" permission.
    /// </summary>
    void Gor() => O.Gor("eticaret", "eticaret.gor");
    void Yaz() => O.Yaz("eticaret", "eticaret.yaz");

    /// <summary>Kargo firmaları.</summary>
    public static readonly string[] KargoFirmalari = ["Aras", "Yurtiçi", "MNG", "PTT", "Sürat", "HepsiJet", "Trendyol Express", "Kolay Gelsin", "Diğer"];

    /// <summary>
    /// The discard arm catches every value not listed, so any unlisted status is shown as "İptal".
    /// </summary>
    public static string DurumAd(EtSiparisDurumu d) => d switch
    {
        EtSiparisDurumu.Yeni => "Yeni", EtSiparisDurumu.Hazirlaniyor => "Hazırlanıyor",
        EtSiparisDurumu.Kargoda => "Kargoda", EtSiparisDurumu.Teslim => "Teslim edildi",
        EtSiparisDurumu.Iade => "İade", _ => "İptal",
    };

    // ---------- Kanal ----------

    public EtKanal KanalKaydet(EtKanal g)
    {
        // Saving a channel needs "eticaret.kanal" rather than the ordinary write permission;
        // Karlilik requires the same permission for reading.
        O.Yaz("eticaret", "eticaret.kanal");
        if (string.IsNullOrWhiteSpace(g.Ad)) throw Hata("Kanal adını yazın.");
        // The result is not used; the call only checks the account id.
        Bul<Cari>(g.CariId, "Kanal carisi");
        // Commission must be 0–60 inclusive; the per-order shipping fee is in kuruş and may be
        // zero.
        if (g.KomisyonYuzde is < 0 or > 60 || g.KargoKurus < 0) throw Hata("Komisyon (0–60) ya da kargo geçersiz.");
        // The record is excluded from the check by Id, so re-saving a channel under its own name
        // passes.
        if (Db.EtKanallari.Any(x => x.Ad == g.Ad.Trim() && x.Id != g.Id)) throw Hata("Bu adla kanal var.");
        // Id 0 creates a new tracked entity; otherwise the stored one is loaded and the caller's
        // object is only copied from, never attached.
        var k = g.Id == 0 ? Db.EtKanallari.Add(new EtKanal()).Entity : Bul<EtKanal>(g.Id, "Kanal");
        k.Ad = Temiz(g.Ad, 60); k.CariId = g.CariId; k.KomisyonYuzde = g.KomisyonYuzde; k.KargoKurus = g.KargoKurus; k.Aktif = g.Aktif;
        Db.SaveChanges();
        return k;
    }

    public List<EtKanal> Kanallar()
    {
        Gor();
        // Inactive channels are included; the list is read-only.
        return Db.EtKanallari.AsNoTracking().OrderBy(x => x.Ad).ToList();
    }

    // ---------- Sipariş ----------

    /// <summary>El girişi — birim fiyat pazaryerinin sattığı, indirimler düşülmüş fiyattır. Sipariş numarası kanal içinde tekildir.</summary>
    public EtSiparis SiparisGir(int kanalId, string kanalNo, DateOnly tarih, string musteri, string il, IReadOnlyList<EtSatir> satirlar, string not = "")
    {
        Yaz();
        var k = Bul<EtKanal>(kanalId, "Kanal");
        if (!k.Aktif) throw Hata(k.Ad + " pasif.");
        var no = (kanalNo ?? "").Trim();
        if (no.Length < 2) throw Hata("Kanalın sipariş numarasını yazın.");
        // An order dated after Bugun is rejected; past dates are allowed.
        if (tarih > Bugun) throw Hata("Sipariş tarihi ileri olamaz.");
        // An empty line list is rejected along with any line whose quantity or unit price is not
        // positive.
        if (satirlar.Count == 0 || satirlar.Any(x => x.Miktar <= 0 || x.BirimFiyatKurus <= 0)) throw Hata("Ürün, miktar ve fiyatı yazın.");
        // The channel plus trimmed number pair is unique, so the same number may exist under
        // another channel.
        if (Db.EtSiparisleri.Any(x => x.KanalId == k.Id && x.KanalNo == no)) throw Hata(k.Ad + " " + no + " siparişi zaten girilmiş.");
        // All inserts and both saves run inside Db.Islem.
        return Db.Islem(() =>
        {
            var s = Db.EtSiparisleri.Add(new EtSiparis
            {
                KanalId = k.Id, KanalNo = no, Tarih = tarih, Musteri = Temiz(musteri, 120), Il = Temiz(il, 40), Not = Temiz(not, 500),
            }).Entity;
            // The first save assigns s.Id, which the line items below need as SiparisId.
            Db.SaveChanges();
            long toplam = 0;
            foreach (var g in satirlar)
            {
                var u = Bul<Urun>(g.UrunId, "Ürün");
                // The product name is copied into the line, so a later rename of the product
                // leaves the order unchanged.
                Db.EtSiparisKalemleri.Add(new EtSiparisKalem { SiparisId = s.Id, UrunId = u.Id, Ad = u.Ad, Miktar = g.Miktar, BirimFiyatKurus = g.BirimFiyatKurus });
                // Each line is rounded on its own, half away from zero: 1.5 × 1999 = 2998.5 gives
                // 2999.
                toplam += (long)Math.Round(g.Miktar * g.BirimFiyatKurus, MidpointRounding.AwayFromZero);
            }
            s.ToplamKurus = toplam;
            // Commission is the channel rate applied to the gross total: 12345 at 15 gives
            // 1851.75, which rounds to 1852.
            s.KomisyonKurus = (long)Math.Round(toplam * k.KomisyonYuzde / 100m, MidpointRounding.AwayFromZero);
            // The channel's flat fee is copied when the order is entered, so later fee changes do
            // not touch existing orders.
            s.KargoKurus = k.KargoKurus;
            Db.SaveChanges();
            return s;
        });
    }

    // ---------- CSV aktarımı ----------

    /// <summary>Pazaryerleri ve mağaza yazılımları sütunlara farklı ad verir; eş anlamlılar bir yerde.</summary>
    static readonly Dictionary<string, string[]> CsvSutun = new()
    {
        ["no"] = [ "siparisno", "siparisnumarasi", "siparis", "orderno", "ordernumber" ],
        ["tarih"] = [ "tarih", "siparistarihi", "date", "orderdate" ],
        ["musteri"] = [ "musteri", "musteriadi", "alici", "aliciadi", "customer" ],
        ["il"] = [ "il", "sehir", "city" ],
        ["urun"] = [ "barkod", "urunkodu", "stokkodu", "kod", "sku", "barcode", "urun" ],
        ["miktar"] = [ "miktar", "adet", "quantity", "qty" ],
        ["fiyat"] = [ "birimfiyat", "fiyat", "satisfiyati", "price", "unitprice" ],
    };

    /// <summary>Pazaryeri sipariş listesi CSV'si — ayraç ve sütun adı dosyadan dosyaya değişir. Daha önce girilmiş sipariş no'ları atlanır. Aynı sipariş no'lu satırlar tek sipariş olur.</summary>
    public EtCsvSonuc CsvAktar(int kanalId, string metin)
    {
        Yaz();
        Bul<EtKanal>(kanalId, "Kanal");
        // CR characters are removed and lines split on LF; whitespace-only lines are dropped, and
        // at least a header plus one data line is needed.
        var satirlar = (metin ?? "").Replace("\r", "").Split('\n').Where(x => x.Trim() != "").ToList();
        if (satirlar.Count < 2) throw Hata("CSV boş ya da yalnız başlık var.");
        // A leading byte-order mark would otherwise stick to the first header name and break its
        // match.
        var bas = satirlar[0].TrimStart('\uFEFF');
        // The delimiter is whichever of ';', ',' or tab appears most often in the header. A header
        // "No;Tarih,Saat;Barkod" has two semicolons against one comma, so ';' wins. Ties go to the
        // earlier character because the ordering is stable.
        var ayrac = new[] { ';', ',', '\t' }.OrderByDescending(a => bas.Count(c => c == a)).First();
        var basliklar = CsvBol(bas, ayrac).Select(SutunNorm).ToList();
        // For each logical column, the first synonym in CsvSutun's order that appears in the
        // header sets the index; if none appears the index is -1.
        var idx = CsvSutun.ToDictionary(x => x.Key, x => x.Value.Select(y => basliklar.IndexOf(y)).FirstOrDefault(i => i >= 0, -1), StringComparer.Ordinal);
        // Date, customer and city are optional; the four listed columns are mandatory.
        var eksik = new[] { "no", "urun", "miktar", "fiyat" }.Where(x => idx[x] < 0).ToList();
        if (eksik.Count > 0) throw Hata("CSV başlığında bulunamayan sütun: " + string.Join(", ", eksik.Select(x => x switch
        {
            "no" => "sipariş no", "urun" => "barkod / ürün kodu", "miktar" => "miktar / adet", _ => "birim fiyat",
        })));
        // Returns "" when the column is absent or the row has fewer fields than the header.
        string H(List<string> h, string k) => idx[k] < 0 || idx[k] >= h.Count ? "" : h[idx[k]];
        // Yalnız etkin ürünler.
        var urunler = Db.Urunler.AsNoTracking().Where(x => x.Aktif).ToList();
        var veri = satirlar.Skip(1).Select((x, i) => (h: CsvBol(x, ayrac), no: i + 2)).GroupBy(x => H(x.h, "no")).ToList();
        var hatalar = new List<string>();
        int ekli = 0, var_ = 0;
        foreach (var g in veri)
        {
            // Rows with a blank order number are reported together, listing every row number.
            if (g.Key == "") { hatalar.Add("Satır " + string.Join(", ", g.Select(x => x.no)) + ": sipariş no boş"); continue; }
            // Orders already entered for this channel are counted as skipped, not as errors.
            if (Db.EtSiparisleri.Any(x => x.KanalId == kanalId && x.KanalNo == g.Key)) { var_++; continue; }
            try
            {
                // Date, customer and city come from the group's first row; later rows only add
                // products.
                var ilk = g.First().h;
                var tarihS = H(ilk, "tarih");
                // Anything after the first space, such as a time of day, is dropped before the
                // four formats are tried. A blank date means today, and an unparseable one fails
                // this order only.
                var tarih = tarihS == ""
                    ? Bugun
                    : DateOnly.TryParseExact(tarihS.Split(' ')[0], ["dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy"],
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t)
                        ? t
                        : throw Hata("tarih anlaşılamadı (" + tarihS + ")");
                var satir = new List<EtSatir>();
                foreach (var (h, no) in g)
                {
                    var kod = H(h, "urun");
                    // Barcode match comes first and skips products with an empty barcode, so an
                    // empty code cannot pick them. The fallback is a case-insensitive match on
                    // product code.
                    var u = urunler.FirstOrDefault(x => x.Barkod != "" && x.Barkod == kod) ?? urunler.FirstOrDefault(x => string.Equals(x.Kod, kod, StringComparison.OrdinalIgnoreCase))
                        ?? throw Hata($"satır {no}: “{kod}” ürünü bulunamadı");
                    if (!SayiCoz(H(h, "miktar"), out var m) || m <= 0) throw Hata($"satır {no}: miktar geçersiz");
                    // Pazaryerinin sattığı fiyat — iskonto, kupon, kampanya düşülmüş birim fiyat olduğu gibi girilir.
                    if (!SayiCoz(H(h, "fiyat"), out var fTL) || fTL <= 0) throw Hata($"satır {no}: fiyat geçersiz");
                    // The lira price becomes kuruş, rounded half away from zero: 1299.905 gives
                    // 129990.5, then 129991.
                    satir.Add(new EtSatir(u.Id, m, (long)Math.Round(fTL * 100m, MidpointRounding.AwayFromZero)));
                }
                // SiparisGir repeats the permission and validation checks. If it or any row parse
                // throws a rule error, the catch calls Db.BekleyenleriAt, records the message
                // under the order number and moves to the next group.
                SiparisGir(kanalId, g.Key, tarih, H(ilk, "musteri"), H(ilk, "il"), satir, "CSV aktarımı");
                ekli++;
            }
            catch (Ortak.IsKuraliHatasi e) { Db.BekleyenleriAt(); hatalar.Add(g.Key + ": " + e.Message); }
        }
        // One audit entry per import records the counts; the save that follows persists it.
        Db.Kaydet("eticaret.csv", "EtKanal", kanalId.ToString(), $"{ekli} eklendi, {var_} atlandı, {hatalar.Count} hata");
        Db.SaveChanges();
        return new EtCsvSonuc(ekli, var_, hatalar);
    }

    /// <summary>Sütun adı eşleşmesi için adı düzleştirir: harf ve rakam dışı silinir (“Sipariş No” → “siparisno”), Türkçe karakter Latine indirilir, büyük-küçük fark etmez.</summary>
    static string SutunNorm(string s) =>
        new(s.ToLower(new System.Globalization.CultureInfo("tr-TR")).Replace('ı', 'i').Replace('ş', 's').Replace('ç', 'c').Replace('ğ', 'g').Replace('ü', 'u').Replace('ö', 'o')
            .Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Tırnak içindeyken ayraç alanı bölmez; “""” tek tırnak olur.</summary>
    static List<string> CsvBol(string satir, char ayrac)
    {
        var alan = new List<string>(); var sb = new System.Text.StringBuilder(); bool tirnak = false;
        for (int i = 0; i < satir.Length; i++)
        {
            var c = satir[i];
            // Inside quotes, a doubled quote adds one literal quote; any other quote toggles the
            // quoted state and is not kept. With ';', the input "a;b";"x""y" yields a;b and x"y.
            if (c == '"') { if (tirnak && i + 1 < satir.Length && satir[i + 1] == '"') { sb.Append('"'); i++; } else tirnak = !tirnak; }
            else if (c == ayrac && !tirnak) { alan.Add(sb.ToString().Trim()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last field is added after the loop, so n delimiters give n + 1 fields and a trailing
        // delimiter gives an empty last field.
        alan.Add(sb.ToString().Trim());
        return alan;
    }

    static bool SayiCoz(string s, out decimal d)
    {
        // Currency marks and every space are removed, so "1 299,90 TL" becomes "1299,90".
        s = s.Replace("TL", "").Replace("₺", "").Replace(" ", "").Trim();
        // Ondalık virgülse binlik noktalar atılır: “1.299,90” de “1299.90” de okunur.
        if (s.Contains(','))
        {
            s = s.Replace(".", "").Replace(',', '.');
        }
        // Without a comma, a dot is read as the decimal point under the invariant culture, so
        // "1.299" is 1.299, not 1299.
        return decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out d);
    }

    // ---------- Hazırlık ve kargo ----------

    public void Hazirla(int id)
    {
        Yaz();
        var s = Bul<EtSiparis>(id, "Sipariş");
        // Only Yeni moves to Hazirlaniyor; Kargola also accepts Yeni, so this step is optional.
        if (s.Durum != EtSiparisDurumu.Yeni) throw Hata("Yalnız yeni sipariş hazırlanır.");
        s.Durum = EtSiparisDurumu.Hazirlaniyor;
        Db.SaveChanges();
    }

    /// <summary>Kargoya veriş + muhasebe: kanalın carisine satış faturası, komisyon ve kargo kesintileri için ayrı bir gider faturası kaydedilir. Kalemlerin maliyeti o anki ortalama maliyetle saklanır.</summary>
    public void Kargola(int id, string firma, string takipNo, int komisyonKdv = 20)
    {
        Yaz();
        // The carrier must match a KargoFirmalari entry exactly, including case.
        if (!KargoFirmalari.Contains(firma)) throw Hata("Kargo firmasını seçin.");
        if (string.IsNullOrWhiteSpace(takipNo)) throw Hata("Kargo takip numarasını yazın.");
        // Checked before the transaction because shipping always posts an invoice; Iade and
        // Hakedis handle this permission in their own ways.
        if (!O.ModulAcik("muhasebe") || !O.Var("muhasebe.yaz"))
        {
            throw Hata("Fatura için ön muhasebe yetkisi gerekir.");
        }
        Db.Islem(() =>
        {
            var s = Bul<EtSiparis>(id, "Sipariş");
            // Only orders that are new or being prepared can be shipped.
            if (s.Durum is not (EtSiparisDurumu.Yeni or EtSiparisDurumu.Hazirlaniyor)) throw Hata("Sipariş kargoya verilecek durumda değil.");
            var k = Bul<EtKanal>(s.KanalId, "Kanal");
            var kl = Db.EtSiparisKalemleri.Where(x => x.SiparisId == s.Id).ToList();
            var stok = O.ModulAcik("stok") ? new StokServisi(Db, O) : null;
            // Each line's cost is stored at shipping time. It is 0 when the stock module is off,
            // and that lowers product cost in Karlilik and sets the stock cost of any return.
            foreach (var kk in kl) kk.MaliyetKurus = stok?.OrtalamaMaliyet(kk.UrunId) ?? 0;
            var m = new MuhasebeServisi(Db, O);
            // Products are read for their unit and VAT rate, which the sales invoice lines need.
            var ur = Db.Urunler.AsNoTracking().Where(x => kl.Select(y => y.UrunId).Contains(x.Id)).ToDictionary(x => x.Id);
            // The sales invoice is VAT-inclusive at the order's unit prices and is posted to the
            // channel's account; its Id marks the order as invoiced for Karlilik.
            s.SatisBelgeId = m.BelgeKaydet(new Belge
            {
                Tur = BelgeTuru.Satis, CariId = k.CariId, Tarih = Bugun, KdvDahil = true,
                Aciklama = $"{k.Ad} {s.KanalNo} · {s.Musteri}",
                Kalemler = kl.Select(x => new BelgeKalem
                {
                    Aciklama = x.Ad, UrunId = x.UrunId, Miktar = x.Miktar, Birim = ur[x.UrunId].Birim,
                    BirimFiyatKurus = x.BirimFiyatKurus, KdvOran = ur[x.UrunId].KdvOran,
                }).ToList(),
            }, false).Id;
            // Kesintiler ayrı bir gider faturasına.
            var kesinti = new List<BelgeKalem>();
            // Commission and shipping both use the komisyonKdv rate; a zero amount adds no line.
            if (s.KomisyonKurus > 0) kesinti.Add(new BelgeKalem { Aciklama = $"{k.Ad} komisyonu ({s.KanalNo})", Miktar = 1, Birim = "hizmet", BirimFiyatKurus = s.KomisyonKurus, KdvOran = komisyonKdv });
            if (s.KargoKurus > 0) kesinti.Add(new BelgeKalem { Aciklama = $"Kargo ({s.KanalNo})", Miktar = 1, Birim = "hizmet", BirimFiyatKurus = s.KargoKurus, KdvOran = komisyonKdv });
            // The expense invoice is posted only when there is at least one deduction.
            if (kesinti.Count > 0) s.GiderBelgeId = m.BelgeKaydet(new Belge { Tur = BelgeTuru.Gider, CariId = k.CariId, Tarih = Bugun, KdvDahil = true, Aciklama = $"{k.Ad} {s.KanalNo} kesintileri", Kalemler = kesinti }, false).Id;
            // The status changes last, so any failure above leaves the order shippable again.
            s.KargoFirma = firma; s.TakipNo = Temiz(takipNo, 40); s.Durum = EtSiparisDurumu.Kargoda;
            Db.SaveChanges();
        });
    }

    /// <summary>
    /// Only an order in Kargoda can be marked delivered.
    /// </summary>
    public void Teslim(int id) { Yaz(); var s = Bul<EtSiparis>(id, "Sipariş"); if (s.Durum != EtSiparisDurumu.Kargoda) throw Hata("Sipariş kargoda değil."); s.Durum = EtSiparisDurumu.Teslim; Db.SaveChanges(); }

    public void Iptal(int id, string neden)
    {
        Yaz();
        if (string.IsNullOrWhiteSpace(neden)) throw Hata("Nedeni yazın.");
        var s = Bul<EtSiparis>(id, "Sipariş");
        // Once shipped, an order can only be returned, not cancelled.
        if (s.Durum is not (EtSiparisDurumu.Yeni or EtSiparisDurumu.Hazirlaniyor)) throw Hata("Kargoya verilmiş sipariş iptal edilmez; iade girin.");
        // The reason is appended to the note. With an empty note, " · İptal: x" is trimmed of
        // spaces and dots to "İptal: x", then cut to 500.
        s.Durum = EtSiparisDurumu.Iptal; s.Not = Temiz((s.Not + " · İptal: " + neden).Trim(' ', '·'), 500);
        Db.SaveChanges();
    }

    /// <summary>İade: ürün, siparişteki çıkış maliyetiyle depoya geri girer. Muhasebe yetkisi varsa kanalın carisine iade tutarında gider belgesi kaydedilir.</summary>
    public long Iade(int id, IReadOnlyDictionary<int, decimal> kalemMiktar, string neden)
    {
        Yaz();
        if (string.IsNullOrWhiteSpace(neden)) throw Hata("İade nedenini yazın.");
        // Keys are order line Ids and values are quantities. Negative values are rejected, and so
        // are an all-zero map and an empty map, since All is true on an empty set.
        if (kalemMiktar.Values.Any(x => x < 0) || kalemMiktar.Values.All(x => x == 0)) throw Hata("İade miktarlarını yazın.");
        return Db.Islem(() =>
        {
            var s = Bul<EtSiparis>(id, "Sipariş");
            // Iade stays allowed so partial returns can repeat; once every line is fully returned,
            // the check at 266 stops further ones.
            if (s.Durum is not (EtSiparisDurumu.Kargoda or EtSiparisDurumu.Teslim or EtSiparisDurumu.Iade)) throw Hata("Yalnız kargolanmış sipariş iade alınır.");
            var k = Bul<EtKanal>(s.KanalId, "Kanal");
            var kl = Db.EtSiparisKalemleri.Where(x => x.SiparisId == s.Id).ToList();
            // Stock re-entry needs the stock module and its write permission; without them the
            // return still proceeds with no stock movement.
            var stok = O.ModulAcik("stok") && O.Var("stok.yaz") ? new StokServisi(Db, O) : null;
            long toplam = 0;
            var kalem = new List<BelgeKalem>();
            foreach (var (kid, m) in kalemMiktar.Where(x => x.Value > 0))
            {
                var k2 = kl.FirstOrDefault(y => y.Id == kid) ?? throw Hata("Kalem bu siparişe ait değil.");
                // Returns accumulate per line: with 3 sold and 1 already returned, asking for 3
                // fails with "2" as the returnable amount.
                if (k2.IadeMiktar + m > k2.Miktar) throw Hata($"{k2.Ad}: iade edilebilir {k2.Miktar - k2.IadeMiktar:0.##}.");
                k2.IadeMiktar += m;
                // The refund is at the sold unit price, VAT included, rounded per line.
                var tutar = (long)Math.Round(m * k2.BirimFiyatKurus, MidpointRounding.AwayFromZero);
                toplam += tutar;
                var urun = Bul<Urun>(k2.UrunId, "Ürün");
                kalem.Add(new BelgeKalem { Aciklama = "İade: " + k2.Ad, Miktar = m, Birim = urun.Birim, BirimFiyatKurus = k2.BirimFiyatKurus, KdvOran = urun.KdvOran });
                // Goods re-enter the product's default depot at the cost stored when shipped, with
                // a number from Db.SiradakiNo("EI") for each line.
                stok?.Ekle(StokHareketTuru.Iade, urun, stok.VarsayilanDepo(urun), m, Db.SiradakiNo("EI"), maliyet: k2.MaliyetKurus, aciklama: $"{k.Ad} {s.KanalNo} iade: {neden}");
            }
            // Unlike Kargola, missing accounting permission does not block a return; only the
            // expense document is left out.
            if (O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz"))
            {
                new MuhasebeServisi(Db, O).BelgeKaydet(new Belge
                {
                    Tur = BelgeTuru.Gider, CariId = k.CariId, Tarih = Bugun, KdvDahil = true,
                    Aciklama = $"{k.Ad} {s.KanalNo} müşteri iadesi: {Temiz(neden, 100)}", Kalemler = kalem,
                }, false);
            }
            // IadeKurus holds the VAT-inclusive total across all returns of this order.
            s.IadeKurus += toplam;
            // The status becomes Iade only when every line is fully returned; partial returns keep
            // the current status.
            if (kl.All(x => x.IadeMiktar >= x.Miktar)) s.Durum = EtSiparisDurumu.Iade;
            Db.SaveChanges();
            // The audit entry is written after the save, in the same transaction, with the
            // formatted total.
            Db.Kaydet("eticaret.iade", "EtSiparis", k.Ad + " " + s.KanalNo, Para.Yaz(toplam));
            return toplam;
        });
    }

    // ---------- Hakediş ----------

    /// <summary>Pazaryerinden gelen ödeme: kanalın carisine, seçilen hesaba havale tahsilatı olarak kaydedilir.</summary>
    public void Hakedis(int kanalId, int hesapId, long tutar, DateOnly? tarih = null, string aciklama = "")
    {
        Yaz();
        // The amount is in kuruş and must be positive.
        if (tutar <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        if (!O.ModulAcik("muhasebe") || !O.Var("muhasebe.yaz"))
            throw Hata("Tahsilat için ön muhasebe yetkisi gerekir.");
        var k = Bul<EtKanal>(kanalId, "Kanal");
        var m = new MuhasebeServisi(Db, O);
        // The payout is a bank-transfer collection from the channel's account, dated today unless
        // a date is given, and it is not tied to particular orders.
        m.HareketKaydet(new Hareket { Tur = HareketTuru.Tahsilat, Tarih = tarih ?? Bugun, HesapId = hesapId, CariId = k.CariId, TutarKurus = tutar, Yontem = "Havale", Aciklama = Temiz((k.Ad + " hakediş " + aciklama).Trim(), 200) });
    }

    // ---------- Gösterge ----------

    public List<EtSiparis> Siparisler(bool hepsi = false, int? kanalId = null)
    {
        // By default only open orders are listed (new, preparing, shipped); hepsi adds delivered,
        // returned and cancelled ones. Results are newest first, with Id breaking ties.
        Gor();
        return Db.EtSiparisleri.AsNoTracking()
            .Where(x => (kanalId == null || x.KanalId == kanalId)
                && (hepsi || x.Durum == EtSiparisDurumu.Yeni || x.Durum == EtSiparisDurumu.Hazirlaniyor || x.Durum == EtSiparisDurumu.Kargoda))
            .OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id).ToList();
    }

    /// <summary>
    /// Lines come back in insertion order.
    /// </summary>
    public List<EtSiparisKalem> Kalemler(int id) { Gor(); return Db.EtSiparisKalemleri.AsNoTracking().Where(x => x.SiparisId == id).OrderBy(x => x.Id).ToList(); }

    // ---------- Kanal kârlılığı ----------

    /// <summary>Sipariş başına kâr: KDV hariç satıştan (iadeler düşülmüş) komisyon, kargo ve ürün maliyeti çıkarılır. Yalnız satış faturası kesilmiş siparişler sayılır.</summary>
    public List<EtKarlilik> Karlilik(DateOnly bas, DateOnly bit, int komisyonKdv = 20)
    {
        // Profit figures need the channel permission, not only the view permission.
        O.Gor("eticaret", "eticaret.kanal");
        var kn = Db.EtKanallari.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Only orders with a sales invoice count, which means shipped ones, filtered by order date
        // with both ends included.
        var s = Db.EtSiparisleri.AsNoTracking().Where(x => x.Tarih >= bas && x.Tarih <= bit && x.SatisBelgeId != null).ToList();
        var ids = s.Select(x => x.Id).ToList();
        var kl = Db.EtSiparisKalemleri.AsNoTracking().Where(x => ids.Contains(x.SiparisId)).ToList().ToLookup(x => x.SiparisId);
        var kdv = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id, x => x.KdvOran);
        return s.Select(s =>
        {
            // Sales use quantity after returns and remove VAT per line at the product's rate,
            // defaulting to 20 for unknown products. Two units at 12000 with VAT 20 give 24000 ×
            // 100 / 120 = 20000.
            long sat = kl[s.Id].Sum(x => Kdv((long)Math.Round((x.Miktar - x.IadeMiktar) * x.BirimFiyatKurus, MidpointRounding.AwayFromZero), kdv.GetValueOrDefault(x.UrunId, 20)));
            long mal = kl[s.Id].Sum(x => (long)Math.Round((x.Miktar - x.IadeMiktar) * x.MaliyetKurus, MidpointRounding.AwayFromZero));
            // Commission and shipping are taken net of VAT at one shared rate and are not reduced
            // by returns; here kar holds shipping, not profit.
            long kom = Kdv(s.KomisyonKurus, komisyonKdv), kar = Kdv(s.KargoKurus, komisyonKdv);
            // Profit is sales minus commission, shipping and cost. IadeKurus is passed only for
            // display, since returned quantities are already out of sales. Sales 20000, commission
            // 2000 and cost 10000 give 8000.
            return new EtKarlilik(s, kn.GetValueOrDefault(s.KanalId, ""), sat, kom, kar, mal, s.IadeKurus, sat - kom - kar - mal);
        }).OrderByDescending(x => x.Siparis.Tarih).ToList();
    }

    public RaporTablo KanalRaporu(DateOnly bas, DateOnly bit)
    {
        // This method has no permission check of its own; the check in Karlilik applies.
        var t = new RaporTablo
        {
            Baslik = "Kanal kârlılığı",
            AltBaslik = Tarih.Yaz(bas) + " – " + Tarih.Yaz(bit) + " · tutarlar KDV hariç, iadeler düşülmüş",
            Sutunlar =
            [
                new("Kanal", SutunTuru.Metin, 1.4, false), new("Sipariş", SutunTuru.Sayi, 1, true), new("Satış", SutunTuru.Para, 1, true),
                new("Komisyon", SutunTuru.Para, 1, true), new("Kargo", SutunTuru.Para, 1, true), new("Ürün maliyeti", SutunTuru.Para, 1, true),
                new("İade (KDV dahil)", SutunTuru.Para, 1, true), new("Kâr", SutunTuru.Para, 1, true),
            ],
        };
        // Rows are grouped by channel name, and an order whose channel is missing falls under "".
        // Each row's values follow the column order above, and commission VAT takes Karlilik's
        // default of 20.
        foreach (var g in Karlilik(bas, bit).GroupBy(x => x.Kanal))
            t.Satirlar.Add([g.Key, g.Count(), g.Sum(x => x.SatisKdvHaric), g.Sum(x => x.Komisyon), g.Sum(x => x.Kargo), g.Sum(x => x.UrunMaliyeti), g.Sum(x => x.Iade), g.Sum(x => x.Kar)]);
        return t;
    }

    // KDV dahil tutardan KDV hariç tutar; yarım kuruş yukarı yuvarlanır.
    internal static long Kdv(long dahil, int oran) => (long)Math.Round(dahil * 100m / (100 + oran), MidpointRounding.AwayFromZero);
}
