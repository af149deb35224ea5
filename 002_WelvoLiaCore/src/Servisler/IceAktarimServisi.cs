/*
 * Imports legacy spreadsheet data into the firm database: account cards, products and personnel,
 * plus account opening balances, opening stock and past receipts/payments. Onizle reads the first
 * non-empty sheet, maps header columns to the fields in Alanlar, and validates each row through
 * Denetle. Denetle checks rows against an in-memory snapshot (Bellek) that Yukle fills on first
 * use and Onizle clears. Uygula repeats the preview, then writes card rows through the other
 * services in one Db.Islem call, or sends migration types to GecisUygula, which checks stored
 * totals against file totals. Each run stores an IceAktarimKaydi with the created ids, which
 * GeriAl uses to reverse it.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Veri geçişi: eski programdan Excel ile cari, ürün, personel, cari açılış bakiyesi, açılış stoğu ve
/// geçmiş tahsilat/ödeme aktarımı.
///
/// Geri alma: kart aktarımlarında kullanılmamış kayıt silinir, kullanılmış olan pasife alınır. Geçiş
/// aktarımlarında cari açılış bakiyesi önceki değerine döner, açılış stoğu ters kayıtla, tahsilat/ödeme
/// iptalle geri alınır. Geri alma gerekirse kritik işlem onayından geçer.
/// </summary>
public sealed class IceAktarimServisi : ServisTemeli
{
    /// <summary>Denetimde kullanılan listeler; bir kez okunur, sonra bellekten bakılır.</summary>
    private sealed class Bellek
    {
        /// <summary>
        /// Names are lowercased with tr-TR rules and map to every id carrying that name, so CariBul
        /// and UrunBul can see when a name is ambiguous.
        /// </summary>
        public Dictionary<string, List<int>> CariAd = new(), UrunAd = new();
        /// <summary>
        /// CariVn uses the tax number as stored, skipping empty ones, and a later duplicate
        /// overwrites an earlier one. UrunKod uses lowercased codes. Depo and Hesap keep only the
        /// first id seen per lowercased name because they are filled with TryAdd.
        /// </summary>
        public Dictionary<string, int> CariVn = new(), UrunKod = new(), Depo = new(), Hesap = new();
        /// <summary>
        /// Opening balance per account id. Denetle uses it to mark accounts whose opening balance
        /// is already non-zero as existing.
        /// </summary>
        public Dictionary<int, long> CariAcilis = new();
        /// <summary>
        /// Product ids that have an opening-stock movement with no reverse entry.
        /// </summary>
        public HashSet<int> AcilisStoklu = new();
        /// <summary>
        /// HareketAnahtari keys of every non-cancelled, non-transfer movement linked to an account.
        /// Denetle uses them to spot receipts/payments that are already recorded.
        /// </summary>
        public HashSet<string> Hareket = new();
        /// <summary>
        /// Lowest-id active cash account, else the lowest-id active account of any type; null when
        /// no account is active.
        /// </summary>
        public int? VarsayilanHesap;
    }
    /// <summary>
    /// Null until Yukle runs. Onizle resets it so each preview reads current data. GecisUygula
    /// reuses the snapshot that the preview inside the same Uygula call loaded.
    /// </summary>
    private Bellek? bellek;

    public IceAktarimServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Display name of an import type, used as the template sheet name and in report titles and log
    /// texts. Any value not listed, i.e. Personel, falls to the last arm.
    /// </summary>
    public static string TurAd(AktarimTuru t) => t switch
    {
        AktarimTuru.Cari => "Cari hesaplar",
        AktarimTuru.Urun => "Ürünler",
        AktarimTuru.CariBakiye => "Cari açılış bakiyeleri",
        AktarimTuru.StokBakiye => "Açılış stokları",
        AktarimTuru.CariHareket => "Tahsilat / ödeme geçmişi",
        _ => "Personel",
    };

    /// <summary>Aktarım türünün gerektirdiği modül yetkisi (modül, yazma izni).</summary>
    public static (string Modul, string Yaz) YazmaYetkisi(AktarimTuru t) => t switch
    {
        AktarimTuru.Cari or AktarimTuru.CariBakiye or AktarimTuru.CariHareket => ("muhasebe", "muhasebe.yaz"),
        AktarimTuru.Urun or AktarimTuru.StokBakiye => ("stok", "stok.yaz"),
        _ => ("personel", "personel.yaz"),
    };

    /// <summary>
    /// Checks the module permission for an import type: view permission for previews, write
    /// permission for applying and undoing.
    /// </summary>
    private void Yetki_(AktarimTuru t, bool yaz)
    {
        // Accounts, opening balances and movements fall under accounting; products and opening
        // stock under stock; everything else under personnel.
        var (modul, izin) = t switch
        {
            AktarimTuru.Cari or AktarimTuru.CariBakiye or AktarimTuru.CariHareket => ("muhasebe", yaz ? "muhasebe.yaz" : "muhasebe.gor"),
            AktarimTuru.Urun or AktarimTuru.StokBakiye => ("stok", yaz ? "stok.yaz" : "stok.gor"),
            _ => ("personel", yaz ? "personel.yaz" : "personel.gor"),
        };
        // The check is delegated to the session object O.
        if (yaz) O.Yaz(modul, izin); else O.Gor(modul, izin);
        // Writing past receipts/payments additionally requires accounting view permission on top
        // of write permission.
        if (t == AktarimTuru.CariHareket && yaz) O.Gor("muhasebe", "muhasebe.gor");
    }

    /// <summary>Boş şablon. Başlık satırı bire bire okunacak sütun adlarından oluşur; kullanıcı sütunu
    /// taşıyabilir, eşleştirme adlara göredir.</summary>
    public byte[] Sablon(AktarimTuru t)
    {
        // The first sheet holds one header cell per field, in Alanlar order. Onizle later matches
        // these headers by name, so users may reorder columns.
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(TurAd(t));
        var alanlar = Alanlar[t];
        for (var c = 0; c < alanlar.Length; c++)
        {
            // Columns are 1-based in the sheet while the field array is 0-based, hence c + 1.
            var h = ws.Cell(1, c + 1);
            h.Value = alanlar[c].Baslik;
            h.Style.Font.Bold = true;
            // Required fields get a shaded fill so they stand out in the header row.
            if (alanlar[c].Zorunlu) h.Style.Fill.BackgroundColor = XLColor.FromHtml("#FDE9D9");
            // Width is the title length plus 4, but never under 14. For example, "Cari bize borçlu
            // (TL)" has 21 characters and gets width 25.
            ws.Column(c + 1).Width = Math.Max(14, alanlar[c].Baslik.Length + 4);
        }
        // Freezing row 1 keeps the headers visible while scrolling through data rows.
        ws.SheetView.FreezeRows(1);

        // A second sheet lists each field with its required flag and description. Onizle never
        // reads it, because it takes the first sheet with data.
        var ac = wb.AddWorksheet("Açıklama");
        ac.Cell(1, 1).Value = "Sütun"; ac.Cell(1, 2).Value = "Zorunlu"; ac.Cell(1, 3).Value = "Açıklama";
        ac.Row(1).Style.Font.Bold = true;
        for (var i = 0; i < alanlar.Length; i++)
        {
            ac.Cell(i + 2, 1).Value = alanlar[i].Baslik;
            ac.Cell(i + 2, 2).Value = alanlar[i].Zorunlu ? "Evet" : "";
            ac.Cell(i + 2, 3).Value = alanlar[i].Aciklama;
        }
        // Field rows occupy rows 2 to Length+1, so Length+3 leaves one blank row before the
        // closing note.
        ac.Cell(alanlar.Length + 3, 1).Value = "İlk sayfanın 1. satırı başlıktır; 2. satırdan itibaren her satır bir kayıttır. Var olan kayıtlar değiştirilmez, atlanır.";
        ac.Columns().AdjustToContents();

        // The workbook is saved to memory and returned as bytes for download.
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Normalises via TeklifCetveli.Norm, then drops asterisks, so a header marked "Ad / unvan*"
    /// still matches its field title or synonym.
    /// </summary>
    private static string Norm(string? s) => TeklifCetveli.Norm(s ?? "").Replace("*", "").Trim();

    /// <summary>
    /// Reads and validates a file without writing anything. It returns the column mapping, every
    /// non-blank row with its errors and outcome, the counts, and a total summary for the migration
    /// types.
    /// </summary>
    public AktarimOnizleme Onizle(AktarimTuru t, byte[] veri, string dosyaAd,
        Dictionary<string, int>? eslesme = null)
    {
        Yetki_(t, false);
        using var kitap = ExcelKitap.Ac(veri, Path.GetExtension(dosyaAd), true);
        // Uses the first sheet that has at least one row; a file with only empty sheets is
        // rejected.
        var s = kitap.Sayfalar.FirstOrDefault(x => x.SonSatir >= 1) ?? throw Hata("Dosyada veri bulunamadı.");
        // Header texts from row 1, capped at 60 columns. List index i corresponds to sheet column
        // i + 1.
        var basliklar = Enumerable.Range(1, Math.Min(s.SonSutun, 60)).Select(c => s.Al(1, c).Metin.Trim()).ToList();

        var alanlar = Alanlar[t];
        // When the caller passes a mapping, that same dictionary is used and returned unchanged in
        // the preview; detection runs only when none is given.
        var eş = eslesme ?? new Dictionary<string, int>();
        // Each field, in Alanlar order, takes the leftmost unclaimed column whose normalised
        // header equals its title or a synonym. For a product file, "ad" lists "açıklama" as a
        // synonym, so a column named "Açıklama" becomes the product name if it is the leftmost
        // match.
        if (eslesme is null) // elle eşleştirme geldiyse kendiliğinden araştırmaz
            foreach (var a in alanlar)
                for (var i = 0; i < basliklar.Count; i++)
                {
                    var n = Norm(basliklar[i]);
                    if (n != "" && !eş.ContainsValue(i + 1) && (n == Norm(a.Baslik) || a.Esanlam.Any(x => n == Norm(x))))
                    { eş[a.Anahtar] = i + 1; break; }
                }
        // Every required field must end up mapped, whether it was detected or given by hand.
        foreach (var a in alanlar.Where(x => x.Zorunlu))
            if (!eş.ContainsKey(a.Anahtar))
                throw Hata($"\"{a.Baslik}\" sütunu bulunamadı. Şablonu kullanın ya da sütunları eşleştirin.");
        // Opening stock marks both product name and code as optional, but one of them is still
        // needed to find the product.
        if (t == AktarimTuru.StokBakiye && !eş.ContainsKey("ad") && !eş.ContainsKey("kod"))
            throw Hata("\"Ürün adı\" ya da \"Ürün kodu\" sütunu gerekli.");
        // Both balance columns are optional on their own, so at least one must be mapped.
        if (t == AktarimTuru.CariBakiye && !eş.ContainsKey("alacagimiz") && !eş.ContainsKey("borcumuz"))
            throw Hata("Bakiye sütunu bulunamadı (\"Cari bize borçlu\" ya da \"Biz cariye borçluyuz\").");

        bellek = null; // listeler her önizlemede yeniden okunur

        var satirlar = new List<AktarimSatiri>();
        var sonBos = 0;
        var mevcut = 0;
        // Keys of rows already seen in this file, with a prefix per type, shared across all
        // Denetle calls of this preview.
        var goruldu = new HashSet<string>(); // dosya içi tekrar
        // Reads rows 2 through at most 20001, i.e. no more than 20000 data rows.
        const int Sinir = 20000;
        for (var r = 2; r <= Math.Min(s.SonSatir, Sinir + 1); r++)
        {
            // Each mapped field gets the cell's trimmed text. When the text is blank but the cell
            // holds a number, the number is written invariantly: 1250.5 becomes "1250.5", which
            // Sayi reads back as 1250.5.
            var deger = Enumerable.Where(alanlar, x => eş.ContainsKey(x.Anahtar))
                .ToDictionary(x => x.Anahtar, x => { var c = s.Al(r, eş[x.Anahtar]); return c.Sayi is { } v && c.Metin.Trim() == "" ? v.ToString(CultureInfo.InvariantCulture) : c.Metin.Trim(); });
            // Blank rows are not listed. The loop stops at the 51st consecutive blank row, and any
            // non-blank row resets the counter.
            if (deger.Values.All(string.IsNullOrEmpty)) { if (++sonBos > 50) break; continue; }
            sonBos = 0;
            var hatalar = Denetle(t, deger, goruldu, out var var);
            if (var) mevcut++;
            // An existing record wins over errors: such a row is labelled to be skipped and is
            // counted neither as faulty nor as valid.
            satirlar.Add(new AktarimSatiri(r, deger, hatalar,
                var ? "Var — atlanacak" : hatalar.Count == 0 ? "Eklenecek" : "Hatalı"));
        }
        // Only rows still marked to be added count as valid and feed the file total.
        var gecerli = satirlar.Where(x => x.Sonuc == "Eklenecek").ToList();
        return new AktarimOnizleme(t, eş, basliklar, satirlar, gecerli.Count,
            satirlar.Count(x => x.Sonuc == "Hatalı"), mevcut, ToplamYazi(t, DosyaToplami(t, gecerli)));
    }

    /// <summary>Dosyadaki satırların toplamı; aktarım sonrası kaydedilen toplamla karşılaştırılır.</summary>
    private static (long A, long B) DosyaToplami(AktarimTuru t, IEnumerable<AktarimSatiri> l)
    {
        // Meaning of A and B by type: net opening balance and 0 for account balances; stock value
        // in kuruş and quantity in thousandths for opening stock; receipt total and payment total
        // for movements.
        long a = 0, b = 0;
        foreach (var s in l)
        {
            string V(string k) => s.Degerler.GetValueOrDefault(k, "");
            switch (t)
            {
                case AktarimTuru.CariBakiye:
                    // Positive net means the account owes us. For example, 1.500,00 in the owes-us
                    // column and an empty other column gives 150000.
                    a += Para.Kurus(Sayi(V("alacagimiz")) ?? 0) - Para.Kurus(Sayi(V("borcumuz")) ?? 0);
                    break;
                case AktarimTuru.StokBakiye:
                    var m = Sayi(V("miktar")) ?? 0;
                    // Value is computed per row and rounded half away from zero. A quantity of 2.5
                    // at a unit cost of 1240 kuruş adds 3100.
                    a += (long)Math.Round(m * Para.Kurus(Sayi(V("maliyet")) ?? 0), MidpointRounding.AwayFromZero);
                    // Quantity is kept as a whole number of thousandths, so 2.5 adds 2500 to B.
                    b += (long)Math.Round(m * 1000m); // milimiktarı
                    break;
                case AktarimTuru.CariHareket:
                    var k = Para.Kurus(Sayi(V("tutar")) ?? 0);
                    // Any row that does not read as a receipt adds to B. Valid rows are always
                    // receipts or payments, because Denetle rejects other values.
                    if (IslemOku(V("tur")) == HareketTuru.Tahsilat) a += k; else b += k;
                    break;
            }
        }
        return (a, b);
    }

    /// <summary>
    /// Card imports (accounts, products, personnel) have no total and get an empty summary.
    /// </summary>
    private static string ToplamYazi(AktarimTuru t, (long A, long B) x) => t switch
    {
        AktarimTuru.CariBakiye => $"Net açılış bakiyesi: {Para.Yaz(x.A)} (+ = cariler bize borçlu)",
        AktarimTuru.StokBakiye => $"Toplam miktar: {Miktar.Yaz(x.B / 1000m)} · stok değeri: {Para.Yaz(x.A)}",
        AktarimTuru.CariHareket => $"Tahsilat toplamı: {Para.Yaz(x.A)} · ödeme toplamı: {Para.Yaz(x.B)}",
        _ => "",
    };

    /// <summary>
    /// Builds a report for every row not marked to be added (faulty and already existing). Fixed
    /// columns come first, then one column per mapped field in Alanlar order.
    /// </summary>
    public static RaporTablo HataRaporu(AktarimOnizleme o)
    {
        // Only mapped fields become columns, which keeps the report aligned with what the file
        // actually supplied.
        var alanlar = Alanlar[o.Tur].Where(a => o.Eslesme.ContainsKey(a.Anahtar)).ToList();
        var ra = new RaporTablo
        {
            Baslik = "İçe aktarım hata raporu · " + TurAd(o.Tur),
            AltBaslik = $"{o.Hatali} hatalı · {o.Mevcut} zaten var · {o.Gecerli} eklenecek",
            ToplamSatiri = false,
            Sutunlar = new()
            {
                new("Satır", SutunTuru.Metin, 1), new("Sonuç", SutunTuru.Metin, 1), new("Hata", SutunTuru.Metin, 3),
            },
        };
        ra.Sutunlar.AddRange(alanlar.Select(a => new Sutun(a.Baslik, SutunTuru.Metin, 1)));
        foreach (var s in o.Satirlar.Where(x => x.Sonuc != "Eklenecek"))
        {
            var satir = new List<object>
            {
                s.SatirNo.ToString(CultureInfo.InvariantCulture), s.Sonuc, string.Join(" ", s.Hatalar),
            };
            // Each field value is looked up by key, with an empty cell for keys the row lacks.
            satir.AddRange(alanlar.Select(a => (object)s.Degerler.GetValueOrDefault(a.Anahtar, "")));
            ra.Satirlar.Add(satir.ToArray());
        }
        return ra;
    }

    // ── Denetim için önbellek: listeler bir kez okunur, bellekten bakılır ──
    private static string Kucuk(string? s) => (s ?? "").Trim().ToLower(CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>
    /// Fills the lookup snapshot once per preview, using AsNoTracking queries. Later calls return
    /// the same object even if the database changes in the meantime.
    /// </summary>
    private Bellek Yukle()
    {
        if (bellek is not null) return bellek;
        var b = new Bellek();
        foreach (var c in Db.Cariler.AsNoTracking().Select(x => new { x.Id, x.Ad, x.VergiNo, x.AcilisKurus }).ToList())
        {
            // Accounts sharing a lowercased name are collected into one list.
            if (!b.CariAd.TryGetValue(Kucuk(c.Ad), out var l)) b.CariAd[Kucuk(c.Ad)] = l = new();
            l.Add(c.Id);
            // Tax numbers are stored as they are in the database, while CariBul strips spaces from
            // the file value before looking them up.
            if (c.VergiNo != "") b.CariVn[c.VergiNo] = c.Id;
            b.CariAcilis[c.Id] = c.AcilisKurus;
        }
        foreach (var u in Db.Urunler.AsNoTracking().Select(x => new { x.Id, x.Ad, x.Kod }).ToList())
        {
            if (!b.UrunAd.TryGetValue(Kucuk(u.Ad), out var l)) b.UrunAd[Kucuk(u.Ad)] = l = new();
            l.Add(u.Id);
            // Product codes are lowercased, like the lookup key built in UrunBul; products with an
            // empty code are left out.
            if (u.Kod != "") b.UrunKod[Kucuk(u.Kod)] = u.Id;
        }
        // Reversed opening movements are excluded, so a product whose opening stock was undone can
        // receive opening stock again.
        b.AcilisStoklu = Db.StokHareketleri.AsNoTracking()
            .Where(x => x.Tur == StokHareketTuru.Acilis && x.TersKayitId == null).Select(x => x.UrunId).ToHashSet();
        foreach (var d in Db.Depolar.AsNoTracking().Where(x => x.Aktif).Select(x => new { x.Id, x.Ad }).ToList())
            b.Depo.TryAdd(Kucuk(d.Ad), d.Id);
        // Ordering by id makes TryAdd keep the lowest id per name and makes the default the
        // lowest-id cash account.
        var hesaplar = Db.Hesaplar.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Id).Select(x => new { x.Id, x.Ad, x.Tur }).ToList();
        foreach (var h in hesaplar) b.Hesap.TryAdd(Kucuk(h.Ad), h.Id);
        var kasa = hesaplar.FirstOrDefault(x => x.Tur == HesapTuru.Kasa);
        b.VarsayilanHesap = kasa?.Id ?? hesaplar.FirstOrDefault()?.Id;
        // Cancelled movements and transfers are left out, as are movements without an account.
        foreach (var r in Db.Hareketler.AsNoTracking().Where(x => !x.Iptal && x.CariId != null && x.Tur != HareketTuru.Virman)
                     .Select(x => new { x.CariId, x.Tarih, x.TutarKurus, x.Tur }).ToList())
            b.Hareket.Add(HareketAnahtari(r.CariId!.Value, r.Tarih, r.TutarKurus, r.Tur));
        return bellek = b;
    }

    /// <summary>
    /// Key from account, date, kuruş amount and type. Account 12 with 150000 kuruş gives
    /// "12|&lt;yyyyMMdd&gt;|150000|&lt;type number&gt;"; Denetle adds the document number for
    /// in-file checks.
    /// </summary>
    private static string HareketAnahtari(int cari, DateOnly t, long k, HareketTuru tur) => $"{cari}|{t:yyyyMMdd}|{k}|{(int)tur}";

    /// <summary>
    /// Resolves an account and appends user-facing messages to h on failure. A tax number, once
    /// given, decides alone: there is no fallback to the name if it is not found.
    /// </summary>
    private int? CariBul(string ad, string vn, List<string> h)
    {
        var y = Yukle();
        vn = vn.Replace(" ", "");
        if (vn != "") { if (y.CariVn.TryGetValue(vn, out var i)) return i; h.Add("Bu vergi numarasıyla cari bulunamadı; önce cari listesini aktarın."); return null; }
        // An empty name adds no message here; callers add their own "empty" message.
        if (!y.CariAd.TryGetValue(Kucuk(ad), out var l)) { if (ad != "") h.Add("Cari bulunamadı; önce cari listesini aktarın."); return null; }
        // A name shared by several accounts is rejected rather than guessed.
        if (l.Count > 1) { h.Add("Bu adla birden çok cari var; vergi no sütununu doldurun."); return null; }
        return l[0];
    }

    /// <summary>
    /// Same lookup order as CariBul: the code first with no fallback, then a unique lowercased
    /// name.
    /// </summary>
    private int? UrunBul(string ad, string kod, List<string> h)
    {
        var y = Yukle();
        if (kod != "") { if (y.UrunKod.TryGetValue(Kucuk(kod), out var i)) return i; h.Add("Bu kodla ürün bulunamadı; önce ürün listesini aktarın."); return null; }
        if (ad == "") { h.Add("Ürün adı ya da kodu boş."); return null; }
        if (!y.UrunAd.TryGetValue(Kucuk(ad), out var l)) { h.Add("Ürün bulunamadı; önce ürün listesini aktarın."); return null; }
        if (l.Count > 1) { h.Add("Bu adla birden çok ürün var; ürün kodu sütununu doldurun."); return null; }
        return l[0];
    }

    // ── Denetim ──
    private static readonly Regex Doviz = new(@"[$€£]|\b(USD|EUR|GBP|CHF|DOLAR|EURO|AVRO|STERLİN)\b", RegexOptions.IgnoreCase);

    /// <summary>Para alanı denetimi: döviz, belirsiz ayırıcı, eksi tutar, aşırı büyük tutar ve kuruştan fazla ondalık.</summary>
    private static void ParaDenetle(string v, string baslik, List<string> h, bool pozitif)
    {
        // An empty value passes for optional amounts; only amounts that must be positive report it
        // as empty.
        if (v == "") { if (pozitif) h.Add(baslik + " boş."); return; }
        // Currency symbols or names such as USD, EUR or DOLAR reject the value.
        if (Doviz.IsMatch(v)) { h.Add(baslik + ": döviz tutarı aktarılamaz; TL karşılığını yazın."); return; }
        // Exactly one to three digits, a dot and three digits, such as "1.250", could be 1250 or
        // 1.25, so it is refused. "12.50" does not match and goes on to Sayi.
        if (Regex.IsMatch(v.Trim(), @"^-?\d{1,3}\.\d{3}$"))
        { h.Add(baslik + $": \"{v}\" belirsiz (binlik ayırıcı mı, ondalık mı?). 1250 ya da 1,25 biçiminde yazın."); return; }
        var n = Sayi(v);
        if (n is null) { h.Add(baslik + " sayı olmalı."); return; }
        if (n < 0) { h.Add(baslik + " eksi olamaz."); return; }
        if (pozitif && n == 0) { h.Add(baslik + " sıfırdan büyük olmalı."); return; }
        // Values above one trillion TL are refused.
        if (n > 1_000_000_000_000m) { h.Add(baslik + " çok büyük."); return; }
        // More than two decimals is refused; for example 10.005 rounds to 10.01, which differs
        // from the value.
        if (decimal.Round(n.Value, 2) != n) h.Add(baslik + " en fazla 2 ondalık (kuruş) olabilir.");
    }

    /// <summary>
    /// Reads the operation column after Norm. Unlisted words give null, which Denetle reports as an
    /// error.
    /// </summary>
    private static HareketTuru? IslemOku(string v) => Norm(v) switch
    {
        "tahsilat" or "tahsil" or "giriş" or "giris" => HareketTuru.Tahsilat,
        "tediye" or "ödeme" or "odeme" or "çıkış" or "cikis" => HareketTuru.Odeme,
        _ => null,
    };

    /// <summary>TL sayı: binlik ayırıcı nokta, ondalık ayırıcı virgül; ₺ ve TL atılır.</summary>
    private static decimal? Sayi(string v)
    {
        // Only "₺" and the exact uppercase "TL" are removed.
        v = (v ?? "").Replace("₺", "").Replace("TL", "").Trim();
        if (v == "") return null;
        // With a comma, dots are thousands separators and the comma is the decimal mark:
        // "1.250,75" becomes "1250.75".
        if (v.Contains(','))
            v = v.Replace(".", "").Replace(',', '.');
        else if (Regex.IsMatch(v, @"^-?\d{1,3}(\.\d{3}){2,}$")) // 1.250.000 — iki ve üstü nokta bin ayracı
            v = v.Replace(".", "");
        // Parsing is invariant, so after the rewrite a dot is always the decimal mark. Unparseable
        // text gives null.
        return decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var x) ? x : null;
    }

    /// <summary>Tarih: gg.aa.yyyy / yyyy-aa-gg / Excel seri no; sondaki saat atılır.</summary>
    private static DateOnly? TarihOku(string v)
    {
        // A blank value gives null, and callers decide whether that is an error.
        v = (v ?? "").Trim();
        if (v == "") return null;
        var bosluk = v.IndexOf(' ');
        // A trailing time such as "14:30" or "14:30:00" after the first space is dropped, keeping
        // only the date part.
        if (bosluk > 0 && Regex.IsMatch(v[(bosluk + 1)..], @"^\d{1,2}:\d{2}(:\d{2})?$")) v = v[..bosluk];
        // A plain number strictly between 20000 and 80000 is read as an Excel/OLE serial date.
        // Dotted dates such as "15.03" followed by a year fail this numeric parse and fall through
        // to the formats.
        if (double.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var seri) && seri > 20000 && seri < 80000)
            return DateOnly.FromDateTime(DateTime.FromOADate(seri));
        // Formats are tried in order with invariant culture; the first one that fits wins.
        foreach (var f in new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy" })
            if (DateOnly.TryParseExact(v, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        return null;
    }

    /// <summary>Satırı denetler ve hataları döndürür; kayıt zaten varsa mevcut = true.</summary>
    private List<string> Denetle(AktarimTuru t, Dictionary<string, string> d, HashSet<string> gorulen, out bool mevcut)
    {
        // Missing keys read as empty, so unmapped optional fields behave like blank cells.
        string V(string c) => d.GetValueOrDefault(c, "");
        var h = new List<string>();
        mevcut = false;
        switch (t)
        {
            case AktarimTuru.Cari:
                if (V("ad") == "") h.Add("Ad / unvan boş.");
                var vn = V("vergino").Replace(" ", "");
                if (vn != "" && !Regex.IsMatch(vn, @"^\d{10,11}$")) h.Add("Vergi no 10, TCKN 11 haneli olmalı.");
                if (V("tur") != "" && TurOku(V("tur")) is null) h.Add("Tür: Müşteri, Tedarikçi ya da İkisi yazın.");
                if (V("eposta") != "" && !V("eposta").Contains('@')) h.Add("E-posta geçersiz.");
                // The in-file duplicate key is the tax number when present, otherwise the
                // invariant-lowercased name.
                var anahtar = vn != "" ? "v:" + vn : "a:" + V("ad").ToLowerInvariant();
                var cad = V("ad");
                // A repeated row gets an error and is not checked against the database. The first
                // occurrence is checked directly in the database by exact tax number or exact
                // name, not through the snapshot.
                if (!gorulen.Add(anahtar)) h.Add("Dosyada aynı kayıt iki kez var.");
                else if (vn != "" ? Db.Cariler.Any(x => x.VergiNo == vn) : Db.Cariler.Any(x => x.Ad == cad)) mevcut = true;
                break;
            case AktarimTuru.Urun:
                if (V("ad") == "") h.Add("Ürün adı boş.");
                // Price and minimum-stock fields must parse and be non-negative when they are
                // filled.
                foreach (var k in new[] { "alis", "satis", "minstok" })
                    if (V(k) != "" && (Sayi(V(k)) is not { } v || v < 0))
                        h.Add(Alanlar[t].First(x => x.Anahtar == k).Baslik + " sayı olmalı.");
                // KDV must be exactly 0, 1, 10 or 20; a blank cell later defaults to 20 in Uygula.
                if (V("kdv") != "" && (Sayi(V("kdv")) is not { } x3 || (x3 != 0 && x3 != 1 && x3 != 10 && x3 != 20)))
                    h.Add("KDV oranı 0, 1, 10 ya da 20 olmalı.");
                // An empty result from Birimler.Normal counts as an unknown unit.
                if (V("birim") != "" && Birimler.Normal(V("birim")).Length == 0) h.Add("Birim tanınmadı.");
                // Products without a code are never flagged as duplicates or existing, so they are
                // always added.
                if (V("kod") != "")
                {
                    var kod = V("kod");
                    if (!gorulen.Add("k:" + kod)) h.Add("Dosyada aynı kod iki kez var.");
                    else if (Db.Urunler.Any(x => x.Kod == kod)) mevcut = true;
                }
                break;
            case AktarimTuru.CariBakiye:
                // The direction comes from the column, so both columns refuse negative values.
                ParaDenetle(V("alacagimiz"), "Cari bize borçlu", h, pozitif: false);
                ParaDenetle(V("borcumuz"), "Biz cariye borçluyuz", h, pozitif: false);
                var al = Sayi(V("alacagimiz")) ?? 0; var bo = Sayi(V("borcumuz")) ?? 0;
                // Runs only when the amounts themselves are valid: 500 in both columns is refused,
                // and 0 with an empty cell is refused as unnecessary.
                if (h.Count == 0 && al != 0 && bo != 0) h.Add("Aynı satırda iki bakiye birden olamaz; net bakiyeyi tek sütuna yazın.");
                if (h.Count == 0 && al == 0 && bo == 0) h.Add("Bakiye sıfır; satır gerekmez.");
                var cb = CariBul(V("ad"), V("vergino"), h);
                // With both name and tax number empty, CariBul finds nothing and adds no message,
                // so this line supplies the error.
                if (V("ad") == "" && V("vergino") == "") h.Add("Cari adı boş.");
                if (cb is int c)
                {
                    // The same account twice in one file is an error. An account counts as
                    // existing only when the row is otherwise clean and its opening balance is
                    // already non-zero.
                    if (!gorulen.Add("cb:" + c))
                        h.Add("Dosyada aynı cari iki kez var.");
                    else if (h.Count == 0 && Yukle().CariAcilis[c] != 0)
                        mevcut = true; // açılış bakiyesi olan cari atlanır
                }
                break;
            case AktarimTuru.StokBakiye:
                // Unit cost is optional; blank means zero cost.
                ParaDenetle(V("maliyet"), "Birim maliyet", h, pozitif: false);
                if (V("miktar") == "" || Sayi(V("miktar")) is not { } m2) h.Add("Miktar sayı olmalı.");
                else if (m2 <= 0) h.Add("Miktar sıfırdan büyük olmalı.");
                if (V("birim") != "" && Birimler.Normal(V("birim")).Length == 0) h.Add("Birim tanınmadı.");
                // The depot must be one of the active depots in the snapshot.
                if (V("depo") != "" && !Yukle().Depo.ContainsKey(Kucuk(V("depo")))) h.Add("Depo bulunamadı (Stok › Depolar).");
                var ub = UrunBul(V("ad"), V("kod"), h);
                if (ub is int u)
                {
                    // The in-file key is product plus depot, so one product may appear once per
                    // depot. "Existing", however, is decided per product regardless of depot.
                    if (!gorulen.Add("sb:" + u + "|" + Kucuk(V("depo"))))
                        h.Add("Dosyada aynı ürün (aynı depo) iki kez var.");
                    else if (h.Count == 0 && Yukle().AcilisStoklu.Contains(u))
                        mevcut = true;
                }
                break;
            case AktarimTuru.CariHareket:
                // The date must parse and must not be later than Bugun.
                if (TarihOku(V("tarih")) is null) h.Add("Tarih okunamadı (gg.aa.yyyy).");
                else if (TarihOku(V("tarih"))! > Bugun) h.Add("İleri tarihli tahsilat/ödeme aktarılamaz.");
                if (IslemOku(V("tur")) is null) h.Add("İşlem: Tahsilat ya da Ödeme yazın.");
                ParaDenetle(V("tutar"), "Tutar", h, pozitif: true);
                var yc = Yukle();
                // A named account must match an active account; a blank name needs the default
                // account from the snapshot.
                if (V("hesap") != "" ? !yc.Hesap.ContainsKey(Kucuk(V("hesap"))) : yc.VarsayilanHesap is null)
                    h.Add(V("hesap") != "" ? "Kasa / banka hesabı bulunamadı." : "Aktif kasa / banka hesabı yok; önce hesap tanımlayın.");
                // Duplicate checks run only when account, date, type and amount all resolve and
                // the row has no errors so far.
                if (CariBul(V("cari"), V("vergino"), h) is int cr && TarihOku(V("tarih")) is { } td && IslemOku(V("tur")) is { } ct
                    && Sayi(V("tutar")) is { } tu)
                {
                    if (h.Count == 0)
                    {
                        // Inside the file the document number is part of the key, but the database
                        // check uses the key without it. Two rows that differ only in document
                        // number are both added, or both marked existing if a matching movement is
                        // already stored.
                        var hAnahtar = HareketAnahtari(cr, td, Para.Kurus(tu), ct);
                        if (!gorulen.Add("h:" + hAnahtar + "|" + V("belgeno")))
                            h.Add("Dosyada aynı işlem (cari, tarih, tutar, belge no) iki kez var.");
                        else if (yc.Hareket.Contains(hAnahtar))
                            mevcut = true;
                    }
                }
                break;
            default:
                // Personnel rows need a name; the start date is optional but must parse when
                // given.
                if (V("adsoyad") == "") h.Add("Ad soyad boş.");
                if (V("giris") != "" && TarihOku(V("giris")) is null) h.Add("İşe giriş tarihi okunamadı (gg.aa.yyyy).");
                // Personnel without a number are never flagged as duplicates or existing.
                if (V("no") != "")
                {
                    var no = V("no");
                    if (!gorulen.Add("n:" + no)) h.Add("Dosyada aynı numara iki kez var.");
                    else if (Db.Personeller.Any(x => x.No == no)) mevcut = true;
                }
                break;
        }
        return h;
    }

    /// <summary>
    /// A blank value maps to customer, so an empty type column means customer both in validation
    /// and in Uygula.
    /// </summary>
    private static CariTuru? TurOku(string v) => Norm(v) switch
    {
        "müşteri" or "musteri" or "" => CariTuru.Musteri,
        "tedarikçi" or "tedarikci" => CariTuru.Tedarikci,
        "her ikisi" or "ikisi" => CariTuru.Ikisi,
        _ => null,
    };

    /// <summary>Uygular. Hatalı satır varsa ve izin verilmemişse hiçbir kayıt açılmaz.</summary>
    public IceAktarimKaydi Uygula(AktarimTuru t, byte[] veri, string dosyaAd, Dictionary<string, int>? eslesme, bool hatalilariAtla)
    {
        // Applying needs write permission; the Onizle call below checks view permission and
        // reloads the snapshot.
        Yetki_(t, true);
        // The file is read and validated again here, so writing is based on current data, not on
        // an earlier preview.
        var o = Onizle(t, veri, dosyaAd, eslesme);
        // With skipping allowed, faulty rows are simply left out. Existing rows are always
        // skipped.
        if (o.Hatali > 0 && !hatalilariAtla) throw Hata($"{o.Hatali} satırda hata var; düzeltin ya da \"hatalı satırları atla\"yı seçin. Hiçbir kayıt eklenmedi.");
        if (o.Gecerli == 0) throw Hata("Eklenecek yeni kayıt yok.");
        // açılış bakiyesi, açılış stoğu ve geçmiş hareketler toplam sınamasıyla ayrı yoldan yazılır
        if (t is AktarimTuru.CariBakiye or AktarimTuru.StokBakiye or AktarimTuru.CariHareket)
            return GecisUygula(t, o, dosyaAd);
        // Card rows are saved through the owning services' save methods inside one Db.Islem call.
        // A business-rule error is rethrown with the row number and states that nothing was added.
        return Db.Islem(() =>
        {
            var ids = new List<int>();
            foreach (var s in o.Satirlar.Where(x => x.Sonuc == "Eklenecek"))
            {
                var d = s.Degerler;
                string V(string k) => d.GetValueOrDefault(k, "");
                try
                {
                    int id;
                    switch (t)
                    {
                        case AktarimTuru.Cari:
                            // Blank type maps to customer through TurOku; invalid types never
                            // reach this point, because Denetle flags them.
                            id = new MuhasebeServisi(Db, O).CariKaydet(new Cari
                            {
                                Ad = V("ad"), Tur = TurOku(V("tur")).GetValueOrDefault(), VergiNo = V("vergino"),
                                VergiDairesi = V("vergidairesi"), Telefon = V("telefon"), Eposta = V("eposta"), Adres = V("adres"),
                                Aciklama = V("aciklama"),
                            }).Id;
                            break;
                        case AktarimTuru.Urun:
                            // Defaults for blank cells: unit "adet", prices 0, KDV 20, minimum
                            // stock 0, and the product is active.
                            id = new StokServisi(Db, O).UrunKaydet(new Urun
                            {
                                Ad = V("ad"), Kod = V("kod"), Birim = V("birim") == "" ? "adet" : V("birim"),
                                Kategori = V("kategori"), Barkod = V("barkod"),
                                AlisFiyatKurus = Para.Kurus(Sayi(V("alis")) ?? 0), SatisFiyatKurus = Para.Kurus(Sayi(V("satis")) ?? 0),
                                KdvOran = (int)(Sayi(V("kdv")) ?? 20), MinStok = Sayi(V("minstok")) ?? 0, Aktif = true,
                            }).Id;
                            break;
                        default: // Personel
                            // PersonelKaydet returns a tuple whose first item is the saved
                            // personnel entity.
                            id = new PersonelServisi(Db, O).PersonelKaydet(new Personel
                            {
                                AdSoyad = V("adsoyad"), No = V("no"), Departman = V("departman"), Gorev = V("gorev"),
                                GirisTarihi = TarihOku(V("giris")), Telefon = V("telefon"), Eposta = V("eposta"), Adres = V("adres"),
                            }).Item1.Id;
                            break;
                    }
                    ids.Add(id);
                }
                catch (IsKuraliHatasi e) { throw Hata($"Satır {s.SatirNo}: {e.Message} Hiçbir kayıt eklenmedi."); }
            }
            // The log keeps the new ids as a comma list for GeriAl. Atlanan counts every non-blank
            // row read minus the rows added.
            var kayit = Db.IceAktarimKayitlari.Add(new IceAktarimKaydi
            {
                Tur = t, DosyaAd = Temiz(Path.GetFileName(dosyaAd), 200), Zaman = Simdi, Kullanici = O.Kullanici.AdSoyad,
                Eklenen = ids.Count, Atlanan = o.Satirlar.Count - ids.Count, Kimlikler = string.Join(',', ids),
            }).Entity;
            Db.SaveChanges();
            return kayit;
        });
    }

    /// <summary>Cari açılış bakiyesi, açılış stoğu, geçmiş tahsilat/ödeme. Satırlar tek işlemde yazılır; sonra
    /// kaydedilen toplam dosyanın toplamıyla sınanır, tutmazsa hiçbir kayıt kalmaz. Geri alma için kimlikler
    /// saklanır (cari açılışında önceki bakiyeyle birlikte).</summary>
    private IceAktarimKaydi GecisUygula(AktarimTuru t, AktarimOnizleme o, string dosyaAd)
    {
        // Expected totals are taken from the validated rows before anything is written, so they
        // reflect the file and not the database.
        var satirlar = o.Satirlar.Where(x => x.Sonuc == "Eklenecek").ToList();
        var beklenen = DosyaToplami(t, satirlar);
        return Db.Islem(() =>
        {
            // Reuses the snapshot loaded by the preview inside Uygula for name lookups.
            var y = Yukle();
            var kimlikler = new List<string>();
            var m = new MuhasebeServisi(Db, O);
            var st = new StokServisi(Db, O);
            var stokIds = new List<int>();
            var hareketIds = new List<int>();
            var cariIds = new List<int>();
            // Allowed stock value difference in kuruş, accumulated per row because unit cost is
            // rounded to whole kuruş.
            long tolerans = 0; // stok birim çevriminde kuruş yuvarlaması
            foreach (var s in satirlar)
            {
                string V(string k) => s.Degerler.GetValueOrDefault(k, "");
                var h = new List<string>();
                try
                {
                    switch (t)
                    {
                        case AktarimTuru.CariBakiye:
                        {
                            // The account is looked up again. A failure turns the collected
                            // messages into an error, which the catch below rethrows with the row
                            // number.
                            var cariId = CariBul(V("ad"), V("vergino"), h) ?? throw Hata(string.Join(" ", h));
                            var cari = Bul<Cari>(cariId, "Cari");
                            var eski = cari.AcilisKurus;
                            // Saves a copy of the account whose opening balance is replaced by the
                            // net amount (owes-us minus we-owe, in kuruş).
                            m.CariKaydet(AcilisKopya(cari, Para.Kurus(Sayi(V("alacagimiz")) ?? 0) - Para.Kurus(Sayi(V("borcumuz")) ?? 0)));
                            // Entries have the form "id:previous balance", so GeriAl can restore
                            // the exact earlier value.
                            kimlikler.Add($"{cari.Id}:{eski}");
                            cariIds.Add(cari.Id);
                            break;
                        }
                        case AktarimTuru.StokBakiye:
                        {
                            var urunId = UrunBul(V("ad"), V("kod"), h) ?? throw Hata(string.Join(" ", h));
                            // A named depot was checked in the preview; blank passes null to
                            // Giris.
                            int? depoId = V("depo") == "" ? null : y.Depo[Kucuk(V("depo"))];
                            var miktar = Sayi(V("miktar"))!.Value;
                            // StokBirimine converts the file quantity into the product's stock
                            // unit, using the file's unit when one is given and null otherwise.
                            var stokMiktar = st.StokBirimine(Bul<Urun>(urunId, "Ürün"), miktar, V("birim") == "" ? null : V("birim"));
                            if (stokMiktar <= 0) throw Hata("Birim çevrilemedi.");
                            // Recomputes the unit cost so that total value is kept. For 3 boxes at
                            // 12000 kuruş, converted to 36 pieces, the cost becomes 12000×3/36 =
                            // 1000 kuruş per piece, and 3×12000 = 36×1000.
                            var birimMaliyet = (long)Math.Round(Para.Kurus(Sayi(V("maliyet")) ?? 0) * miktar / stokMiktar, MidpointRounding.AwayFromZero);
                            // Rounding each stock unit's cost can move the total by up to half a
                            // kuruş per unit, plus a margin: 36 units allow ceil(18)+1 = 19 kuruş.
                            tolerans += (long)Math.Ceiling(stokMiktar / 2) + 1;
                            // Giris returns a voucher number that links the movements it created.
                            var fis = st.Giris(urunId, depoId, stokMiktar, null, birimMaliyet, StokHareketTuru.Acilis, "Veri geçişi (açılış stoğu)", "", "");
                            // Saving first gives the new movements their ids, then every movement
                            // on the voucher is recorded for GeriAl and the total check.
                            Db.SaveChanges();
                            foreach (var id in Db.StokHareketleri.Where(x => x.FisNo == fis).Select(x => x.Id).ToList())
                            {
                                kimlikler.Add(id.ToString(CultureInfo.InvariantCulture));
                                stokIds.Add(id);
                            }
                            break;
                        }
                        default:
                        {
                            var cariId = CariBul(V("cari"), V("vergino"), h) ?? throw Hata(string.Join(" ", h));
                            // The preview required either a matching named account or a default
                            // account, so both lookups resolve here.
                            var hesapId = V("hesap") == "" ? y.VarsayilanHesap!.Value : y.Hesap[Kucuk(V("hesap"))];
                            // The description joins the non-empty parts: for example "Belge 42 ·
                            // note · veri geçişi", or just "veri geçişi" when both are blank.
                            var aciklama = string.Join(" · ", new[] { V("belgeno") != "" ? "Belge " + V("belgeno") : "", V("aciklama"), "veri geçişi" }
                                .Where(x => x != ""));
                            var hareket = m.HareketKaydet(new Hareket
                            {
                                Tur = IslemOku(V("tur"))!.Value, Tarih = TarihOku(V("tarih"))!.Value, CariId = cariId, HesapId = hesapId,
                                TutarKurus = Para.Kurus(Sayi(V("tutar"))!.Value), Yontem = V("yontem"), Aciklama = aciklama,
                            });
                            // Movement ids are kept for GeriAl, which cancels them, and for the
                            // totals check that follows.
                            kimlikler.Add(hareket.Id.ToString(CultureInfo.InvariantCulture));
                            hareketIds.Add(hareket.Id);
                            break;
                        }
                    }
                }
                catch (IsKuraliHatasi e) { throw Hata($"Satır {s.SatirNo}: {e.Message} Hiçbir kayıt eklenmedi."); }
            }

            (long A, long B) kaydedilen = t switch
            {
                AktarimTuru.CariBakiye => (Db.Cariler.Where(x => cariIds.Contains(x.Id)).Select(x => x.AcilisKurus).ToList().Sum(), 0L),
                AktarimTuru.StokBakiye => StokToplami(stokIds),
                _ => (Db.Hareketler.Where(x => hareketIds.Contains(x.Id) && x.Tur == HareketTuru.Tahsilat).Select(x => x.TutarKurus).ToList().Sum(),
                      Db.Hareketler.Where(x => hareketIds.Contains(x.Id) && x.Tur == HareketTuru.Odeme).Select(x => x.TutarKurus).ToList().Sum()),
            };
            // Stock is compared on value only, within the tolerance, and the quantity total is not
            // compared. The other types need exact equality of both totals.
            var tutmadi = t == AktarimTuru.StokBakiye
                ? Math.Abs(kaydedilen.A - beklenen.A) > tolerans
                : kaydedilen != beklenen;
            // Throwing inside the Db.Islem callback ends the whole import, with a message giving
            // both totals.
            if (tutmadi)
                throw Hata($"Aktarım sonrası toplam dosyayla tutmadı (dosya: {ToplamYazi(t, beklenen)} · kaydedilen: {ToplamYazi(t, kaydedilen)}). Hiçbir kayıt eklenmedi.");

            // For opening balances the id list holds "id:previous balance" entries; for stock and
            // movements it holds plain movement ids.
            var kayit = Db.IceAktarimKayitlari.Add(new IceAktarimKaydi
            {
                Tur = t, DosyaAd = Temiz(Path.GetFileName(dosyaAd), 200), Zaman = Simdi, Kullanici = O.Kullanici.AdSoyad,
                Eklenen = satirlar.Count, Atlanan = o.Satirlar.Count - satirlar.Count, Kimlikler = string.Join(',', kimlikler),
            }).Entity;
            Db.SaveChanges();
            // Writes an audit entry with the row count and both totals, after the record has an
            // id.
            Db.Kaydet("iceaktarim.gecis", "IceAktarimKaydi", kayit.Id.ToString(CultureInfo.InvariantCulture),
                $"{TurAd(t)}: {satirlar.Count} satır · dosya {ToplamYazi(t, beklenen)} · kaydedilen {ToplamYazi(t, kaydedilen)}");
            Db.SaveChanges();
            return kayit;
        });
    }

    /// <summary>
    /// Builds a new Cari object carrying the listed fields of c with the given opening balance.
    /// CariKaydet receives this copy, both when importing and when GeriAl restores a balance.
    /// </summary>
    private static Cari AcilisKopya(Cari c, long acilis) => new()
    {
        Id = c.Id, Kod = c.Kod, Tur = c.Tur, Ad = c.Ad, VergiDairesi = c.VergiDairesi, VergiNo = c.VergiNo, Eposta = c.Eposta,
        Telefon = c.Telefon, Adres = c.Adres, AcilisKurus = acilis, Aciklama = c.Aciklama, Aktif = c.Aktif,
    };

    /// <summary>Kaydedilen stok hareketlerinin değeri (kuruş) ve milimiktarı.</summary>
    private (long A, long B) StokToplami(List<int> ids)
    {
        // The value is the sum of quantity times unit cost, rounded once at the end; the quantity
        // is in thousandths, matching DosyaToplami.
        var l = Db.StokHareketleri.Where(x => ids.Contains(x.Id)).Select(x => new { x.Miktar, x.BirimMaliyetKurus }).ToList();
        return ((long)Math.Round(l.Sum(x => x.Miktar * x.BirimMaliyetKurus), MidpointRounding.AwayFromZero), (long)Math.Round(l.Sum(x => x.Miktar) * 1000m));
    }

    /// <summary>
    /// The 100 most recent import records, newest first, read without tracking.
    /// </summary>
    public List<IceAktarimKaydi> Gecmis() =>
        Db.IceAktarimKayitlari.AsNoTracking().OrderByDescending(x => x.Id).Take(100).ToList();

    /// <summary>
    /// Reverses one import and returns how many entries were undone and how many were skipped or
    /// only deactivated.
    /// </summary>
    public (int Geri, int Atlanan) GeriAl(int kayitId)
    {
        // This first check runs outside the transaction only to request critical-operation
        // approval through KritikOnayServisi when that service requires it. A missing or already
        // reversed record skips this step.
        var onKayit = Db.IceAktarimKayitlari.AsNoTracking().FirstOrDefault(x => x.Id == kayitId);
        if (onKayit is not null && !onKayit.GeriAlindi)
        {
            Yetki_(onKayit.Tur, true);
            KritikOnayServisi.GerekirseTalepEt(Db, O, "iceaktarim.geri",
                $"{TurAd(onKayit.Tur)} · {onKayit.DosyaAd} ({onKayit.Eklenen} satır) geri alma",
                new() { ["id"] = kayitId.ToString() });
        }
        return Db.Islem(() =>
        {
            // Inside the transaction the record is reloaded with tracking, and permission and the
            // undone flag are checked again before any change.
            var kayit = Bul<IceAktarimKaydi>(kayitId, "İçe aktarım");
            Yetki_(kayit.Tur, true);
            if (kayit.GeriAlindi) throw Hata("Bu aktarım zaten geri alındı.");
            var geri = 0;
            var atlanan = 0;
            if (kayit.Tur is AktarimTuru.CariBakiye or AktarimTuru.StokBakiye or AktarimTuru.CariHareket)
            {
                // Migration types parse their stored id list; entries for opening balances have
                // the "id:old" form.
                var ids = kayit.Kimlikler.Split(',', StringSplitOptions.RemoveEmptyEntries);
                var m = new MuhasebeServisi(Db, O);
                var s = new StokServisi(Db, O);
                // One voucher can hold several movements. Only the first id of each voucher
                // triggers a reverse entry, but every id still counts as undone.
                var fisler = new HashSet<string>();
                foreach (var ogeH in ids)
                {
                    try
                    {
                        if (kayit.Tur == AktarimTuru.CariBakiye)
                        {
                            // Restores the balance saved at import time by saving a copy with the
                            // old opening value.
                            var parca = ogeH.Split(':');
                            var cari = Db.Cariler.FirstOrDefault(y => y.Id == int.Parse(parca[0], CultureInfo.InvariantCulture));
                            // A deleted account is skipped and counted neither as undone nor as
                            // skipped.
                            if (cari is null) continue; // sonradan silinmiş
                            m.CariKaydet(AcilisKopya(cari, long.Parse(parca[1], CultureInfo.InvariantCulture)));
                            geri++;
                        }
                        else if (kayit.Tur == AktarimTuru.StokBakiye)
                        {
                            var h = Db.StokHareketleri.FirstOrDefault(y => y.Id == int.Parse(ogeH, CultureInfo.InvariantCulture));
                            // A missing movement, or one that already has a reverse entry, is
                            // counted as skipped.
                            if (h is null || h.TersKayitId is not null) { atlanan++; continue; }
                            if (fisler.Add(h.FisNo)) s.TersKayit(h.Id, "İçe aktarım geri alındı (" + kayit.DosyaAd + ")");
                            geri++;
                        }
                        else
                        {
                            var h = Db.Hareketler.FirstOrDefault(y => y.Id == int.Parse(ogeH, CultureInfo.InvariantCulture));
                            // Missing or already cancelled movements are counted as skipped rather
                            // than failing.
                            if (h is null || h.Iptal) { atlanan++; continue; }
                            m.HareketIptal(h.Id, "İçe aktarım geri alındı (" + kayit.DosyaAd + ")");
                            geri++;
                        }
                    }
                    catch (IsKuraliHatasi e) { throw Hata("Geri alınamadı: " + e.Message + " Hiçbir şey değişmedi."); }
                }
                // Migration types finish here with their own audit text; the code after the
                // if/else only runs for card types.
                kayit.GeriAlindi = true;
                Db.Kaydet("iceaktarim.geri", "IceAktarimKaydi", kayit.Id.ToString(CultureInfo.InvariantCulture),
                    $"{TurAd(kayit.Tur)}: {geri} kayıt geri alındı, {atlanan} zaten iptal/ters kayıtlı");
                Db.SaveChanges();
                return (geri, atlanan);
            }
            else
            {
                // Card imports store plain integer ids; entries whose record no longer exists are
                // ignored without being counted.
                foreach (var i in kayit.Kimlikler.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse))
                    switch (kayit.Tur)
                    {
                        case AktarimTuru.Cari:
                            var c = Db.Cariler.FirstOrDefault(x => x.Id == i);
                            if (c is null) break;
                            // An account referenced by documents, movements or sites is
                            // deactivated and counted in atlanan; otherwise it is deleted.
                            if (Db.Belgeler.Any(x => x.CariId == i) || Db.Hareketler.Any(x => x.CariId == i) || Db.Santiyeler.Any(x => x.CariId == i))
                            { c.Aktif = false; atlanan++; } // kullanılmış kayıt silinmez, pasife alınır
                            else { Db.Cariler.Remove(c); geri++; }
                            break;
                        case AktarimTuru.Urun:
                            var u = Db.Urunler.FirstOrDefault(x => x.Id == i);
                            if (u is null) break;
                            // A product with stock movements or document lines is deactivated
                            // instead of deleted.
                            if (Db.StokHareketleri.Any(x => x.UrunId == i) || Db.BelgeKalemleri.Any(x => x.UrunId == i))
                            { u.Aktif = false; atlanan++; }
                            else { Db.Urunler.Remove(u); geri++; }
                            break;
                        default:
                            var p = Db.Personeller.FirstOrDefault(x => x.Id == i);
                            if (p is null) break;
                            // Personnel with work, attendance, leave, assignment or equipment
                            // records are marked as left, with the exit date set to Bugun when
                            // empty.
                            if (Db.CalismaParcalari.Any(x => x.PersonelId == i) || Db.PuantajGunleri.Any(x => x.PersonelId == i)
                                || Db.Izinler.Any(x => x.PersonelId == i) || Db.PersonelAtamalari.Any(x => x.PersonelId == i)
                                || Db.Zimmetler.Any(x => x.PersonelId == i))
                            { p.Durum = PersonelDurumu.Ayrildi; p.CikisTarihi = p.CikisTarihi ?? Bugun; atlanan++; }
                            else { Db.Personeller.Remove(p); geri++; }
                            break;
                    }
            }
            // For card types the audit text reports deleted versus deactivated counts.
            kayit.GeriAlindi = true;
            Db.Kaydet("iceaktarim.geri", "IceAktarimKaydi", kayit.Id.ToString(),
                $"{TurAd(kayit.Tur)}: {geri} silindi, {atlanan} pasife alındı");
            Db.SaveChanges();
            return (geri, atlanan);
        });
    }

    /// <summary>
    /// Field definitions per import type: key, title, required flag, synonyms and an optional
    /// description. Array order sets the template column order and the priority of automatic
    /// mapping. Keys are what Denetle, Uygula and GecisUygula read from each row.
    /// </summary>
    public static readonly Dictionary<AktarimTuru, AktarimAlani[]> Alanlar = new()
    {
        [AktarimTuru.Cari] = new[]
        {
            new AktarimAlani("ad", "Ad / unvan", true, new[] { "unvan", "firma", "cari adı", "müşteri", "tedarikçi", "ad soyad" }, "Zorunlu"),
            new AktarimAlani("tur", "Tür", false, new[] { "cari türü", "tip" }, "Müşteri / Tedarikçi / İkisi (boş = Müşteri)"),
            new AktarimAlani("vergino", "Vergi no / TCKN", false, new[] { "vkn", "vergi numarası", "tckn", "tc" }, "10 ya da 11 hane; aynı numara iki kez olamaz"),
            new AktarimAlani("vergidairesi", "Vergi dairesi", false, new[] { "vd" }),
            new AktarimAlani("telefon", "Telefon", false, new[] { "tel", "gsm", "cep" }),
            new AktarimAlani("eposta", "E-posta", false, new[] { "mail", "e-mail" }),
            new AktarimAlani("adres", "Adres", false, Array.Empty<string>()),
            new AktarimAlani("aciklama", "Açıklama", false, new[] { "not" }),
        },
        [AktarimTuru.Urun] = new[]
        {
            new AktarimAlani("ad", "Ürün adı", true, new[] { "ürün", "malzeme", "stok adı", "açıklama" }, "Zorunlu"),
            new AktarimAlani("kod", "Ürün kodu", false, new[] { "stok kodu", "kod" }, "Boş = otomatik; var olan kod atlanır"),
            new AktarimAlani("birim", "Birim", false, new[] { "ölçü birimi" }, "adet, kg, m, m², m³, lt … (boş = adet)"),
            new AktarimAlani("kategori", "Kategori", false, new[] { "grup" }),
            new AktarimAlani("barkod", "Barkod", false, Array.Empty<string>()),
            new AktarimAlani("alis", "Alış fiyatı", false, new[] { "alış", "maliyet" }, "KDV hariç, TL"),
            new AktarimAlani("satis", "Satış fiyatı", false, new[] { "satış", "fiyat" }, "KDV hariç, TL"),
            new AktarimAlani("kdv", "KDV oranı", false, new[] { "kdv" }, "0, 1, 10, 20 (boş = 20)"),
            new AktarimAlani("minstok", "Minimum stok", false, new[] { "kritik", "min" }),
        },
        [AktarimTuru.Personel] = new[]
        {
            new AktarimAlani("adsoyad", "Ad soyad", true, new[] { "ad", "isim", "personel" }, "Zorunlu"),
            new AktarimAlani("no", "Personel no", false, new[] { "sicil" }, "Boş = otomatik; var olan numara atlanır"),
            new AktarimAlani("departman", "Departman", false, new[] { "bölüm" }),
            new AktarimAlani("gorev", "Görev", false, new[] { "unvan", "pozisyon" }),
            new AktarimAlani("giris", "İşe giriş tarihi", false, new[] { "giriş", "başlangıç" }, "gg.aa.yyyy"),
            new AktarimAlani("telefon", "Telefon", false, new[] { "tel", "gsm" }),
            new AktarimAlani("eposta", "E-posta", false, new[] { "mail" }),
            new AktarimAlani("adres", "Adres", false, Array.Empty<string>()),
        },
        [AktarimTuru.CariBakiye] = new[]
        {
            new AktarimAlani("ad", "Cari adı", true, new[] { "unvan", "firma", "cari", "cari adı", "müşteri", "hesap adı" }, "Listede olan cari; aynı adlı iki cari varsa vergi no yazın"),
            new AktarimAlani("vergino", "Vergi no / TCKN", false, new[] { "vkn", "vergi numarası", "tckn" }, "Varsa eşleştirme bununla yapılır"),
            new AktarimAlani("alacagimiz", "Cari bize borçlu (TL)", false, new[] { "borç bakiye", "borç bakiyesi", "bakiye borç", "alacağımız" }, "Muhasebe dökümlerindeki cari BORÇ bakiyesi bu sütuna gelir"),
            new AktarimAlani("borcumuz", "Biz cariye borçluyuz (TL)", false, new[] { "alacak bakiye", "alacak bakiyesi", "bakiye alacak", "borcumuz" }, "Muhasebe dökümlerindeki cari ALACAK bakiyesi bu sütuna gelir"),
        },
        [AktarimTuru.StokBakiye] = new[]
        {
            new AktarimAlani("ad", "Ürün adı", false, new[] { "ürün", "malzeme", "stok adı" }, "Listede olan ürün (kod yoksa adla eşleşir)"),
            new AktarimAlani("kod", "Ürün kodu", false, new[] { "stok kodu", "kod" }, "Varsa eşleştirme bununla yapılır"),
            new AktarimAlani("depo", "Depo", false, new[] { "ambar" }, "Boş = ürünün varsayılan deposu"),
            new AktarimAlani("miktar", "Miktar", true, new[] { "adet", "stok", "mevcut", "kalan" }, "Sıfırdan büyük"),
            new AktarimAlani("birim", "Birim", false, new[] { "ölçü birimi" }, "Boş = ürünün birimi"),
            new AktarimAlani("maliyet", "Birim maliyet (TL)", false, new[] { "maliyet", "alış", "birim fiyat" }, "KDV hariç; boş = 0"),
        },
        [AktarimTuru.CariHareket] = new[]
        {
            new AktarimAlani("tarih", "Tarih", true, new[] { "işlem tarihi", "belge tarihi" }, "gg.aa.yyyy; ileri tarih olamaz"),
            new AktarimAlani("cari", "Cari adı", true, new[] { "unvan", "firma", "cari", "müşteri", "tedarikçi" }, "Listede olan cari"),
            new AktarimAlani("vergino", "Vergi no / TCKN", false, new[] { "vkn", "tckn" }, "Varsa eşleştirme bununla yapılır"),
            new AktarimAlani("tur", "İşlem", true, new[] { "tür", "işlem türü", "tip" }, "Tahsilat ya da Ödeme"),
            new AktarimAlani("tutar", "Tutar (TL)", true, new[] { "tutar", "miktar" }, "Sıfırdan büyük"),
            new AktarimAlani("hesap", "Kasa / banka", false, new[] { "hesap", "kasa", "banka" }, "Boş = ilk aktif kasa"),
            new AktarimAlani("yontem", "Yöntem", false, new[] { "ödeme şekli" }, "Nakit, havale, kart …"),
            new AktarimAlani("belgeno", "Belge no", false, new[] { "evrak no", "fiş no", "makbuz no" }),
            new AktarimAlani("aciklama", "Açıklama", false, new[] { "not" }),
        },
    };
}
