/*
 * Tests e-invoice and receipt intake. EFaturaOkuyucu parses a UBL Invoice into kuruş amounts and
 * lines. AkilliIslemServisi turns that invoice into a draft purchase document only when the seller
 * exists as a cari and the invoice is in TRY with consistent totals. BelgeTanimaServisi reads
 * receipt text, opens drafts from it and splits a total over KDV rates.
 */
using System.Text;
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.MuhasebeFinans;

public class EFaturaTestleri
{
    /// <summary>
    /// FirmaVkn is written as the firm's own tax number so the invoice's customer party matches it,
    /// and TedarikciVkn is the seller.
    /// </summary>
    const string FirmaVkn = "9876543217", TedarikciVkn = "1234567890";

    /// <summary>
    /// Builds one fixed UBL invoice in which only the dates, the currency code and
    /// TaxExclusiveAmount vary. The rest stays at 40.00 tax, 240.00 payable and one 2 × 100.00
    /// line.
    /// </summary>
    static MemoryStream Ubl(DateOnly tarih, string paraBirimi = "TRY", string matrah = "200.00") => new(Encoding.UTF8.GetBytes($"""
        <?xml version="1.0" encoding="UTF-8"?>
        <Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
                 xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
                 xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
          <cbc:ProfileID>TEMELFATURA</cbc:ProfileID>
          <cbc:ID>ABC2026000000001</cbc:ID>
          <cbc:UUID>0f3b1c2e-1111-4c3a-9d55-2b8d2a7e9a01</cbc:UUID>
          <cbc:IssueDate>{tarih:yyyy-MM-dd}</cbc:IssueDate>
          <cbc:DocumentCurrencyCode>{paraBirimi}</cbc:DocumentCurrencyCode>
          <cac:AccountingSupplierParty><cac:Party>
            <cac:PartyIdentification><cbc:ID schemeID="VKN">{TedarikciVkn}</cbc:ID></cac:PartyIdentification>
            <cac:PartyName><cbc:Name>Demir Tedarik AŞ</cbc:Name></cac:PartyName>
          </cac:Party></cac:AccountingSupplierParty>
          <cac:AccountingCustomerParty><cac:Party>
            <cac:PartyIdentification><cbc:ID schemeID="VKN">{FirmaVkn}</cbc:ID></cac:PartyIdentification>
            <cac:PartyName><cbc:Name>Bizim Firma</cbc:Name></cac:PartyName>
          </cac:Party></cac:AccountingCustomerParty>
          <cac:PaymentMeans><cbc:PaymentDueDate>{tarih.AddDays(30):yyyy-MM-dd}</cbc:PaymentDueDate></cac:PaymentMeans>
          <cac:TaxTotal><cbc:TaxAmount currencyID="TRY">40.00</cbc:TaxAmount></cac:TaxTotal>
          <cac:LegalMonetaryTotal>
            <cbc:TaxExclusiveAmount currencyID="TRY">{matrah}</cbc:TaxExclusiveAmount>
            <cbc:PayableAmount currencyID="TRY">240.00</cbc:PayableAmount>
          </cac:LegalMonetaryTotal>
          <cac:InvoiceLine>
            <cbc:InvoicedQuantity unitCode="C62">2</cbc:InvoicedQuantity>
            <cbc:LineExtensionAmount currencyID="TRY">200.00</cbc:LineExtensionAmount>
            <cac:TaxTotal><cac:TaxSubtotal><cbc:Percent>20</cbc:Percent>
              <cac:TaxCategory><cac:TaxScheme><cbc:TaxTypeCode>0015</cbc:TaxTypeCode></cac:TaxScheme></cac:TaxCategory>
            </cac:TaxSubtotal></cac:TaxTotal>
            <cac:Item><cbc:Name>Çimento</cbc:Name></cac:Item>
            <cac:Price><cbc:PriceAmount currencyID="TRY">100.00</cbc:PriceAmount></cac:Price>
          </cac:InvoiceLine>
        </Invoice>
        """));

