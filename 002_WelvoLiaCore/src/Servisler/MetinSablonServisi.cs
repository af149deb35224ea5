/*
 * Stores text templates with placeholder keys, keeps a version history of each template body, and
 * fills a template from company data, one selected record (customer account, project or personnel)
 * and values typed at generation time. Liste seeds the built-in templates; Kaydet validates
 * placeholders against Alanlar for the template's subject and adds a version row when the body
 * changes; SurumeDon goes back through Kaydet. Uret runs Doldur, stores the filled text with its
 * SHA-256 hash and an audit entry, then Model turns the text into an output model. The YerTutucu
 * pattern is shared by Kaydet, Doldur and ElleAlanlar, so all three see the same set of keys.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Metin şablonları belge motoru (MIVODOR ONE). Yer tutucu
/// anahtarları firma / cari / proje / personel bilgisinden otomatik
/// dolar; kayıttan dolmayan alanlar üretim anında elle sorulur
/// ({{elle.x}}). Boş bırakılan alan asla sessizce atlanmaz, belirgin
/// işaretlenir ve kullanıcı eksiklik uyarısını görür. Her şablon
/// sürümlenir; her üretilen belge saklanır.</summary>
public sealed class MetinSablonServisi : ServisTemeli
{
    /// <summary>
    /// Model appends this disclaimer as the last paragraph of every output model it builds.
    /// </summary>
    private const string Not = "Bu metin genel bir örnektir; hukuki geçerliliği garanti edilmez. Kullanmadan önce hukuk danışmanınıza kontrol ettirin.";

    public MetinSablonServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Built-in templates. Anahtar is the identity Liste uses to find which ones are missing, and
    /// each Konu is one of Konular. Liste inserts these directly, so they do not go through
    /// Kaydet's checks; each body uses only keys that Alanlar lists for its subject, plus elle.*
    /// keys.
    /// </summary>
    public static readonly (string Anahtar, string Ad, string Konu, string Govde)[] Hazirlar =
    {
        ("teklif-mektubu", "Fiyat teklifi mektubu", "cari", "## Teklif\nSayın {{cari.ad}},\n\n{{elle.konu}} için fiyat teklifimiz aşağıdadır.\n\n{{elle.kalemler}}\n\nToplam: {{elle.toplam}} (KDV {{elle.kdv}})\nTeklif geçerlilik tarihi: {{elle.gecerlilik}}\nÖdeme koşulu: {{elle.odeme}}\n\n{{firma.unvan}}\n{{firma.adres}} · {{firma.telefon}}\n\nİMZA: {{firma.unvan}} | {{cari.ad}} (onay)"),
        ("hizmet-sozlesmesi", "Hizmet sözleşmesi", "cari", "## Taraflar\nBu sözleşme {{bugun}} tarihinde, bir tarafta {{firma.unvan}} ({{firma.adres}}, VKN {{firma.vkn}}) — bundan sonra \"Hizmet veren\" — ile diğer tarafta {{cari.ad}} ({{cari.adres}}, VKN/TCKN {{cari.vkn}}) — bundan sonra \"Müşteri\" — arasında yapılmıştır.\n\n## Konu\n{{elle.hizmet}}\n\n## Süre\nSözleşme {{elle.baslangic}} tarihinde başlar, {{elle.bitis}} tarihinde sona erer.\n\n## Bedel ve ödeme\nHizmet bedeli {{elle.bedel}}'dir. Ödeme koşulu: {{elle.odeme}}.\n\n## Yükümlülükler\nHizmet veren hizmeti özenle ve zamanında yerine getirir. Müşteri hizmetin yapılabilmesi için gerekli bilgi ve erişimi sağlar.\n\n## Fesih\nTaraflardan biri {{elle.fesih_gun}} gün önceden yazılı bildirimle sözleşmeyi feshedebilir.\n\n## Uyuşmazlık\nUyuşmazlıklarda {{elle.mahkeme}} mahkemeleri ve icra daireleri yetkilidir.\n\nİMZA: {{firma.unvan}} | {{cari.ad}}"),
        ("teslim-tutanagi", "Teslim tutanağı", "cari", "## Teslim tutanağı\nAşağıda belirtilen mal / iş {{elle.tarih}} tarihinde {{firma.unvan}} tarafından {{cari.ad}}'a eksiksiz ve sağlam olarak teslim edilmiştir.\n\nTeslim edilen: {{elle.teslim_edilen}}\nTeslim yeri: {{elle.yer}}\nNotlar: {{elle.not}}\n\nİMZA: Teslim eden ({{firma.unvan}}) | Teslim alan ({{cari.ad}})"),
        ("odeme-plani", "Ödeme planı", "cari", "## Ödeme planı\n{{cari.ad}} ile {{firma.unvan}} arasında {{elle.konu}} için ödemeler aşağıdaki plana göre yapılacaktır.\n\n{{elle.taksitler}}\n\nCari bakiye (bugün): {{cari.bakiye}}\nGecikmede: {{elle.gecikme}}\n\nİMZA: {{firma.unvan}} | {{cari.ad}}"),
        ("servis-raporu", "Servis raporu", "cari", "## Servis raporu\nMüşteri: {{cari.ad}} · {{cari.telefon}}\nTarih: {{elle.tarih}}\nCihaz / sistem: {{elle.cihaz}}\n\n## Arıza / talep\n{{elle.ariza}}\n\n## Yapılan işlem\n{{elle.yapilan}}\n\n## Kullanılan malzeme\n{{elle.malzeme}}\n\nSonuç: {{elle.sonuc}}\n\nİMZA: Servis ({{firma.unvan}}) | Müşteri ({{cari.ad}})"),
        ("is-bitirme", "İş bitirme / kabul tutanağı", "proje", "## İş bitirme tutanağı\nProje: {{proje.ad}} ({{proje.kod}})\nAdres: {{proje.adres}}\nBaşlangıç: {{proje.baslangic}} · Bitiş: {{elle.bitis}}\n\n{{proje.ad}} kapsamındaki işler {{elle.bitis}} tarihi itibarıyla tamamlanmış, yerinde birlikte incelenmiş ve {{elle.sonuc}} kabul edilmiştir.\n\nEksik / kusur listesi: {{elle.eksikler}}\n\nİMZA: Yüklenici ({{firma.unvan}}) | İş sahibi ({{elle.is_sahibi}})"),
        ("gorevlendirme", "Personel görevlendirme yazısı", "personel", "## Görevlendirme\nSayın {{personel.ad}},\n\n{{elle.baslangic}} tarihinden itibaren {{elle.gorev_yeri}} biriminde / şantiyesinde {{personel.gorev}} olarak görevlendirildiniz.\n\nGörev tanımı: {{elle.gorev_tanimi}}\nÇalışma saatleri: {{elle.saatler}}\n\nİşe giriş tarihiniz: {{personel.giris}}\n\n{{firma.unvan}}\n\nİMZA: İşveren ({{firma.unvan}}) | Personel ({{personel.ad}}) — tebellüğ ettim"),
    };

    /// <summary>
    /// The subjects Kaydet accepts. "genel" adds no record fields in Doldur, and Uret lets it run
    /// without a record id.
    /// </summary>
    public static readonly (string Konu, string Aciklama)[] Konular =
        { ("cari", "Müşteri / tedarikçi"), ("proje", "Proje / şantiye"), ("personel", "Personel"), ("genel", "Genel (kayıt seçilmez)") };

    /// <summary>Yazılabilir kurulumda eksik hazır şablonları ekler; salt okunur hesaba ellenmez.</summary>
    public List<MetinSablonu> Liste()
    {
        O.Genel("rapor.gor");
        // Seeding happens only when both conditions hold; otherwise the stored templates are
        // returned unchanged.
        if (O.Lisans.Yazilabilir && O.Var("ayar.yonet"))
        {
            // Rows with an empty key are excluded so they never match a built-in key. Kaydet never
            // changes Anahtar, so an edited or renamed built-in keeps its key and is not seeded
            // again.
            var var_ = Db.MetinSablonlari.AsNoTracking().Select(x => x.Anahtar).Where(x => x != "").ToHashSet();
            var eksik = Hazirlar.Where(h => !var_.Contains(h.Anahtar)).ToList();
            if (eksik.Count > 0) Db.Islem(() =>
            {
                foreach (var h in eksik)
                {
                    var s = Db.MetinSablonlari.Add(new MetinSablonu { Anahtar = h.Anahtar, Ad = h.Ad, Konu = h.Konu, Govde = h.Govde, Surum = 1 }).Entity;
                    // Saved before the version row is added so that s.Id holds the generated key.
                    Db.SaveChanges();
                    // The history starts at version 1 with the seeded body, matching the
                    // template's own Surum.
                    Db.MetinSablonSurumleri.Add(new MetinSablonSurumu { SablonId = s.Id, Surum = 1, Govde = h.Govde, Zaman = Simdi, Kaydeden = "MIVODOR ONE (hazır şablon)" });
                }
            });
        }
        // Inactive templates are included, sorted by name.
        return Db.MetinSablonlari.AsNoTracking().OrderBy(x => x.Ad).ToList();
    }

    public List<MetinSablonSurumu> Surumler(int sablonId)
    {
        O.Genel("rapor.gor");
        // Newest version first.
        return Db.MetinSablonSurumleri.AsNoTracking().Where(x => x.SablonId == sablonId).OrderByDescending(x => x.Surum).ToList();
    }

    public MetinSablonu Kaydet(MetinSablonu g)
    {
        O.GenelYaz("ayar.yonet");
        var ad = Temiz(g.Ad, 120);
        if (ad.Length < 2) throw Hata("Şablon adını yazın.");
        if (!Konular.Any(k => k.Konu == g.Konu)) throw Hata("Şablonun konusunu seçin.");
        // Carriage returns are removed and the body is trimmed before the length checks, so a CRLF
        // body and the same LF body compare equal at the change test below.
        var govde = (g.Govde ?? "").Replace("\r", "").Trim();
        if (govde.Length < 10) throw Hata("Şablon metni çok kısa.");
        if (govde.Length > 40_000) throw Hata("Şablon metni en çok 40.000 karakter olabilir.");
        var gecerli = Alanlar(g.Konu).Select(x => x.Anahtar).ToHashSet();
        // Keys starting with "elle." are always accepted; any other key must be listed by Alanlar
        // for this subject. Example: a "proje" template containing {{cari.ad}} is rejected with
        // "{{cari.ad}}" in the message. Brace text the pattern does not match, such as an
        // uppercase key, is not checked and stays as written.
        var bilinmez = YerTutucu.Matches(govde).Select(m => m.Groups[1].Value).Where(x => !x.StartsWith("elle.") && !gecerli.Contains(x)).Distinct().ToList();
        if (bilinmez.Count > 0) throw Hata("Bu konuda olmayan alan: " + string.Join(", ", bilinmez.Select(x => "{{" + x + "}}")) + ". Kullanılabilir alanlar listesine bakın.");
        return Db.Islem(() =>
        {
            // A new template starts at Surum 0, so the increment below makes its first version 1.
            var s = g.Id == 0 ? Db.MetinSablonlari.Add(new MetinSablonu { Surum = 0 }).Entity : Bul<MetinSablonu>(g.Id, "Şablon");
            // For a new row, g.Id == 0 forces a version even though the body comparison would also
            // differ.
            var metinDegisti = s.Govde != govde || g.Id == 0;
            s.Ad = ad; s.Konu = g.Konu; s.Aktif = g.Aktif;
            // Sürüm yalnız metin değişince artar; sade etiket güncellemezi
            // de yeni sürüm sayılmasın diye (sürüm geçmişi anlamlı kalsın).
            if (metinDegisti) { s.Govde = govde; s.Surum++; }
            Db.SaveChanges();
            // Runs after SaveChanges so a new template already has its Id.
            if (metinDegisti) Db.MetinSablonSurumleri.Add(new MetinSablonSurumu { SablonId = s.Id, Surum = s.Surum, Govde = govde, Zaman = Simdi, Kaydeden = O.Kullanici.AdSoyad });
            return s;
        });
    }

    /// <summary>Seçilen eski sürümün metni yeni sürüm olarak kaydedilir;
    /// geçmiş silinmez.</summary>
    public MetinSablonu SurumeDon(int sablonId, int surum)
    {
        var s = Bul<MetinSablonu>(sablonId, "Şablon");
        var eski = Db.MetinSablonSurumleri.AsNoTracking().FirstOrDefault(x => x.SablonId == sablonId && x.Surum == surum) ?? throw Hata("Sürüm bulunamadı.");
        // The old body goes through Kaydet, so it is validated against the current subject and
        // becomes a new version. Example: at version 5, returning to 2 creates version 6 with
        // version 2's text. If that text equals the current body, no version is added.
        return Kaydet(new MetinSablonu { Id = s.Id, Ad = s.Ad, Konu = s.Konu, Govde = eski.Govde, Aktif = s.Aktif });
    }

    /// <summary>Şablonu doldurur. Eksik alanlar
    /// sessizce atlanmaz: "……………" işareti + uyarı listesi.</summary>
    public (string Metin, List<string> Eksik) Doldur(MetinSablonu s, int? kayitId, IReadOnlyDictionary<string, string> elle)
    {
        var deger = new Dictionary<string, string>();
        // With no company row, every company field becomes empty and is reported as missing during
        // replacement.
        var firma = Db.Firma.AsNoTracking().FirstOrDefault();
        // The legal title falls back to Ad when Unvan is null or empty.
        deger["firma.unvan"] = firma?.Unvan is { Length: > 0 } ? firma.Unvan : (firma?.Ad ?? "");
        deger["firma.adres"] = firma?.Adres ?? "";
        deger["firma.telefon"] = firma?.Telefon ?? "";
        deger["firma.vkn"] = firma?.VergiNo ?? "";
        deger["firma.vergidairesi"] = firma?.VergiDairesi ?? "";
        deger["bugun"] = Tarih.Yaz(Bugun);
        // "genel" and any other subject add no record fields, so record keys in such a body are
        // reported as missing.
        switch (s.Konu)
        {
            case "cari":
                O.Gor("muhasebe", "muhasebe.gor");
                var c = Bul<Cari>(kayitId, "Cari");
                deger["cari.ad"] = c.Ad; deger["cari.adres"] = c.Adres; deger["cari.telefon"] = c.Telefon; deger["cari.vkn"] = c.VergiNo;
                // The balance is computed through MuhasebeServisi for this account and formatted
                // with Para.Yaz.
                deger["cari.vergidairesi"] = c.VergiDairesi; deger["cari.bakiye"] = Para.Yaz(new MuhasebeServisi(Db, O).CariBakiye(c.Id));
                break;
            case "proje":
                O.Gor("santiye", "santiye.gor");
                var y = Bul<Santiye>(kayitId, "Proje / şantiye");
                deger["proje.ad"] = y.Ad; deger["proje.kod"] = y.Kod; deger["proje.adres"] = y.Adres;
                deger["proje.baslangic"] = y.Baslangic is { } b1 ? Tarih.Yaz(b1) : "";
                break;
            case "personel":
                O.Gor("personel", "personel.gor");
                var p = Bul<Personel>(kayitId, "Personel");
                deger["personel.ad"] = p.AdSoyad; deger["personel.gorev"] = p.Gorev; deger["personel.departman"] = p.Departman;
                deger["personel.giris"] = p.GirisTarihi is { } b2 ? Tarih.Yaz(b2) : "";
                break;
        }
        // Typed values arrive keyed without the prefix (the form ElleAlanlar returns). The "elle."
        // prefix keeps them from overwriting company or record fields.
        foreach (var (a, d) in elle) deger["elle." + a] = Temiz(d, 4000);
        var eksik = new List<string>();
        // Each placeholder is replaced with its trimmed value. A blank or whitespace-only value
        // becomes the visible marker, and the key is added to eksik once, in order of first
        // appearance. Example: an empty {{cari.telefon}} used twice yields two markers and one
        // list entry.
        var metin = YerTutucu.Replace(s.Govde, m =>
        {
            var a = m.Groups[1].Value;
            if (deger.TryGetValue(a, out var v) && v.Trim().Length > 0) return v.Trim();
            if (!eksik.Contains(a)) eksik.Add(a);
            return "……………";
        });
        return (metin, eksik);
    }

    /// <summary>Konuya göre kullanılabilir yer tutucu alanları.</summary>
    public static IReadOnlyList<(string Anahtar, string Aciklama)> Alanlar(string konu)
    {
        // Company fields and "bugun" are offered for every subject. The subject-specific fields
        // added below must stay in step with the keys Doldur fills.
        var a = new List<(string, string)> { ("firma.unvan", "Firma unvanı"), ("firma.adres", "Firma adresi"), ("firma.telefon", "Firma telefonu"), ("firma.vkn", "Firma VKN"), ("firma.vergidairesi", "Firma vergi dairesi"), ("bugun", "Bugünün tarihi") };
        if (konu == "cari") a.AddRange(new (string, string)[] { ("cari.ad", "Cari adı"), ("cari.adres", "Cari adresi"), ("cari.telefon", "Cari telefonu"), ("cari.vkn", "Cari VKN/TCKN"), ("cari.vergidairesi", "Cari vergi dairesi"), ("cari.bakiye", "Cari bakiye") });
        if (konu == "proje") a.AddRange(new (string, string)[] { ("proje.ad", "Proje adı"), ("proje.kod", "Proje kodu"), ("proje.adres", "Proje adresi"), ("proje.baslangic", "Başlangıç tarihi") });
        if (konu == "personel") a.AddRange(new (string, string)[] { ("personel.ad", "Ad soyad"), ("personel.gorev", "Görev"), ("personel.departman", "Departman"), ("personel.giris", "İşe giriş tarihi") });
        // A help entry for the list shown to the user. Kaydet accepts elle.* keys by their prefix,
        // not through this entry.
        a.Add(("elle.<ad>", "Üretirken sorulan serbest alan (ör. {{elle.bedel}})"));
        return a;
    }

    /// <summary>Metindeki elle.x alanları (yalnız bunlar üretim anında
    /// sorulur; diğerleri kayıttan gelir ya da eksik uyarısı alır).</summary>
    public static List<string> ElleAlanlar(string govde) =>
        YerTutucu.Matches(govde).Select(m => m.Groups[1].Value).Where(x => x.StartsWith("elle.")).Select(x => x[5..]).Distinct().ToList();

    /// <summary>Üret: doldur + sakla + sha256 mührü. Dolmayan alanlar
    /// belgede "……………" olarak kalır ve işlem kaydına eklenir; sessiz
    /// geçiş yok.</summary>
    public (CiktiModeli Model, UretilenMetinBelgesi Tutanak, List<string> Eksik) Uret(int sablonId, int? kayitId, IReadOnlyDictionary<string, string> elle)
    {
        O.GenelYaz("disa.aktar");
        // Only active templates can be used to generate documents.
        var s = Db.MetinSablonlari.AsNoTracking().FirstOrDefault(x => x.Id == sablonId && x.Aktif) ?? throw Hata("Şablon bulunamadı ya da kapalı.");
        // Every subject except "genel" needs a record id, because Doldur looks that record up.
        if (s.Konu != "genel" && kayitId is null) throw Hata("Bu şablon için bir kayıt seçin.");
        var (metin, eksik) = Doldur(s, kayitId, elle);
        // Assigned from the transaction's return value, so the id can be used after the
        // transaction.
        UretilenMetinBelgesi b = null!;
        b = Db.Islem(() =>
        {
            // Surum records which template version produced the text. The hash is the lowercase
            // hex of the UTF-8 bytes of the filled text, markers included, so it matches the
            // stored Metin exactly.
            var tk = Db.UretilenMetinBelgeleri.Add(new UretilenMetinBelgesi
            {
                SablonId = s.Id, Surum = s.Surum, Konu = s.Konu, KayitId = kayitId, Baslik = s.Ad, Metin = metin,
                Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(metin))).ToLowerInvariant(),
                Zaman = Simdi, Olusturan = O.Kullanici.AdSoyad,
            }).Entity;
            // Saved first so tk.Id exists for the audit entry.
            Db.SaveChanges();
            // Example audit text: "Hizmet sözleşmesi (sürüm 3) · cari #42 · boş alan: elle.bedel".
            Db.Kaydet("sablon.uret", "UretilenMetinBelgesi", tk.Id.ToString(), $"{s.Ad} (sürüm {s.Surum})" + (kayitId is { } ki ? $" · {s.Konu} #{ki}" : "") + (eksik.Count > 0 ? " · boş alan: " + string.Join(", ", eksik) : ""));
            return tk;
        });
        // The output model is numbered with the stored document's id.
        return (Model(s.Ad, metin, b.Id.ToString()), b, eksik);
    }

    /// <summary>Serbest metni belge modeline çevirir. "## " başlığı bölüm,
    /// "İMZA:" satırı imza alanı, boş satır paragraf ayırıcı; başka hiçbir
    /// biçimleme yok (HTML çalıştırılmaz).</summary>
    public static CiktiModeli Model(string baslik, string metin, string no)
    {
        var m = new CiktiModeli { Tur = "sozlesme", Baslik = baslik, No = no };
        var imza = new List<string>();
        // Blocks are split on blank lines, including lines that hold only whitespace. Each block
        // yields its own paragraphs.
        foreach (var blok in Regex.Split(metin.Replace("\r", ""), @"\n\s*\n"))
        {
            var satirlar = blok.Split('\n').ToList();
            var govde = new List<string>();
            foreach (var satir in satirlar)
            {
                if (satir.StartsWith("## "))
                {
                    // Pending lines are flushed before the heading, so text keeps its order
                    // relative to sections.
                    if (govde.Count > 0) { m.Paragraf(string.Join("\n", govde), false, false); govde.Clear(); }
                    m.Bolum(satir[3..].Trim());
                }
                else if (satir.StartsWith("İMZA:", StringComparison.Ordinal))
                    imza.AddRange(satir[5..].Split('|').Select(x => x.Trim()).Where(x => x.Length > 0));
                else govde.Add(satir);
            }
            if (govde.Count > 0) m.Paragraf(string.Join("\n", govde), false, false);
        }
        // No signature block is added when the text has no İMZA line.
        if (imza.Count > 0) m.Imzalar(imza.ToArray());
        m.Paragraf(Not, false, true);
        return m;
    }

    /// <summary>Son üretilen belgeler (en çok 200), istenirse tek şablona göre.</summary>
    public List<UretilenMetinBelgesi> Uretilenler(int? sablonId = null)
    {
        O.Genel("rapor.gor");
        // Ordered by Id, newest first, and capped at 200. A null sablonId returns documents from
        // all templates.
        return Db.UretilenMetinBelgeleri.AsNoTracking().Where(x => sablonId == null || x.SablonId == sablonId).OrderByDescending(x => x.Id).Take(200).ToList();
    }

    /// <summary>
    /// A key is lowercase letters or underscores with an optional single dotted segment of
    /// lowercase letters, digits or underscores. Spaces inside the braces are allowed, so "{{
    /// cari.ad }}" yields "cari.ad", while a key with two dots does not match.
    /// </summary>
    private static readonly Regex YerTutucu = new(@"\{\{\s*([a-z_]+(?:\.[a-z0-9_]+)?)\s*\}\}");
}
