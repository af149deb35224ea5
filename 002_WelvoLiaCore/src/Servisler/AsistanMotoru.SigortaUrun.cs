/*
 * Handles the assistant's personnel-insurance questions and decides which product-specific handler
 * gets a request. SigortaNiyeti classifies the requested status from the normalized text, looks up
 * the mentioned people, and then lists staff by status, reports one person, or stages a change in
 * B.Bekleyen that runs only when the user confirms. KisiselAlan and Urun derive the active product
 * from the open modules, and UrunNiyeti uses it to route requests. DuzeltmeTutari turns a
 * regex-captured amount into kuruş through Kurus.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed partial class AsistanMotoru
{
    /// <summary>Personel sigorta durumu: toplu sorgu ("kaç kişinin sigortası yapılmadı?") ve tek kişi
    ///  ("X sigortası yapılmadı"). Durum değişikliği yalnız kullanıcı onayıyla kaydedilir.</summary>
    AsistanYanit SigortaNiyeti(string s, string ham)
    {
        if (!Var(s, "sigorta", "sigortasi", "sigortasini", "sigortali", "sigortasiz", "sgk")) return null;

        var k = N(ham);
        // Strip the wake phrase before matching; the longer "hey mivodor" must be tested before
        // "mivodor". 11 and 7 are the lengths of those normalized prefixes.
        if (k.StartsWith("hey mivodor")) k = k[11..].Trim(); else if (k.StartsWith("mivodor")) k = k[7..].Trim();

        // The ternary chain sets precedence: if the text matches both a negative and a positive
        // form, Yapilmadi wins, then Belirtilmedi, and Yapildi comes last.
        SigortaDurumu? durum =
            Var(k, "yapilmadi", "yapilmamis", "yapilmayan", "yapilmayanlar", "girisi yok", "sigortasiz", "yok olarak") ? SigortaDurumu.Yapilmadi :
            Var(k, "belirtilmedi", "belirtilmemis", "bilinmiyor") ? SigortaDurumu.Belirtilmedi :
            Var(k, "yapildi", "yapilmis", "yapilan", "yapilanlar", "sigortali", "var olarak") ? SigortaDurumu.Yapildi : null;
        var yaz = Var(k, "isaretle", "isaretleyin", "guncelle", "olarak yaz", "olarak kaydet", "olarak gir", "yap ", "degistir");
        var anma = KisiBul(k, []);

        // With no person mentioned, this is the bulk query. A missing status defaults to
        // Yapilmadi, and that case also counts the Belirtilmedi staff for the extra note.
        if (anma.Count == 0)
        {
            if (!Yetkili("personel", "personel.gor")) return Yetkisiz("personel.sigorta");
            var hedef = durum ?? SigortaDurumu.Yapilmadi;
            var liste = new PersonelServisi(Db, O).Personeller(false, hedef);
            var belirsiz = hedef == SigortaDurumu.Yapilmadi
                ? new PersonelServisi(Db, O).Personeller(false, SigortaDurumu.Belirtilmedi).Count : 0;
            var baslik = $"{PersonelServisi.SigortaMetni(hedef)} olarak işaretli {liste.Count} çalışan";
            var not = belirsiz > 0 ? $" Ayrıca {belirsiz} çalışanın sigorta durumu belirtilmemiş." : "";
            // At most 20 names are shown, so 25 matches print 20 names followed by "ve 5 kişi
            // daha".
            return liste.Count == 0
                ? new AsistanYanit($"{baslik} yok.{not} {SigortaNot}", "personel/liste", null, false, null, "", false, null, "personel.sigorta")
                : new AsistanYanit($"{baslik}: {string.Join(", ", liste.Take(20).Select(p => p.AdSoyad))}{(liste.Count > 20 ? $" ve {liste.Count - 20} kişi daha" : "")}.{not} {SigortaNot}",
                    "personel/liste", null, false, null, "", false, null, "personel.sigorta");
        }

        // Only the first person mentioned is used; any later mentions are ignored.
        var a = anma[0];
        // When a name matches several people, nothing is read or written. The candidate names go
        // back as choices so the user can answer with the surname.
        if (a.Adaylar.Count > 1)
        {
            var sn = $"\"{a.Ham}\" için {a.Adaylar.Count} kişi var: " + string.Join(", ", a.Adaylar.Select((x, i) => $"{i + 1}) {x.Ad}")) + ". Soyadıyla birlikte söyler misiniz?";
            return new AsistanYanit(sn, null, null, false, a.Adaylar.Select(x => x.Ad).ToList(), "", false, null, "personel.sigorta");
        }
        var (id, ad) = a.Adaylar[0];

        // A change is staged only when both a write verb and a status are present. A status
        // without a verb, or a verb without one, falls through to the read-only report below.
        if (yaz && durum is { } yeni)
        {
            if (!Yetkili("personel", "personel.yaz")) return Yetkisiz("personel.sigorta.yaz");
            var per = Db.Personeller.AsNoTracking().First(x => x.Id == id);
            if (per.SigortaDurumu == yeni)
                return new AsistanYanit($"{ad} zaten \"{PersonelServisi.SigortaMetni(yeni)}\" olarak işaretli; değişiklik yok.", null, null, false, null, "", false, null, "personel.sigorta.yaz");
            // An SGK entry date is parsed only for Yapildi, with Bugun as the reference date;
            // other statuses store no date.
            var tarih = yeni == SigortaDurumu.Yapildi ? TarihBul(k, Bugun) : null;
            var onay = $"{ad}: sigorta durumu \"{PersonelServisi.SigortaMetni(per.SigortaDurumu)}\" → \"{PersonelServisi.SigortaMetni(yeni)}\""
                       + (tarih is { } g ? $" (SGK işe giriş tarihi {Tarih.Yaz(g)})" : "");
            // The closure runs later, on confirmation, so it captures id, yeni and tarih now and
            // checks the write permission again at that time.
            B.Bekleyen = new BekleyenIslem("personel.sigorta.yaz", onay, () =>
            {
                if (!Yetkili("personel", "personel.yaz")) throw new IsKuraliHatasi("Personel kaydı yazma yetkiniz yok.");
                new PersonelServisi(Db, O).SigortaYaz(id, yeni, tarih, "MIVODOR AI ile işaretlendi (kullanıcı onayıyla)");
                return $"{ad} için sigorta durumu \"{PersonelServisi.SigortaMetni(yeni)}\" olarak kaydedildi. {SigortaNot}";
            });
            return new AsistanYanit($"{onay}. {SigortaNot} Onaylıyor musunuz?", "personel/liste", id, false, null, "", false, null, "personel.sigorta.yaz");
        }

        if (!Yetkili("personel", "personel.gor")) return Yetkisiz("personel.sigorta");
        var p = Db.Personeller.AsNoTracking().First(x => x.Id == id);
        return new AsistanYanit(
            $"{ad}: {PersonelServisi.SigortaMetni(p.SigortaDurumu)}"
            + (p.SgkGirisTarihi is { } gd ? $", SGK işe giriş tarihi {Tarih.Yaz(gd)}" : "")
            + (p.SigortaAciklama != "" ? $" ({p.SigortaAciklama})" : "")
            + ". " + SigortaNot,
            "personel/liste", id, false, null, "", false, null, "personel.sigorta");
    }

    // ----------------------------------------------------------------- ürünlere özel
    /// <summary>Etkin ürün: açık bir paketin etkin alanı (tek modülse otomatik gelir).</summary>
    public bool KisiselAlan => O.ModulAcik("kisisel") && (O.AktifSistem == "kisisel" || !O.ModulAcik("muhasebe"));
    /// <summary>
    /// Kisisel takes priority, then kurumsal; isletme is the fallback when neither applies.
    /// </summary>
    public string Urun => KisiselAlan ? "kisisel" : O.ModulAcik("kurumsal") ? "kurumsal" : "isletme";

    /// <summary>
    /// Rounds to whole kuruş with midpoint values moving away from zero: 12.345 gives 1234.5, which
    /// becomes 1235.
    /// </summary>
    static long Kurus(decimal d) => (long)Math.Round(d * 100m, MidpointRounding.AwayFromZero);

    internal static long? DuzeltmeTutari(string s)
    {
        var m = DuzeltRx.Match(s);
        if (!m.Success) return null;
        // The amount comes from the first successful capture among groups 2, 3 and 4.
        string raw = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
        // A decimal comma becomes a dot before the invariant parse, so "12,5" gives 1250 kuruş.
        // Zero, negative or unparsable amounts return null.
        if (!decimal.TryParse(raw.Replace(',', '.'), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var v) || v <= 0) return null;
        return Kurus(v);
    }

    AsistanYanit UrunNiyeti(string s, string ham)
    {
        // Hatırlatma üründen bağımsız: kişisel ya da işletme.
        if (Var(s, "hatirlat", "hatirla bana")) return HatirlatmaHazirla(s, ham);
        if (KisiselAlan) return KisiselNiyet(s);
        // Outside the personal area, the corporate handler also receives pending-approval
        // questions when the kurumsal module is closed. Anything else returns null.
        return O.ModulAcik("kurumsal") || Var(s, "onayimi bekleyen", "onay bekleyen", "onaylamam gereken") ? KurumsalNiyet(s) : null;
    }
}
