/*
 * Builds the printable handover, return or transfer record for one delivery slip. It loads the
 * slip and its assignment rows, then looks up machines, staff, locations and sites. It fills a
 * CiktiModeli with header fields, a machine table, a note paragraph and two signature blocks. For
 * a return ("Iade") slip, the rows are the ones that slip closed rather than opened, an
 * assigned-staff field is added, and the last two columns show return condition and missing or
 * damage notes. TutanakPdf renders this same model through CiktiServisi and CiktiYazici.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Rapor;

public sealed partial class RaporServisi : ServisTemeli
{
    /// <summary>
    /// Returns an empty string whenever the first dimension is null, even if the others are set;
    /// otherwise it joins only the non-null values with " × " and adds " m". For example, 2, null,
    /// 3 gives the formatted 2 and 3 joined as "2 × 3 m".
    /// </summary>
    private static string Olcu(decimal? u, decimal? g, decimal? y)
        => u == null ? "" : string.Join(" × ",
            new decimal?[] { u, g, y }.Where(x => x != null)
                .Select(x => Miktar.Yaz(x!.Value))) + " m";

    // --- TUTANAK ---
    // Teslim / iade / devir. Tarih, saat, kim teslim etti, kim aldı, hangi santiye,
    // hangi makineler göstergelerle. Altında "teslim aldım" işareti ve dijital onay alanları.
    public byte[] TutanakPdf(int teslimFisiId)
        => CiktiYazici.Pdf(new CiktiServisi(Db, O).Hazirla(TutanakModeli(teslimFisiId)));

    public CiktiModeli TutanakModeli(int teslimFisiId)
    {
        O.Gor("makine", "makine.gor");
        var f = Bul<TeslimFisi>(teslimFisiId, "Tutanak");
        var zimmetler = f.Tur == "Iade"
            ? Db.Zimmetler.AsNoTracking().Where(z => z.BitisFisiId == f.Id).ToList()
            : Db.Zimmetler.AsNoTracking().Where(z => z.TeslimFisiId == f.Id).ToList();
        // All machines are loaded into a dictionary keyed by Id, and the row builder below reads
        // it with the indexer, so every assignment's MakineId must be present here.
        var makineler = Db.Makineler.AsNoTracking().ToDictionary(x => x.Id);
        var personel = Personeller();
        var konumAdi = Db.MakineKonumlari.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var santiye = Santiyeler();

        string baslik = f.Tur == "Iade" ? "Makine İade Tutanağı"
                      : f.Tur == "Devir" ? "Makine Devir Tutanağı"
                      : "Makine Teslim Tutanağı";
        var alanlar = new List<(string Etiket, string Deger)>
        {
            ("Teslim eden", f.TeslimEden), ("Teslim alan", f.TeslimAlan)
        };
        if (f.Tur == "Iade")
        {
            // Personel zimmetten okunur, eski TeslimFisiId'ye bakılmaz: iade tek ziyaret olmayabilir.
            alanlar.Add(("Zimmetli personel", string.Join(", ",
                zimmetler.Select(z => Ad(personel, z.PersonelId)).Distinct())));
        }
        // A slip-level location wins and shows an empty name if the Id is unknown; without one,
        // the distinct site names of all rows are listed instead.
        alanlar.Add((f.Tur == "Iade" ? "İade yeri" : "Gidilen yer",
            f.KonumId is { } k ? konumAdi.GetValueOrDefault(k, "")
                : string.Join(", ", zimmetler.Select(z => Ad(santiye, z.SantiyeId)).Distinct())));
        alanlar.Add(("Kaydı oluşturan", f.Olusturan));

        var satirlar = zimmetler.Select(z =>
        {
            var m = makineler[z.MakineId];
            // Empty notes are dropped before joining, so a missing accessory of "" and damage
            // "Cracked" yields just "Cracked".
            return f.Tur != "Iade"
                ? new[] { m.EnvanterNo, m.Ad, (m.Marka + " " + m.Model).Trim(), m.SeriNo, z.TeslimDurumu, Tarih.Yaz(z.BeklenenIade) }
                : new[] { m.EnvanterNo, m.Ad, (m.Marka + " " + m.Model).Trim(), m.SeriNo, z.IadeDurumu,
                          string.Join(" · ", new[] { z.EksikAksesuar, z.HasarAciklama }.Where(x => x != "")) };
        }).ToList();

        string[] basliklar = f.Tur == "Iade"
            ? new[] { "Envanter no", "Makine", "Marka / model", "Seri no", "Durum", "Eksik / hasar" }
            : new[] { "Envanter no", "Makine", "Marka / model", "Seri no", "Durum", "Beklenen iade" };

        // One confirmed row is enough for the confirmed wording; a slip with no rows gets the
        // unconfirmed sentence.
        string imza = zimmetler.Any(z => z.TeslimOnayi)
            ? "Teslim alan tarafından sistemde dijital onay kaydı verilmiştir."
            : "Sistemde dijital teslim onayı işaretlenmemiştir.";

        var model = new CiktiModeli
        {
            Tur = "teslim-tutanagi",
            Baslik = baslik,
            No = f.No,
            AltBaslik = $"Tarih / saat: {f.Zaman:dd.MM.yyyy HH:mm}",
            ResmiNot = imza +
                " Bu belge MIVODOR ONE kayıtlarının çıktısıdır; 5070 sayılı Kanun kapsamında elektronik imza DEĞİLDİR. Islak imza alanları taraflarca imzalanabilir.",
        };
        model.Alanlar(alanlar.ToArray());
        var tablo = new RaporTablo { Baslik = "Makineler", Sutunlar = basliklar.Select(x => new Sutun(x)).ToList(), ToplamSatiri = false };
        foreach (var s in satirlar) tablo.Satirlar.Add(s.Cast<object>().ToArray());
        // Passes an empty paragraph when the slip has no description.
        model.Tablo(tablo)
             .Paragraf(f.Aciklama.Length > 0 ? "Açıklama: " + f.Aciklama : "")
             .Imzalar("Teslim eden", "Teslim alan");
        return model;
    }
}
