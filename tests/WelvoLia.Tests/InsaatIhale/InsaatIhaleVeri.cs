/*
 * Shared builders for the tender tests. Xlsx writes rows into a "Cetvel" sheet, and Kesif creates
 * firm pozes and a keşif through the program's own services, then returns the keşif's items.
 */
using ClosedXML.Excel;
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.InsaatIhale;

/// <summary>Kayıtlar ve dosyalar, programın kendi servisleriyle hazırlanır.</summary>
internal static class InsaatIhaleVeri
{
    public static DateOnly Bugun(Ortam e) => e.O.Saat.Bugun;

    /// <summary>Satırları ilk sayfaya yazılmış bir xlsx; "=" ile başlayan metin formüldür.</summary>
    public static byte[] Xlsx(params object?[][] satirlar)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Cetvel");
        for (int r = 0; r < satirlar.Length; r++)
            for (int c = 0; c < satirlar[r].Length; c++)
                if (satirlar[r][c] is string f && f.StartsWith('=')) ws.Cell(r + 1, c + 1).FormulaA1 = f[1..];
                else if (satirlar[r][c] is { } v) ws.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(v);
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>Firmaya özel pozlardan açılmış keşif; kalemler poz sırasıyla döner.</summary>
    public static (int IhaleId, List<IhaleKalem> Kalemler) Kesif(Ortam e, params (string No, long Fiyat, decimal Miktar)[] pozlar)
    {
        var p = new PozServisi(e.Db, e.O);
        var k = p.OzelKaynak();
        var ks = new KesifServisi(e.Db, e.O);
        int id = ks.YeniKesif("Okul onarımı", "Belediye").Id;
        // Each tuple becomes a new poz with unit m³ in the firm's own source and is added with its
        // quantity.
        ks.PozlariEkle(id, pozlar.Select(x => (p.OzelPozKaydet(new Poz { KaynakId = k.Id, PozNo = x.No, Tanim = "İş " + x.No, Birim = "m³", BirimFiyatKurus = x.Fiyat }).Id, x.Miktar)).ToList());
        return (id, new IhaleServisi(e.Db, e.O).Kalemler(id));
    }
}
