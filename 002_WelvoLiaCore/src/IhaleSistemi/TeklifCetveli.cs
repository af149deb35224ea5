/*
 * Finds and reads a bill-of-quantities sheet in an Excel workbook without writing to any cell.
 * Tani runs BaslikBul on each sheet and keeps the sheet whose best header row scores highest.
 * BaslikBul scores rows against the weighted phrase table through Puan and Norm, and assigns
 * columns to fields. Oku takes that header row and column mapping, skips up to two sub-header
 * rows, sorts every following row into a KalemDurumu with warnings, and stops at certain total
 * rows or after eight empty rows in a row. CetvelOnizleme carries the result and derives its
 * counts from the items.
 */
using System.Text;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Bütçe cetveli Excel'ini bulur, okur, temize çeker. Hiçbir hücreye YAZMAZ.
///
/// Cetvel genellikle "Sıra No | İmalatın Cinsi | Miktarı | Birimi |
/// Teklif Edilen Birim Fiyat | Tutarı" düzenindedir. Fiyatlar programda tutulur.
/// </summary>
public static class TeklifCetveli
{
    /// <summary>
    /// Turkish casing is used so that "I" lowers to "ı" and "İ" to "i", which lets "SIRA NO" become
    /// "sıra no" and match the table.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = new("tr-TR");

    /// <summary>Başlık metni → hangi alan, kaç puan. Uzun ifade kısayı yutar.</summary>
    private static readonly (CetvelAlani Alan, string Ifade, int Puan)[] Ifadeler =
    [
        (CetvelAlani.SiraNo, "sıra no", 10), (CetvelAlani.SiraNo, "sıra", 6), (CetvelAlani.SiraNo, "s no", 6), (CetvelAlani.SiraNo, "no", 1),
        (CetvelAlani.PozNo, "iş kalemi no", 10), (CetvelAlani.PozNo, "poz no", 10), (CetvelAlani.PozNo, "poz numarası", 10), (CetvelAlani.PozNo, "poz", 7),
        (CetvelAlani.Aciklama, "iş kaleminin adı", 10), (CetvelAlani.Aciklama, "kısa açıklama", 8), (CetvelAlani.Aciklama, "imalatın cinsi", 9), (CetvelAlani.Aciklama, "işin cinsi", 8), (CetvelAlani.Aciklama, "tanımı", 7), (CetvelAlani.Aciklama, "tanım", 6), (CetvelAlani.Aciklama, "açıklama", 6), (CetvelAlani.Aciklama, "iş kalemi", 5),
        (CetvelAlani.Birim, "ölçü birimi", 10), (CetvelAlani.Birim, "birimi", 9), (CetvelAlani.Birim, "birim", 6),
        (CetvelAlani.Miktar, "miktarı", 10), (CetvelAlani.Miktar, "miktar", 10),
        (CetvelAlani.Fiyat, "teklif edilen birim fiyat", 12), (CetvelAlani.Fiyat, "birim fiyat", 10), (CetvelAlani.Fiyat, "b fiyat", 8), (CetvelAlani.Fiyat, "fiyatı", 5),
        (CetvelAlani.Tutar, "tutarı", 10), (CetvelAlani.Tutar, "tutar", 10), (CetvelAlani.Tutar, "toplam", 5),
    ];

