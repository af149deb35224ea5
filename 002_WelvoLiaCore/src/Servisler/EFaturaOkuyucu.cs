/*
 * Turns a UBL e-invoice XML stream into an EFatura record, and raises IsKuraliHatasi whenever a
 * required part cannot be read. The XML is loaded through a hardened reader, and the root must be
 * an Invoice. After that the code reads the header, the supplier and customer parties, every
 * InvoiceLine and the totals. Money amounts go through K and become integer hundredths, while
 * quantities and rates go through D as plain decimals.
 */
using System.Xml;
using System.Xml.Linq;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Servisler;

/// <summary>Kategori önerisi: kategori, puan ve gerekçe.</summary>
public sealed record KategoriOnerisi(int KategoriId, string Kategori, int Puan, string Neden);

/// <summary>Otomasyon kuralı önerisi ve gerekçesi.</summary>
public sealed record KuralOnerisi(Veri.OtomasyonKurali Kural, string Gerekce);

/// <summary>UBL 2.1 e-fatura XML'inden okuma: numara, tarih, vade, taraflar, kalemler ve toplamlar.
/// 20 MB + XmlResolver kapalı (dış varlık erişimi yok) — güvenli okuma.</summary>
public static class EFaturaOkuyucu
{
    /// <summary>
    /// UBL child elements are matched by these namespaces, so an element in any other namespace is
    /// treated as absent.
    /// </summary>
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";

    private static readonly Dictionary<string, string> Birim = new()
    {
        ["C62"] = "adet", ["NIU"] = "adet", ["KGM"] = "kg", ["GRM"] = "g",
        ["LTR"] = "lt", ["MTR"] = "m", ["MTK"] = "m²", ["MTQ"] = "m³",
        ["TNE"] = "ton", ["HUR"] = "saat", ["DAY"] = "gün", ["MON"] = "ay",
        ["BX"] = "kutu", ["PA"] = "paket", ["SET"] = "set", ["KMT"] = "km",
    };