    [Fact]
    public void UblFaturaOkunur()
    {
        var gun = new DateOnly(2026, 6, 1);
        var f = EFaturaOkuyucu.Oku(Ubl(gun));
        Assert.Equal(("ABC2026000000001", gun, (DateOnly?)gun.AddDays(30), "TEMELFATURA"), (f.No, f.Tarih, f.Vade, f.Profil));
        Assert.Equal((TedarikciVkn, "Demir Tedarik AŞ", FirmaVkn), (f.SaticiVkn, f.SaticiAd, f.AliciVkn));
        // Decimal amounts are read as kuruş, so 200.00 becomes 20_000.
        Assert.Equal((20_000L, 4_000L, 24_000L), (f.MatrahKurus, f.KdvKurus, f.OdenecekKurus));
        // Unit code C62 comes out as adet, and the line keeps price 10_000, rate 20 and amount
        // 20_000.
        Assert.Equal(new EFaturaSatir("Çimento", 2, "adet", 10_000, 20, 20_000), Assert.Single(f.Satirlar));
        // A root element other than Invoice is rejected.
        Assert.Throws<IsKuraliHatasi>(() => EFaturaOkuyucu.Oku(new MemoryStream(Encoding.UTF8.GetBytes("<DespatchAdvice/>"))));
    }

    [Fact]
    public void EFaturaIceAlCariVarsaAlisBelgesiAcarIkinciKezAcmaz()
    {
        using var o = new Ortam();
        new AyarServisi(o.Db, o.O).FirmaBilgisiYaz(new FirmaBilgi { Ad = "Bizim Firma", VergiNo = FirmaVkn });
        var s = new AkilliIslemServisi(o.Db, o.O);

        var r = s.EFaturaIceAl(Ubl(o.Gun(-2)), taslakAc: true);
        // The seller's VKN is not a cari yet, so there is no draft, one warning, and a CariOnerisi
        // built from the invoice.
        Assert.Null(r.Taslak);
        Assert.Contains("carilerde yok", Assert.Single(r.Uyarilar));
        // Ekran önerilen cariyi açıp dosyayı yeniden okur.
        var cari = o.M().CariKaydet(new Cari { Ad = r.CariOnerisi!.Ad, VergiNo = r.CariOnerisi.VergiNo, Tur = r.CariOnerisi.Tur });
        r = s.EFaturaIceAl(Ubl(o.Gun(-2)), taslakAc: true);
        Assert.Empty(r.Uyarilar);
        var b = r.Taslak!;
        // Vade is the invoice date (day -2) plus 30 days, so it falls on day 28.
        Assert.Equal((BelgeTuru.Alis, cari.Id, "ABC2026000000001", 24_000L, (DateOnly?)o.Gun(28)), (b.Tur, b.CariId, b.BelgeNo, b.GenelKurus, b.Vade));

        // The same invoice number is refused as already recorded, and only one document exists.
        r = s.EFaturaIceAl(Ubl(o.Gun(-2)), taslakAc: true);
        Assert.Null(r.Taslak);
        Assert.Contains("zaten kayıtlı", Assert.Single(r.Uyarilar));
        Assert.Single(o.Db.Belgeler);
    }

    [Fact]
    public void DovizliYaDaMatrahiTutmayanFaturadanBelgeAcilmaz()
    {
        using var o = new Ortam();
        new AyarServisi(o.Db, o.O).FirmaBilgisiYaz(new FirmaBilgi { Ad = "Bizim Firma", VergiNo = FirmaVkn });
        o.Cari("Demir Tedarik AŞ", TedarikciVkn);
        var s = new AkilliIslemServisi(o.Db, o.O);
        // A USD invoice yields no draft, and so does one whose 150.00 matrah disagrees with its
        // 200.00 line and 240.00 payable, even though the seller exists as a cari.
        Assert.Null(s.EFaturaIceAl(Ubl(o.Gun(), "USD"), taslakAc: true).Taslak);
        Assert.Null(s.EFaturaIceAl(Ubl(o.Gun(), matrah: "150.00"), taslakAc: true).Taslak);
        Assert.Empty(o.Db.Belgeler);
    }