    /// <summary>Tanınan ölçü birimleri (büyük/küçük harf duyarsız).</summary>
    private static readonly HashSet<string> Birimler =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "m", "mt", "metre", "m2", "m²", "m^2", "m3", "m³", "m^3", "mtül", "mtul",
            "km", "cm", "mm", "dm3", "kg", "ton", "t", "gr", "g", "lt", "l", "litre",
            "ad", "adet", "ad.", "sa", "saat", "gün", "gun", "ay", "yıl", "takım",
            "tk", "set", "kwh", "kw", "kva", "nokta", "paket", "götürü", "gtr",
            "sefer", "kişi", "çift", "rulo", "torba", "tablo", "parti", "m2-ay",
            "m3-km", "ton-km", "ad.ay", "m/ad", "kg/m", "dk", "ha", "dekar", "da", "m²/ay"
        };

    /// <summary>Başlık benzeri söz: "SIRA NO" = "sıra no".</summary>
    public static string Norm(string s)
    {
        // Lowercases the text, turns every character that is not a letter or digit into a space,
        // then collapses the spaces. For example, "S.NO:" becomes "s no".
        var sb = new StringBuilder();
        foreach (var c in s.ToLower(Tr))
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Returns the highest weight among this field's phrases that appear in the normalized text,
    /// plus 2 for an exact match, or 0 if none match. The vetoes stop "birim fiyat" from scoring as
    /// a unit, "poz no" as a description, "poz/kalem" as a row number and "birim ..." as an amount.
    /// Because matching is by substring, any text containing "no" earns at least 1 for SiraNo.
    /// </summary>
    private static int Puan(CetvelAlani a, string metin)
    {
        var t = Norm(metin);
        if (t.Length == 0) return 0;
        if (a == CetvelAlani.Birim && t.Contains("fiyat")) return 0;
        if (a == CetvelAlani.Aciklama && (t.EndsWith(" no") || t.Contains("numara"))) return 0;
        if (a == CetvelAlani.SiraNo && (t.Contains("poz") || t.Contains("kalem"))) return 0;
        if (a == CetvelAlani.Tutar && t.Contains("birim")) return 0;

        var puan = 0;
        foreach (var (alan, ifade, p) in Ifadeler)
            if (alan == a && (t == ifade || t.Contains(ifade)))
                puan = Math.Max(puan, p + (t == ifade ? 2 : 0));
        return puan;
    }

    /// <summary>(başlık satır, sütun eşlemesi, puan). Puan 0 → cetvel değil.</summary>
    public static (int Satir, SutunEslesme Eslesme, int Puan) BaslikBul(IExcelSayfa s)
    {
        // Holds the best header candidate so far; a Puan of 0 means no row qualified.
        var en = (Satir: 0, Eslesme: new SutunEslesme(), Puan: 0);
        // At most 60 rows and 60 columns are scanned. Math.Max keeps at least one column when
        // SonSutun is 0.
        var sutunSayisi = Math.Min(Math.Max(s.SonSutun, 1), 60);
        for (var r = 1; r <= Math.Min(s.SonSatir, 60); r++)
        {
            // Başlık iki satıra (birleşik hücre) yayılabilir → komşu satırla birleştir.
            var hucreler = Enumerable.Range(1, sutunSayisi)
                .Select(c => (Sutun: c, Metin: s.Al(r, c).Metin + " " + (r < s.SonSatir ? s.Al(r + 1, c).Metin : "")))
                .ToList();

            var esl = new SutunEslesme();
            var toplam = 0;
            var kullanilan = new HashSet<int>();
            // Fields claim columns greedily in this order, and a claimed column is excluded
            // afterwards. Price therefore takes a "Birim Fiyat" column before Birim or Tutar can
            // compete for it.
            foreach (var alan in new[] { CetvelAlani.Fiyat, CetvelAlani.Miktar, CetvelAlani.Tutar, CetvelAlani.PozNo, CetvelAlani.Birim, CetvelAlani.Aciklama, CetvelAlani.SiraNo })
            {
                // The row's own cell counts twice and the two-row merged text counts once. For
                // example, "Miktarı" with an empty cell below scores 12*2+12 = 36. Ties go to the
                // leftmost column, and an empty candidate list yields (0, 0).
                var (c, p) = hucreler.Where(x => !kullanilan.Contains(x.Sutun))
                    .Select(x => (Sutun: x.Sutun, Puan: Puan(alan, s.Al(r, x.Sutun).Metin) * 2 + Puan(alan, x.Metin)))
                    .OrderByDescending(x => x.Puan).ThenBy(x => x.Sutun).FirstOrDefault();
                // A lone "No" header scores 3*2+3 = 9, so it falls below this threshold and stays
                // unmapped.
                if (p >= 10)
                {
                    esl[alan] = c;
                    kullanilan.Add(c);
                    toplam += p;
                }
            }

            // A row qualifies only if it has description, quantity, and either unit or price
            // mapped. The strict comparison keeps the earliest row on equal totals.
            var cetvel = esl[CetvelAlani.Aciklama] > 0 && esl[CetvelAlani.Miktar] > 0 &&
                         (esl[CetvelAlani.Birim] > 0 || esl[CetvelAlani.Fiyat] > 0);
            if (cetvel && toplam > en.Puan)
                en = (r, esl, toplam);
        }
        return en;
    }

    /// <summary>
    /// Trailing dots are dropped before lookup, so "Adet." matches "adet". The untrimmed form is
    /// also checked so that set entries ending in a dot, such as "ad.", still match.
    /// </summary>
    public static bool BirimTaninir(string b) =>
        Birimler.Contains(b.Trim().TrimEnd('.')) || Birimler.Contains(b.Trim());

    // -------------------------------------------------------------------- okuma

    public static CetvelOnizleme Oku(IExcelSayfa s, int baslik, SutunEslesme e)
    {
        var kalemler = new List<OkunanKalem>();
        var uyarilar = new List<string>();
        int? toplamSatir = null;
        // ardustu counts consecutive empty rows. okunan counts every non-empty row, including
        // total rows.
        var ardustu = 0;
        var okunan = 0;

        // Description and quantity columns are mandatory; a missing price column only adds a
        // warning.
        if (e[CetvelAlani.Aciklama] == 0 || e[CetvelAlani.Miktar] == 0)
            throw new IsKuraliHatasi("Açıklama ve miktar sütunları eşleştirilmeli.");
        if (e[CetvelAlani.Fiyat] == 0)
            uyarilar.Add("Teklif birim fiyatı sütunu eşleştirilmedi: fiyatlar programda tutulur, Excel'e yazılamaz.");

        // Başlığın altında sütun numarası satırı (1, 2, 3…) ya da başlığın
        // ikinci satırı olabilir; en çok iki satır atlanır.
        var bas = baslik + 1;
        for (var t = 0; t < 2 && bas <= s.SonSatir; t++)
        {
            var pozCell = s.Al(bas, e[CetvelAlani.Aciklama]);
            var miktarCell = s.Al(bas, e[CetvelAlani.Miktar]);
            // A row counts as a column-numbering row when every non-empty cell in the first 12
            // columns is a whole number from 1 to 30. An entirely empty row also passes, because
            // All on an empty sequence is true.
            var miktarGibi = Enumerable.Range(1, Math.Min(s.SonSutun, 12))
                .Select(c => s.Al(bas, c))
                .Where(h => !h.BosMu)
                .All(h => h.Sayi is >= 1m and <= 30m && h.Sayi == Math.Floor(h.Sayi!.Value));
            // Otherwise skipping stops, unless the row has description text and a non-numeric
            // quantity cell whose text scores as a quantity header, i.e. a second header line.
            if (!miktarGibi && (pozCell.Metin == "" || miktarCell.Sayi.HasValue || Puan(CetvelAlani.Miktar, miktarCell.Metin) <= 0))
                break;
            bas++;
        }

        for (var r = bas; r <= s.SonSatir; r++)
        {
            // Unmapped fields read as an empty cell, so later checks need no mapping test.
            Hucre Al(CetvelAlani a) => e[a] > 0 ? s.Al(r, e[a]) : Hucre.Bos;

            var poz = Al(CetvelAlani.Aciklama);
            var kalemKodu = Al(CetvelAlani.PozNo);
            var birim = Al(CetvelAlani.Birim);
            var miktar = Al(CetvelAlani.Miktar);
            var sira = Al(CetvelAlani.SiraNo);
            var fiyat = Al(CetvelAlani.Fiyat);
            var tutar = Al(CetvelAlani.Tutar);

            // Only description, item code, quantity and unit decide emptiness; a row with only a
            // row number or price still counts as read. Eight empty rows in a row end the loop.
            if (poz.BosMu && kalemKodu.BosMu && miktar.BosMu && birim.BosMu)
            {
                if (++ardustu >= 8) break;
                continue;
            }
            ardustu = 0;
            okunan++;

            // Text from the description, row-number and price cells is merged, so a total label in
            // any of them is detected.
            var tum = Norm(poz.Metin + " " + sira.Metin + " " + fiyat.Metin);
            // A plain "toplam" row counts as a total only without a numeric quantity and without
            // an item code, so an item named "... toplam" with a quantity is still read.
            if ((tum.Contains("toplam") && miktar.Sayi == null && kalemKodu.BosMu) ||
                tum.StartsWith("genel toplam") || tum.Contains("teklif bedeli") || tum.Contains("ihale konusu iş"))
            {
                // The first total row is recorded. Subtotals are skipped, while "genel toplam",
                // "teklif bedeli" or "ihale konusu iş" end reading.
                toplamSatir ??= r;
                if (tum.Contains("genel toplam") || tum.Contains("teklif bedeli")) break;
                if (tum.Contains("ihale konusu iş")) break;
                continue;
            }

            var pozTemiz = kalemKodu.Metin.Trim();
            var birimMetin = birim.Metin.Trim();
            var miktarD = miktar.Sayi;

            KalemDurumu durum;
            var uy = new List<string>();
            // Checks run in order and the first match wins. A row with no quantity, unit or item
            // code is a heading; after that come missing or non-numeric quantity, empty unit,
            // unknown unit and non-positive quantity.
            if (miktar.BosMu && birim.BosMu && pozTemiz == "")
                durum = KalemDurumu.Baslik;
            else if (miktarD == null)
                { durum = KalemDurumu.EksikMiktar; uy.Add(miktar.BosMu ? "Miktar boş" : $"Miktar sayı değil: \"{miktar.Metin}\""); }
            else if (birimMetin == "")
                { durum = KalemDurumu.EksikBirim; uy.Add("Birim boş"); }
            else if (!BirimTaninir(birimMetin))
                { durum = KalemDurumu.Belirsiz; uy.Add($"Tanınmayan birim: \"{birimMetin}\""); }
            else if (miktarD <= 0)
                { durum = KalemDurumu.Belirsiz; uy.Add("Miktar sıfır ya da negatif"); }
            else
                durum = KalemDurumu.Tamam;

            // An empty description overrides any earlier non-heading status, EksikMiktar included,
            // with Belirsiz.
            if (poz.BosMu && durum != KalemDurumu.Baslik) { durum = KalemDurumu.Belirsiz; uy.Add("Açıklama boş"); }
            if (miktar.Formul) uy.Add($"Miktar formülle hesaplanmış ({miktar.FormulMetni})");
            // A formula price downgrades only Tamam, and its computed value is passed as null
            // below, so it is never taken as an existing price.
            if (fiyat.Formul) { durum = durum == KalemDurumu.Tamam ? KalemDurumu.Belirsiz : durum; uy.Add("Fiyat hücresinde formül var: üzerine yazılmaz"); }

            // Price and amount cell addresses are recorded for later use, or left empty when their
            // column is unmapped.
            kalemler.Add(new OkunanKalem(
                r, sira.Metin, pozTemiz, poz.Metin, birimMetin, miktarD, durum,
                string.Join("; ", uy),
                e[CetvelAlani.Fiyat] > 0 ? ExcelKitap.Adres(r, e[CetvelAlani.Fiyat]) : "",
                e[CetvelAlani.Tutar] > 0 ? ExcelKitap.Adres(r, e[CetvelAlani.Tutar]) : "",
                tutar.Formul, miktar.Formul, fiyat.Formul ? null : fiyat.Sayi));
        }

        if (kalemler.Count == 0) uyarilar.Add("Hiç iş kalemi okunamadı. Başlık satırını ve sütun eşleştirmesini kontrol edin.");
        if (toplamSatir == null) uyarilar.Add("Toplam satırı bulunamadı (sorun değil; toplam program tarafından hesaplanır).");

        return new CetvelOnizleme(s.Ad, baslik, e, kalemler, okunan, toplamSatir, uyarilar);
    }

    /// <summary>
    /// Strict comparison keeps the first sheet on equal scores. If no sheet qualifies, the sheet is
    /// null and the header row is 0.
    /// </summary>
    public static (IExcelSayfa? Sayfa, int Baslik, SutunEslesme Eslesme) Tani(ExcelKitap k)
    {
        IExcelSayfa? en = null;
        var t = (Satir: 0, Eslesme: new SutunEslesme(), Puan: 0);
        foreach (var s in k.Sayfalar)
        {
            var b = BaslikBul(s);
            if (b.Puan > t.Puan) { t = b; en = s; }
        }
        return (en, t.Satir, t.Eslesme);
    }
}