    /// <summary>
    /// Parses with the invariant culture, scales to hundredths and rounds half away from zero:
    /// "12.345" gives 1234.5, which becomes 1235, and "1,234.50" gives 123450; null or unparseable
    /// text gives 0 rather than an error.
    /// </summary>
    private static long K(string? s) => decimal.TryParse(s, System.Globalization.NumberStyles.Number,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? (long)Math.Round(d * 100m, MidpointRounding.AwayFromZero) : 0;
    /// <summary>
    /// Same parsing without scaling; a missing or bad quantity becomes 0m rather than failing.
    /// </summary>
    private static decimal D(string? s) => decimal.TryParse(s, System.Globalization.NumberStyles.Number,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>Kolaylık: bayttan okuma (multipart IFormFile.OpenReadStream ile).</summary>
    public static EFatura Oku(Stream s)
    {
        // Length is only checked on seekable streams; for other streams the
        // MaxCharactersInDocument setting is the only size limit.
        if (s.CanSeek && s.Length > 20 * 1024 * 1024)
            throw new IsKuraliHatasi("Dosya 20 MB'tan büyük.");
        XDocument doc;
        try
        {
            // XXE/entity-genişletme sertleştirmesi: DTD kapalı ve harici varlık çözücü YOK —
            // yapılandırılmış okuyucu bu varsayılanları açıkça tutar.
            using var r = XmlReader.Create(s, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 40_000_000,
            });
            // Malformed XML, or any DTD (since DTDs are prohibited), raises XmlException here,
            // which is rewrapped below.
            doc = XDocument.Load(r);
        }
        catch (XmlException ex) { throw new IsKuraliHatasi("Dosya okunamadı (geçerli bir e-Fatura XML'i değil): " + ex.Message); }
        var kok = doc.Root ?? throw new IsKuraliHatasi("Boş XML.");
        // Only the local name is compared, so the root's namespace is not checked.
        if (kok.Name.LocalName != "Invoice")
            throw new IsKuraliHatasi("Bu dosya bir UBL fatura (Invoice) değil. İrsaliye ve diğer belgeler bu sürümde okunmaz.");

        var id = Dugum(kok, "ID") ?? "";
        if (id == "") throw new IsKuraliHatasi("Fatura numarası (ID) yok.");
        // A null result from Dugum also fails TryParseExact, so a missing IssueDate is reported
        // the same way as a badly formatted one.
        if (!DateOnly.TryParseExact(Dugum(kok, "IssueDate"), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var tarih))
            throw new IsKuraliHatasi("Fatura tarihi okunamadı.");

        // ÖDEME TARİHİ / VADE: PaymentMeans/cbc:PaymentDueDate varsa o, yoksa
        // PaymentTerms/cbc:PaymentDueDate; okunamazsa boş kalır.
        var odemeTarihiMetin = kok.Element(Cac + "PaymentMeans")?.Element(Cbc + "PaymentDueDate")?.Value
            ?? kok.Element(Cac + "PaymentTerms")?.Element(Cbc + "PaymentDueDate")?.Value;
        // Unlike the issue date, a missing or malformed due date just yields null.
        DateOnly? odemeTarihi = DateOnly.TryParseExact(odemeTarihiMetin, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var odt) ? odt : null;

        // Taraflar — önce ID'si olan (karşı tarafın VKN/TCKN'si), yoksa isim.
        (string vkn, string ad) Taraf(string grup)
        {
            var parti = kok.Element(Cac + grup)?.Element(Cac + "Party");
            // Takes the first ID whose schemeID is VKN or TCKN and ignores other schemes; if there
            // is none, the value is "".
            var vkn = parti?.Elements(Cac + "PartyIdentification").Select(i => i.Element(Cbc + "ID"))
                .FirstOrDefault(i => i?.Attribute("schemeID")?.Value is "VKN" or "TCKN")?.Value.Trim() ?? "";
            var ad = parti?.Element(Cac + "PartyName")?.Element(Cbc + "Name")?.Value.Trim();
            if (string.IsNullOrWhiteSpace(ad))
            {
                var kisi = parti?.Element(Cac + "Person");
                // Missing names come back as null and concatenate as empty, so " " trims to ""
                // when there is no Person data.
                ad = Dugum(kisi, "FirstName") + " " + Dugum(kisi, "FamilyName");
                ad = ad.Trim();
            }
            return (vkn, ad ?? "");
        }
        var (tVkn, tAd) = Taraf("AccountingSupplierParty");
        var (aVkn, aAd) = Taraf("AccountingCustomerParty");

        var satirlar = new List<EFaturaSatir>();
        foreach (var kl in kok.Elements(Cac + "InvoiceLine"))
        {
            var mikt = kl.Element(Cbc + "InvoicedQuantity");
            var miktar = D(mikt?.Value);
            // Example: unitCode "KGM" becomes "kg", "XYZ" stays "XYZ", and no attribute gives
            // "adet".
            var birim = mikt?.Attribute("unitCode")?.Value is string bc && Birim.TryGetValue(bc, out var tb) ? tb
                        : (mikt?.Attribute("unitCode")?.Value ?? "adet");
            var ad = kl.Element(Cac + "Item")?.Element(Cbc + "Name")?.Value.Trim() ?? "";
            var fiyat = K(kl.Element(Cac + "Price")?.Element(Cbc + "PriceAmount")?.Value);
            var kdvHaric = K(Dugum(kl, "LineExtensionAmount"));
            // KDV oranı: satırdaki ilk KDV TaxSubtotal'ının Percent'i (tevkifat satırları
            // birden çok alt toplam taşıyabilir).
            var oran = kl.Element(Cac + "TaxTotal")?.Elements(Cac + "TaxSubtotal")
                .FirstOrDefault(t => t.Element(Cac + "TaxCategory")?.Element(Cac + "TaxScheme")?.Element(Cbc + "TaxTypeCode")?.Value is null or "0015")
                ?.Element(Cbc + "Percent")?.Value;
            // A rate of "18.00" rounds to 18, and an empty item name is stored as "Kalem".
            satirlar.Add(new EFaturaSatir(ad == "" ? "Kalem" : ad, miktar, birim, fiyat, (int)Math.Round(D(oran)), kdvHaric));
        }
        if (satirlar.Count == 0) throw new IsKuraliHatasi("Faturada kalem (InvoiceLine) yok.");

        var toplam = kok.Element(Cac + "LegalMonetaryTotal");
        // Sums the TaxAmount of every document-level TaxTotal; line-level TaxTotals are not
        // included.
        var kdvToplam = kok.Elements(Cac + "TaxTotal").Sum(t => K(Dugum(t, "TaxAmount")));
        // If LegalMonetaryTotal is absent, Dugum returns null and every total becomes 0, the
        // currency defaults to "TRY", and UUID and ProfileID default to "".
        return new EFatura(id, Dugum(kok, "UUID") ?? "", tarih, odemeTarihi, Dugum(kok, "ProfileID") ?? "",
            tVkn, tAd, aVkn, aAd,
            Dugum(kok, "DocumentCurrencyCode") ?? "TRY", satirlar,
            K(Dugum(toplam, "TaxExclusiveAmount")), kdvToplam,
            K(Dugum(toplam, "PayableAmount")), K(Dugum(toplam, "AllowanceTotalAmount")));
    }

    /// <summary>Öğenin verilen adlı cbc alt öğesinin kırpılmış metni; öğe ya da alt öğe yoksa null.</summary>
    internal static string? Dugum(XElement? e, string ad) => e?.Element(Cbc + ad)?.Value.Trim();
}