    [Fact]
    public void FisMetnindenOkunanAlanlarlaKdvDokumluTaslakAlisAcilir()
    {
        using var o = new Ortam();
        var cari = o.Cari("Demir Yapı Malz. Ltd. Şti.", TedarikciVkn);
        // Amounts follow an asterisk. TOPKDV is the total tax, and each KDV % line gives that
        // rate's share.
        var r = BelgeCozucu.Coz("""
            DEMİR YAPI MALZ. LTD. ŞTİ.
            VKN: 1234567890
            TARİH: 12.06.2026 14:05
            FİŞ NO: 0042
            ÇİMENTO *120,00
            BOYA *55,00
            TOPKDV *25,00
            KDV %20 *20,00
            KDV %10 *5,00
            TOPLAM *175,00
            """);
        // The clock time on the date line is dropped, and 175,00 and 25,00 become 17_500 and 2_500
        // kuruş.
        Assert.Equal(("0042", (DateOnly?)new DateOnly(2026, 6, 12), TedarikciVkn, 17_500L, 2_500L), (r.No!.Deger, r.TarihDeger, r.Vkn!.Deger, r.ToplamKurus, r.KdvKurus));
        Assert.Equal([(20, 2_000L), (10, 500L)], r.KdvDokum);
        Assert.Equal(("DEMİR YAPI MALZ. LTD. ŞTİ.", 0), (r.Satici!.Deger, r.Uyarilar.Count));

        var ts = new BelgeTanimaServisi(o.Db, o.O);
        Assert.Equal(cari.Id, ts.CariBul(r.Vkn.Deger)!.Id);
        // Girdi receives the matched cari, the receipt's date, number and total, and its KDV
        // breakdown, while the remaining arguments stay fixed in this test.
        var g = new BelgeTanimaServisi.Girdi(cari.Id, r.TarihDeger!.Value, r.No.Deger, r.ToplamKurus!.Value, 20, "", "", "fis.jpg", r.KdvDokum);
        var b = ts.TaslakAc(g);
        Assert.Equal((BelgeTuru.Alis, BelgeDurumu.Taslak, 17_500L), (b.Tur, b.Durum, b.GenelKurus));
        // Each rate's matrah is derived from its KDV: 2_000 / 0.20 = 10_000 and 500 / 0.10 =
        // 5_000. Then 15_000 + 2_500 equals the 17_500 total.
        Assert.Equal([(20, 10_000L), (10, 5_000L)], b.Kalemler.Select(x => (x.KdvOran, x.MatrahKurus)));
        // Aynı gün aynı tutarlı başka numaralı fiş onaysız açılmaz; aynı numara onayla da açılmaz.
        Assert.Throws<IsKuraliHatasi>(() => ts.TaslakAc(g with { BelgeNo = "0043" }));
        ts.TaslakAc(g with { BelgeNo = "0043" }, mukerrerOnaylandi: true);
        Assert.Throws<IsKuraliHatasi>(() => ts.TaslakAc(g, mukerrerOnaylandi: true));
        // The opened receipts are drafts, so the cari balance stays at 0.
        Assert.Equal(0, o.M().CariBakiye(cari.Id));
    }

    [Fact]
    public void KdvDokumuToplamaGoreDuzeltilirAsanFarkSifirOranliKalemOlur()
    {
        // For 12_050 against 2_000 KDV at 20%, matrah plus KDV is 10_000 + 2_000 = 12_000. The 50
        // kuruş difference is folded into the 20% matrah.
        Assert.Equal([(20, 10_050L)], BelgeTanimaServisi.Parcala(12_050, [(20, 2_000)]));
        // With a 20_000 total, the 8_000 above 12_000 becomes a separate 0% line.
        Assert.Equal([(20, 10_000L), (0, 8_000L)], BelgeTanimaServisi.Parcala(20_000, [(20, 2_000)]));
        // A total below matrah plus KDV is rejected, and so is the same rate listed twice.
        Assert.Throws<IsKuraliHatasi>(() => BelgeTanimaServisi.Parcala(5_000, [(20, 2_000)]));
        Assert.Throws<IsKuraliHatasi>(() => BelgeTanimaServisi.Parcala(12_000, [(20, 1_000), (20, 1_000)]));
    }
}