/// <summary>
/// Bütçe cetveli okuma sonucu.
/// </summary>
public sealed record CetvelOnizleme(
    string Sayfa,
    int BaslikSatiri,
    SutunEslesme Eslesme,
    List<OkunanKalem> Kalemler,
    int OkunanSatir,
    int? ToplamSatiri,
    List<string> Uyarilar)
{
    /// <summary>Başlık satırları dışındaki kalemler.</summary>
    public IEnumerable<OkunanKalem> FiyatlanacakKalemler => Kalemler.Where(k => k.Durum != KalemDurumu.Baslik);

    /// <summary>
    /// Heading rows are excluded here and in PozluSayisi; the counts below scan all items.
    /// </summary>
    public int KalemSayisi => FiyatlanacakKalemler.Count();
    public int PozluSayisi => FiyatlanacakKalemler.Count(k => k.PozNo != "");
    public int EksikMiktar => Kalemler.Count(k => k.Durum == KalemDurumu.EksikMiktar);
    /// <summary>
    /// Belirsiz items count here only when their warning contains lowercase "birim", which only the
    /// unknown-unit message does.
    /// </summary>
    public int HataliBirim => Kalemler.Count(k => k.Durum == KalemDurumu.EksikBirim || (k.Durum == KalemDurumu.Belirsiz && k.Uyari.Contains("birim")));
    /// <summary>
    /// "formül" appears in both the formula-quantity and the formula-price warnings, so rows with
    /// either are counted.
    /// </summary>
    public int SupheliFormul => Kalemler.Count(k => k.MiktarFormul || k.Uyari.Contains("formül"));
    public int Belirsiz => Kalemler.Count(k => k.Durum == KalemDurumu.Belirsiz);
}
