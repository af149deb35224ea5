/*
 * Keeps the machine inventory and tracks who holds each machine, where it is, and what state it is
 * in. Every operation that changes a machine updates the Makine row and adds a MakineHareket
 * through HareketYaz, so ZamanCizelgesi can list the machine's history in time order. Custody is
 * stored as Zimmet legs, and a leg whose Bitis is null is open, meaning the machine is currently
 * out. Teslim opens legs, Devir closes one leg and opens the next, and Iade closes legs. Each of
 * these three creates a TeslimFisi slip whose Id is stored on the legs and on the movements. The
 * list methods turn legs into display rows by matching them against name dictionaries loaded into
 * memory.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using QRCoder;

namespace WelvoLia.Core.Servisler;

/// <summary>Makine envanteri, konum, teslim ve zimmet hareketleri.</summary>
public sealed class MakineServisi : ServisTemeli
{
    /// <summary>
    /// Bul strips this prefix without regard to case, so any text built by QrIcerik leads back to
    /// the same machine.
    /// </summary>
    public const string QrOnEk = "MIVODOR-MKN:";

    public MakineServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Any status not listed here, including Hurda, falls through to the last label, so a newly
    /// added enum member would also be shown as scrapped.
    /// </summary>
    public static string DurumAd(MakineDurumu d) => d switch
    {
        MakineDurumu.Depoda => "Depoda",
        MakineDurumu.Personelde => "Personelde",
        MakineDurumu.Santiyede => "Şantiyede",
        MakineDurumu.Atolyede => "Atölyede",
        MakineDurumu.Bakimda => "Bakımda",
        MakineDurumu.Arizali => "Arızalı",
        MakineDurumu.Kayip => "Kayıp",
        _ => "Hurdaya ayrıldı"
    };

    /// <summary>
    /// Duzeltme and any type not listed fall through to the correction label.
    /// </summary>
    public static string TurAd(MakineHareketTuru t) => t switch
    {
        MakineHareketTuru.Kayit => "Envantere kayıt",
        MakineHareketTuru.Cikis => "Teslim (çıkış)",
        MakineHareketTuru.Devir => "Devir",
        MakineHareketTuru.Iade => "İade",
        MakineHareketTuru.BakimaGonderildi => "Bakıma / servise gönderildi",
        MakineHareketTuru.BakimdanDondu => "Servisten döndü",
        MakineHareketTuru.KonumDegisti => "Konum değişti",
        MakineHareketTuru.DurumDegisti => "Durum değişti",
        _ => "Düzeltme kaydı"
    };

    /// <summary>
    /// A null id gives an empty string, and an id with no matching row gives "?". The result is
    /// only used as text in movements and error messages.
    /// </summary>
    private string PersonelAd(int? id) => id is null
        ? ""
        : Db.Personeller.AsNoTracking().Where(x => x.Id == id).Select(x => x.AdSoyad).FirstOrDefault() ?? "?";

    /// <summary>
    /// This follows the same rules as PersonelAd: a null id gives an empty string and an unknown id
    /// gives "?".
    /// </summary>
    private string KonumAd(int? id) => id is null
        ? ""
        : Db.MakineKonumlari.AsNoTracking().Where(x => x.Id == id).Select(x => x.Ad).FirstOrDefault() ?? "?";

    /// <summary>
    /// The movement is only added to the context and is not saved here, so the caller must save
    /// afterwards. Olusturan is always the name of the current user.
    /// </summary>
    private void HareketYaz(Makine m, MakineHareketTuru tur, DateTime zaman, string kimden = "", string kime = "",
        int? konumdan = null, int? konuma = null, string durum = "", string aciklama = "",
        int? zimmet = null, int? fis = null)
    {
        // Only Aciklama is passed through Temiz here, with a 500 limit. The other text values are
        // stored as the caller built them.
        Db.MakineHareketleri.Add(new MakineHareket
        {
            MakineId = m.Id, Zaman = zaman, Tur = tur,
            Kimden = kimden, Kime = kime,
            KonumdanId = konumdan, KonumaId = konuma,
            Durum = durum, Aciklama = Temiz(aciklama, 500),
            ZimmetId = zimmet, TeslimFisiId = fis,
            Olusturan = O.Kullanici.AdSoyad
        });
    }

    /// <summary>Konum yaz.</summary>
    public MakineKonum KonumKaydet(MakineKonum k)
    {
        O.Yaz("makine", "makine.yaz");
        if (string.IsNullOrWhiteSpace(k.Ad)) throw Hata("Konum adını yazın.");
        // An Id of 0 creates a new location. Any other Id edits the existing row that Bul loads.
        MakineKonum kon = k.Id == 0 ? Db.MakineKonumlari.Add(new MakineKonum()).Entity : Bul<MakineKonum>(k.Id, "Konum");
        kon.Ad = Temiz(k.Ad, 120);
        kon.Tur = k.Tur;
        kon.Aktif = k.Aktif;
        // SantiyeId is set only when the location is created, so an edit can never move a location
        // to a different site.
        if (k.Id == 0) kon.SantiyeId = k.SantiyeId;
        Db.SaveChanges();
        return kon;
    }

    /// <summary>MK-xxxxxx üretir (ön eki Ayarlar&apos;dan).</summary>
    private string YeniEnvanterNo()
    {
        // AyarAl is given "MK" as its fallback prefix.
        string onek = Db.AyarAl("envanter_onek", "MK");
        var sayac = Db.Ayarlar.FirstOrDefault(x => x.Anahtar == "sayac:envanter");
        // The candidate is the stored counter plus one, or 1 when the counter row is missing. For
        // example, a stored "41" gives n = 42. int.Parse throws if the stored value is not an
        // integer.
        int n = sayac is null ? 1 : int.Parse(sayac.Deger) + 1;
        if (sayac is null) Db.Ayarlar.Add(new Ayar { Anahtar = "sayac:envanter", Deger = "1" });
        else sayac.Deger = n.ToString();
        string no;
        // The loop skips numbers that are already used, for example ones typed in by hand. If
        // MK-000042 exists, it tries MK-000043. The 000000 format pads to six digits, and larger
        // numbers simply print more digits.
        do
        {
            no = $"{onek}-{n:000000}";
            n++;
        } while (Db.Makineler.Any(x => x.EnvanterNo == no));
        return no;
    }

    public Makine MakineKaydet(Makine m)
    {
        O.Yaz("makine", "makine.yaz");
        if (string.IsNullOrWhiteSpace(m.Ad)) throw Hata("Makine adını yazın.");
        return Db.Islem(() =>
        {
            // A new machine always starts as Depoda. Durum is never copied from the input, so only
            // the custody, maintenance and status operations below can change it.
            bool yeni = m.Id == 0;
            Makine x = yeni ? Db.Makineler.Add(new Makine { Durum = MakineDurumu.Depoda }).Entity : Bul<Makine>(m.Id, "Makine");
            // The number is uppercased because Bul uppercases its input before comparing. A blank
            // number is generated for a new machine and kept unchanged for an existing one.
            string no = Temiz(m.EnvanterNo, 40).ToUpperInvariant();
            if (no.Length == 0) no = yeni ? YeniEnvanterNo() : x.EnvanterNo;
            // The uniqueness check leaves out the machine itself, so saving an existing machine
            // with its own number passes.
            if (Db.Makineler.Any(y => y.EnvanterNo == no && y.Id != x.Id))
                throw Hata("Bu envanter numarası başka bir makinede kayıtlı.");
            x.EnvanterNo = no;
            x.Ad = Temiz(m.Ad, 160);
            x.Marka = Temiz(m.Marka, 80); x.Model = Temiz(m.Model, 80); x.SeriNo = Temiz(m.SeriNo, 80);
            x.Kategori = Temiz(m.Kategori, 80); x.SatinAlmaTarihi = m.SatinAlmaTarihi;
            // A negative purchase price is stored as 0.
            x.AlisFiyatKurus = Math.Max(0, m.AlisFiyatKurus); x.FaturaBelgeId = m.FaturaBelgeId;
            x.GarantiBitis = m.GarantiBitis; x.SonBakim = m.SonBakim; x.SonrakiBakim = m.SonrakiBakim;
            x.FotoYollari = Temiz(m.FotoYollari, 4000); x.Aksesuarlar = Temiz(m.Aksesuarlar, 1000);
            x.Aciklama = Temiz(m.Aciklama, 2000); x.Aktif = m.Aktif;
            if (yeni)
            {
                // If no location is given, the first active depot by lowest Id is used. If no
                // active depot exists, KonumId stays null.
                x.KonumId = m.KonumId ?? Db.MakineKonumlari.Where(k => k.Aktif && k.Tur == KonumTuru.Depo).OrderBy(k => k.Id).Select(k => (int?)k.Id).FirstOrDefault();
                // Saving first makes EF Core fill in x.Id, and HareketYaz copies that Id into
                // MakineId. The registration movement itself is still unsaved after this call.
                Db.SaveChanges();
                HareketYaz(x, MakineHareketTuru.Kayit, Simdi, konuma: x.KonumId, durum: DurumAd(x.Durum), aciklama: "Envantere eklendi");
            }
            return x;
        });
    }

    /// <summary>Envanter numarası ya da QR içeriği (&quot;MIVODOR-MKN:&quot;) ile bulur.</summary>
    public Makine Bul(string envanterNoVeyaQr)
    {
        O.Gor("makine", "makine.gor");
        // A null input becomes an empty string, which simply finds no machine.
        string s = (envanterNoVeyaQr ?? "").Trim();
        // A scanned label has the prefix in front of the inventory number, and removing it leaves
        // the bare number. Uppercasing then lets lower-case input match.
        if (s.StartsWith(QrOnEk, StringComparison.OrdinalIgnoreCase)) s = s[QrOnEk.Length..];
        s = s.ToUpperInvariant();
        // The row is read without tracking, so changes made to the returned object are not saved
        // by a later SaveChanges.
        return Db.Makineler.AsNoTracking().FirstOrDefault(x => x.EnvanterNo == s)
            ?? throw Hata($"\"{s}\" envanter numaralı makine bulunamadı.");
    }

    public static string QrIcerik(Makine m) => QrOnEk + m.EnvanterNo;

    /// <summary>Etiket için QR PNG.</summary>
    public static byte[] QrPng(string icerik, int piksel = 12)
    {
        // The code uses QRCoder with error correction level Q, which can recover about a quarter
        // of damaged codewords. piksel is the pixel size of one module, and the quiet zone border
        // is drawn.
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(icerik, QRCodeGenerator.ECCLevel.Q, forceUtf8: false);
        return new PngByteQRCode(data).GetGraphic(piksel, drawQuietZones: true);
    }

    // ------------------------------------------------------------------
    // Zimmet hareketleri: bir işlem = bir hareket belgesi + seçilen her
    // makine için bir zimmet bacağı + envanter hareket kaydı. Kim + ne + ne
    // zaman + nereden + nereye zincirde birleşir.
    // ------------------------------------------------------------------

    private static readonly MakineDurumu[] VerilemezDurumlar =
        { MakineDurumu.Bakimda, MakineDurumu.Arizali, MakineDurumu.Kayip, MakineDurumu.Hurda };

    /// <summary>Personel / şantiyeye zimmetle teslim. Şantiye girilirse makine şantiye konumuna gider.</summary>
    public TeslimFisi Teslim(TeslimGirdi g)
    {
        O.Yaz("makine", "makine.yaz");
        // A list with duplicates is rejected outright, while Iade quietly removes duplicates with
        // Distinct.
        if (g.MakineIdler.Count == 0) throw Hata("En az bir makine seçin.");
        if (g.MakineIdler.Distinct().Count() != g.MakineIdler.Count) throw Hata("Aynı makine listede iki kez var.");
        if (string.IsNullOrWhiteSpace(g.TeslimEden)) throw Hata("Teslim eden (depo sorumlusu) yazın.");
        DateTime zaman = g.Zaman ?? Simdi;
        // The expected return date may be the same day as the handover but not an earlier one.
        if (g.BeklenenIade is DateOnly bi && bi < DateOnly.FromDateTime(zaman))
            throw Hata("Beklenen iade tarihi teslimden önce olamaz.");
        return Db.Islem(() =>
        {
            var personel = Bul<Personel>(g.PersonelId, "Teslim alan personel");
            if (personel.Durum == PersonelDurumu.Ayrildi)
                throw Hata($"{personel.AdSoyad} işten ayrılmış; makine teslim edilemez.");
            // An explicit HedefKonumId takes priority. Otherwise the site's machine location is
            // used, and if there is neither, hedef stays null.
            int? hedef = g.HedefKonumId;
            if (g.SantiyeId is int sid)
            {
                var sant = Bul<Santiye>(sid, "Şantiye");
                hedef ??= sant.MakineKonumId;
            }
            // One slip is created per call, however many machines are handed over. TeslimAlan is
            // taken from the personnel record rather than typed in.
            var fis = Db.TeslimFisleri.Add(new TeslimFisi
            {
                No = Db.SiradakiNo("TS"), Tur = "Cikis", Zaman = zaman,
                PersonelId = personel.Id, TeslimEden = Temiz(g.TeslimEden, 120), TeslimAlan = personel.AdSoyad,
                KonumId = hedef, Aciklama = Temiz(g.Aciklama, 500), Olusturan = O.Kullanici.AdSoyad
            }).Entity;
            Db.SaveChanges(); // fiş id için

            // Each machine is checked inside the loop. An error on a later machine is therefore
            // raised after earlier machines have already had their legs and movements added.
            foreach (int mid in g.MakineIdler)
            {
                var m = Bul<Makine>(mid, "Makine");
                if (!m.Aktif) throw Hata($"{m.EnvanterNo} pasif.");
                if (VerilemezDurumlar.Contains(m.Durum))
                    throw Hata($"{m.EnvanterNo} {m.Ad} şu an \"{DurumAd(m.Durum)}\"; zimmete verilemez.");
                // A machine may have at most one open leg. The error message names the current
                // holder, so the user knows whether to take a return or do a transfer.
                var acik = Db.Zimmetler.AsNoTracking().FirstOrDefault(z => z.MakineId == m.Id && z.Bitis == null);
                if (acik is not null)
                    throw Hata($"{m.EnvanterNo} {m.Ad} zaten {PersonelAd(acik.PersonelId)} üzerinde. Önce iade alın ya da devir yapın.");

                // The exit location is the explicit CikisKonumId if given, otherwise the machine's
                // current location.
                int? cikisKonum = g.CikisKonumId ?? m.KonumId;
                // If the condition text is blank after Temiz, the leg records "Sağlam".
                var bacak = Db.Zimmetler.Add(new Zimmet
                {
                    MakineId = m.Id, PersonelId = personel.Id, TeslimFisiId = fis.Id,
                    Baslangic = zaman, TeslimEden = fis.TeslimEden,
                    CikisKonumId = cikisKonum, HedefKonumId = hedef, SantiyeId = g.SantiyeId,
                    BeklenenIade = g.BeklenenIade,
                    TeslimDurumu = Temiz(g.Durum, 60) is { Length: > 0 } ds ? ds : "Sağlam",
                    Aciklama = Temiz(g.Aciklama, 500),
                    TeslimOnayi = g.TeslimOnayi
                }).Entity;
                Db.SaveChanges(); // zimmet id

                m.SorumluPersonelId = personel.Id;
                // With no target, the machine keeps its previous location. The status is Santiyede
                // when a site was given and Personelde otherwise.
                m.KonumId = hedef ?? m.KonumId;
                m.Durum = g.SantiyeId is not null ? MakineDurumu.Santiyede : MakineDurumu.Personelde;
                // The description reads "exit → destination". The destination is the site name
                // when a site was given, otherwise the target location's name.
                HareketYaz(m, MakineHareketTuru.Cikis, zaman, fis.TeslimEden, personel.AdSoyad,
                    cikisKonum, hedef, bacak.TeslimDurumu,
                    $"{KonumAd(cikisKonum)} → {(g.SantiyeId is int si2 ? Db.Santiyeler.First(x => x.Id == si2).Ad : KonumAd(hedef))}. {g.Aciklama}",
                    bacak.Id, fis.Id);
            }
            return fis;
        });
    }

    /// <summary>Doğrudan devir: eski sorumludan al, yeniye ver.</summary>
    public Zimmet Devir(DevirGirdi g)
    {
        O.Yaz("makine", "makine.yaz");
        DateTime zaman = g.Zaman ?? Simdi;
        return Db.Islem(() =>
        {
            var m = Bul<Makine>(g.MakineId, "Makine");
            // The open leg is loaded with tracking because it is closed and saved further down.
            var eski = Db.Zimmetler.FirstOrDefault(z => z.MakineId == m.Id && z.Bitis == null)
                ?? throw Hata($"{m.EnvanterNo} kimsede zimmetli değil; devir yerine teslim yapın.");
            if (eski.PersonelId == g.YeniPersonelId)
                throw Hata("Makine zaten bu personelde.");
            if (zaman < eski.Baslangic)
                throw Hata("Devir zamanı, mevcut zimmetin başlangıcından önce olamaz.");
            var yeni = Bul<Personel>(g.YeniPersonelId, "Yeni sorumlu");
            if (yeni.Durum == PersonelDurumu.Ayrildi) throw Hata($"{yeni.AdSoyad} işten ayrılmış.");

            // The previous holder's name is recorded as the giver on the slip, on both legs and on
            // the movement.
            string eskiAd = PersonelAd(eski.PersonelId);
            // Devir için devir fişi
            var fis = Db.TeslimFisleri.Add(new TeslimFisi
            {
                No = Db.SiradakiNo("TS"), Tur = "Devir", Zaman = zaman,
                PersonelId = yeni.Id, TeslimEden = eskiAd, TeslimAlan = yeni.AdSoyad,
                KonumId = g.HedefKonumId ?? eski.HedefKonumId, Aciklama = Temiz(g.Aciklama, 500),
                Olusturan = O.Kullanici.AdSoyad
            }).Entity;
            Db.SaveChanges();

            // Eski bacağı kapat
            eski.Bitis = zaman;
            eski.BitisTuru = "Devir";
            eski.BitisFisiId = fis.Id;
            eski.IadeGetiren = eskiAd;
            eski.IadeTeslimAlan = yeni.AdSoyad;
            eski.IadeDurumu = Temiz(g.Durum, 60);
            Db.SaveChanges();

            // The site carries over from the old leg unless a new one is given.
            int? sid = g.SantiyeId ?? eski.SantiyeId;
            // The target is chosen in order: the explicit HedefKonumId, then the site's machine
            // location, then the old leg's target. For example, with no HedefKonumId and a site
            // whose MakineKonumId is null, it falls back to eski.HedefKonumId.
            int? hedef = g.HedefKonumId ?? (sid is int s ? Db.Santiyeler.Where(y => y.Id == s).Select(y => y.MakineKonumId).FirstOrDefault() : null)
                         ?? eski.HedefKonumId;
            // The new leg leaves from wherever the old leg was headed.
            var bacak = Db.Zimmetler.Add(new Zimmet
            {
                MakineId = m.Id, PersonelId = yeni.Id, TeslimFisiId = fis.Id,
                Baslangic = zaman, TeslimEden = eskiAd,
                CikisKonumId = eski.HedefKonumId, HedefKonumId = hedef, SantiyeId = sid,
                BeklenenIade = g.BeklenenIade ?? eski.BeklenenIade,
                TeslimDurumu = Temiz(g.Durum, 60) is { Length: > 0 } ds ? ds : "Sağlam",
                Aciklama = Temiz(g.Aciklama, 500),
                TeslimOnayi = g.TeslimOnayi
            }).Entity;
            Db.SaveChanges();

            m.SorumluPersonelId = yeni.Id;
            m.KonumId = hedef ?? m.KonumId;
            // The status becomes Santiyede whenever a site is in effect, whether it was given now
            // or inherited from the old leg.
            m.Durum = sid is null ? MakineDurumu.Personelde : MakineDurumu.Santiyede;
            HareketYaz(m, MakineHareketTuru.Devir, zaman, eskiAd, yeni.AdSoyad,
                eski.HedefKonumId, hedef, bacak.TeslimDurumu, g.Aciklama, bacak.Id, fis.Id);
            return bacak;
        });
    }

    /// <summary>Makinelerin depoya dönüşü (depo ya da şantiyedeki sahibinden teslim alınır).</summary>
    public TeslimFisi Iade(IadeGirdi g)
    {
        O.Yaz("makine", "makine.yaz");
        if (g.MakineIdler.Count == 0) throw Hata("En az bir makine seçin.");
        if (string.IsNullOrWhiteSpace(g.TeslimAlan)) throw Hata("Teslim alan (depo sorumlusu) yazın.");
        if (string.IsNullOrWhiteSpace(g.Getiren)) throw Hata("Makineyi getiren kişiyi yazın.");
        DateTime zaman = g.Zaman ?? Simdi;
        return Db.Islem(() =>
        {
            var konum = Bul<MakineKonum>(g.IadeKonumId, "İade deposu");
            // The slip's PersonelId is left empty here and filled from the first returned leg.
            // When machines from several holders come back together, the slip names only the first
            // holder.
            var fis = Db.TeslimFisleri.Add(new TeslimFisi
            {
                No = Db.SiradakiNo("TS"), Tur = "Iade", Zaman = zaman,
                TeslimEden = Temiz(g.Getiren, 120), TeslimAlan = Temiz(g.TeslimAlan, 120),
                KonumId = konum.Id, Aciklama = Temiz(g.Hasar, 500), Olusturan = O.Kullanici.AdSoyad
            }).Entity;
            Db.SaveChanges();

            // Duplicate ids are dropped, so the same machine is never closed twice on one slip.
            foreach (int mid in g.MakineIdler.Distinct())
            {
                var m = Bul<Makine>(mid, "Makine");
                var bacak = Db.Zimmetler.FirstOrDefault(x => x.MakineId == m.Id && x.Bitis == null)
                    ?? throw Hata($"{m.EnvanterNo} {m.Ad} zaten depoda / zimmette değil.");
                // A return cannot be dated before its leg started. This is checked for each
                // machine separately.
                if (zaman < bacak.Baslangic) throw Hata($"{m.EnvanterNo}: iade zamanı teslimden önce olamaz.");
                fis.PersonelId ??= bacak.PersonelId;
                bacak.Bitis = zaman;
                bacak.BitisTuru = "Iade";
                bacak.BitisFisiId = fis.Id;
                bacak.IadeGetiren = fis.TeslimEden;
                bacak.IadeTeslimAlan = fis.TeslimAlan;
                bacak.IadeKonumId = konum.Id;
                bacak.IadeDurumu = Temiz(g.Durum, 60) is { Length: > 0 } ds ? ds : "Sağlam";
                bacak.EksikAksesuar = Temiz(g.EksikAksesuar, 500);
                bacak.HasarAciklama = Temiz(g.Hasar, 1000);
                bacak.FotoYollari = Temiz(g.FotoYollari, 4000);
                // The old location is captured before it is overwritten, so the movement can show
                // where the machine came from.
                int? eski = m.KonumId;
                string eskiAd = PersonelAd(bacak.PersonelId);
                m.SorumluPersonelId = null;
                m.KonumId = konum.Id;
                // BakimaYonlendir forces Arizali whatever the location is. Otherwise a workshop
                // location gives Atolyede and any other location gives Depoda.
                m.Durum = g.BakimaYonlendir ? MakineDurumu.Arizali
                    : konum.Tur == KonumTuru.Atolye ? MakineDurumu.Atolyede : MakineDurumu.Depoda;
                // Only non-empty parts are joined. When both the missing-accessories and damage
                // texts are empty, the note is "".
                string notu = string.Join(" · ", new[]
                {
                    bacak.EksikAksesuar.Length > 0 ? "Eksik: " + bacak.EksikAksesuar : "",
                    bacak.HasarAciklama.Length > 0 ? "Hasar: " + bacak.HasarAciklama : ""
                }.Where(s => s != ""));
                // The giver text also names the holder on record, since the person bringing the
                // machine back may be someone else.
                HareketYaz(m, MakineHareketTuru.Iade, zaman,
                    fis.TeslimEden + " (zimmetli: " + eskiAd + ")", fis.TeslimAlan,
                    eski, konum.Id, bacak.IadeDurumu, notu,
                    bacak.Id, fis.Id);
                // The notification key is built from the machine id and the return time to the
                // minute.
                if (g.BakimaYonlendir)
                    Bildir($"ariza:{m.Id}:{zaman:yyyyMMddHHmm}", "uyari",
                        "Hasarlı iade", $"{m.EnvanterNo} {m.Ad} hasarlı iade edildi; bakım kaydı açın.");
            }
            return fis;
        });
    }

    /// <summary>Bakıma gönderir: makine Bakımda, &quot;Bakım / Servis&quot; konumuna taşınır.</summary>
    public MakineBakim BakimaGonder(int makineId, string servis, string tur, string aciklama, DateOnly? tarih = null)
    {
        O.Yaz("makine", "makine.yaz");
        return Db.Islem(() =>
        {
            var m = Bul<Makine>(makineId, "Makine");
            // A machine that has an open leg must be returned before it can go to maintenance.
            if (Db.Zimmetler.Any(z => z.MakineId == m.Id && z.Bitis == null))
                throw Hata("Zimmetteki makine önce iade alınmalı.");
            if (m.Durum is MakineDurumu.Kayip or MakineDurumu.Hurda)
                throw Hata("Kayıp / hurda makine bakıma gönderilemez.");
            // Any status other than Kayip, Hurda and Bakimda is allowed, including Arizali.
            if (m.Durum == MakineDurumu.Bakimda) throw Hata("Makine zaten bakımda.");
            var bakim = Db.MakineBakimlari.Add(new MakineBakim
            {
                MakineId = m.Id, Tarih = tarih ?? Bugun, Tur = Temiz(tur, 60),
                Servis = Temiz(servis, 120), Aciklama = Temiz(aciklama, 1000)
            }).Entity;
            // The first active Servis location found is used. If there is none, the machine keeps
            // its current location even though its status changes.
            var konumServis = Db.MakineKonumlari.FirstOrDefault(x => x.Tur == KonumTuru.Servis && x.Aktif);
            int? eski = m.KonumId;
            m.Durum = MakineDurumu.Bakimda;
            if (konumServis is not null) m.KonumId = konumServis.Id;
            Db.SaveChanges();
            // The movement is stamped with the current time, even when tarih dates the maintenance
            // record earlier.
            HareketYaz(m, MakineHareketTuru.BakimaGonderildi, Simdi, aciklama: bakim.Tur + ". " + bakim.Aciklama, konumdan: eski, konuma: m.KonumId,
                durum: "Bakımda", kimden: "", kime: bakim.Servis, zimmet: null, fis: null);
            return bakim;
        });
    }

    /// <summary>Bakım dönüşü. Masraf &gt; 0 ise istenirse Ön Muhasebe&apos;ye &quot;Bakım / onarım&quot; gideri belgesi düşer.</summary>
    public MakineBakim BakimKapat(int bakimId, string yapilanIslem, string degisenParcalar,
        long masrafKurus, int kdvOran, DateOnly? sonrakiBakim, int donusKonumId, bool giderBelgesiOlustur,
        int? servisCariId = null)
    {
        O.Yaz("makine", "makine.yaz");
        if (masrafKurus < 0) throw Hata("Masraf eksi olamaz.");
        return Db.Islem(() =>
        {
            var bakim = Bul<MakineBakim>(bakimId, "Bakım kaydı");
            // A record that is already closed is rejected, so its cost and expense document cannot
            // be created twice.
            if (bakim.Tamamlandi) throw Hata("Bakım zaten kapatılmış.");
            var m = Bul<Makine>(bakim.MakineId, "Makine");
            var donus = Bul<MakineKonum>(donusKonumId, "Dönüş konumu");
            bakim.YapilanIslem = Temiz(yapilanIslem, 1000);
            bakim.DegisenParcalar = Temiz(degisenParcalar, 1000);
            bakim.MasrafKurus = masrafKurus;
            bakim.SonrakiBakim = sonrakiBakim;
            bakim.Tamamlandi = true;
            bakim.DonusTarihi = Bugun;
            // An expense document is created only when it is requested and the cost is above zero.
            if (giderBelgesiOlustur && masrafKurus > 0)
            {
                if (!O.ModulAcik("muhasebe") || !O.Var("muhasebe.yaz"))
                    throw Hata("Gider belgesi için Ön Muhasebe modülü ve yazma yetkisi gerekir.");
                // The category is matched by its exact name. If it is not found, KategoriId stays
                // null.
                var kategori = Db.Kategoriler.AsNoTracking()
                    .FirstOrDefault(k => k.Tur == KategoriTuru.Gider && k.Ad == "Bakım / onarım")?.Id;
                // The accounting service is built on the same Db and session, so the document is
                // created alongside the changes made here.
                var muh = new MuhasebeServisi(Db, O);
                var kaydedilen = muh.BelgeKaydet(new Belge
                {
                    Tur = WelvoLia.Core.Veri.BelgeTuru.Gider, Tarih = Bugun,
                    CariId = servisCariId, KategoriId = kategori,
                    Aciklama = "Makine bakımı: " + m.EnvanterNo + " " + m.Ad,
                    Kalemler = new List<BelgeKalem>
                    {
                        new() { Aciklama = (bakim.Tur + " — " + bakim.YapilanIslem).Trim(' ', '—'), Miktar = 1, Birim = "adet",
                            BirimFiyatKurus = masrafKurus, KdvOran = kdvOran }
                    }
                });
                bakim.BelgeId = kaydedilen.Id;
            }
            int? eski = m.KonumId;
            // The status depends only on the return location's type: Atolyede for a workshop and
            // Depoda for anything else.
            m.Durum = donus.Tur == WelvoLia.Core.Veri.KonumTuru.Atolye ? MakineDurumu.Atolyede : MakineDurumu.Depoda;
            m.KonumId = donus.Id;
            m.SonBakim = Bugun;
            // SonrakiBakim is overwritten only when a new date is given, so passing null keeps the
            // old plan.
            if (sonrakiBakim is not null) m.SonrakiBakim = sonrakiBakim;
            HareketYaz(m, MakineHareketTuru.BakimdanDondu, Simdi, bakim.Servis, "", eski, donus.Id, DurumAd(m.Durum),
                bakim.YapilanIslem + (masrafKurus > 0 ? " · masraf " + Para.Yaz(masrafKurus) : ""));
            return bakim;
        });
    }

    /// <summary>Arıza / kayıp / hurda gibi durum geçişleri (zimmetli makinede yalnız arıza ya da kayıp).</summary>
    public void DurumDegistir(int makineId, MakineDurumu yeni, string gerekce)
    {
        O.Yaz("makine", "makine.yaz");
        // The reason must still be at least 3 characters after Temiz.
        gerekce = Temiz(gerekce, 500);
        if (gerekce.Length < 3) throw Hata("Durum değişikliği için gerekçe yazın.");
        Db.Islem(() =>
        {
            var m = Bul<Makine>(makineId, "Makine");
            // While a machine has an open leg, only Arizali and Kayip may be set here.
            if (Db.Zimmetler.Any(z => z.MakineId == m.Id && z.Bitis == null) && yeni is not (MakineDurumu.Arizali or MakineDurumu.Kayip))
                throw Hata("Zimmetteki makinenin durumu iade / devirle değişir.");
            if (yeni is MakineDurumu.Personelde or MakineDurumu.Santiyede)
                throw Hata("Bu durum yalnız teslim / devir işlemiyle oluşur.");
            var once = m.Durum;
            m.Durum = yeni;
            // Hurda also deactivates the machine. No status set here ever makes a machine active
            // again.
            if (yeni == MakineDurumu.Hurda) m.Aktif = false;
            HareketYaz(m, MakineHareketTuru.DurumDegisti, Simdi, durum: DurumAd(yeni),
                aciklama: $"{DurumAd(once)} → {DurumAd(yeni)}. {gerekce}");
        });
    }

    /// <summary>Düzeltme kaydı (hareket geri alınmaz; izlenebilir kayıt düşülür).</summary>
    public void DuzeltmeKaydi(int makineId, string aciklama)
    {
        O.Yaz("makine", "makine.yaz");
        // The length check uses the text after Temiz, and HareketYaz applies Temiz again when
        // storing it.
        if (Temiz(aciklama, 500).Length < 5) throw Hata("Düzeltmeyi açıklayın.");
        // This method saves directly without the Db.Islem wrapper.
        var m = Bul<Makine>(makineId, "Makine");
        HareketYaz(m, MakineHareketTuru.Duzeltme, Simdi, aciklama: aciklama);
        Db.SaveChanges();
    }

    // ----------------------------------------------------------------------
    // Listeler
    // ----------------------------------------------------------------------

    /// <summary>Açık zimmetler (iade edilmemiş). İsteğe bağlı personel / şantiye filtresi.</summary>
    public List<ZimmetSatir> AktifZimmetler(int? personelId = null, int? santiyeId = null)
    {
        O.Gor("makine", "makine.gor");
        // Only legs with no Bitis are included, and the optional filters narrow them by person and
        // by site.
        var sorgu = Db.Zimmetler.AsNoTracking().Where(z => z.Bitis == null);
        if (personelId is int p) sorgu = sorgu.Where(z => z.PersonelId == p);
        if (santiyeId is int s) sorgu = sorgu.Where(z => z.SantiyeId == s);
        return Satirla(sorgu.ToList());
    }

    /// <summary>
    /// The Gecikti flag comes from Satirla. The result is sorted by expected return date, so the
    /// oldest due date comes first.
    /// </summary>
    public List<ZimmetSatir> GecikenIadeler()
        => AktifZimmetler().Where(x => x.Gecikti).OrderBy(x => x.Zimmet.BeklenenIade).ToList();

    /// <summary>Aralıktaki tüm zimmet kayıtları (sonlanmış + açık), seçimle daraltılır.</summary>
    public List<ZimmetSatir> ZimmetGecmisi(int? makineId = null, int? personelId = null, int? santiyeId = null,
        DateOnly? bas = null, DateOnly? bit = null)
    {
        O.Gor("makine", "makine.gor");
        var sorgu = Db.Zimmetler.AsNoTracking();
        if (makineId is int m) sorgu = sorgu.Where(z => z.MakineId == m);
        if (personelId is int p) sorgu = sorgu.Where(z => z.PersonelId == p);
        if (santiyeId is int s) sorgu = sorgu.Where(z => z.SantiyeId == s);
        // A leg falls in the range if it is still open or ended on or after the start of bas, and
        // it started on or before the end of bit. For example, with 1–31 March, a leg from 20 Feb
        // to 5 Mar is included, but one that ended on 28 Feb is not.
        if (bas is DateOnly b) { var t = b.ToDateTime(TimeOnly.MinValue); sorgu = sorgu.Where(z => z.Bitis == null || z.Bitis >= t); }
        if (bit is DateOnly bt) { var t = bt.ToDateTime(TimeOnly.MaxValue); sorgu = sorgu.Where(z => z.Baslangic <= t); }
        // Rows are returned newest first, with at most 10000 legs.
        return Satirla(sorgu.OrderByDescending(z => z.Baslangic).Take(10000).ToList());
    }

    private List<ZimmetSatir> Satirla(List<Zimmet> l)
    {
        // Whole tables are loaded into dictionaries on each call, so building rows needs no
        // further query per leg.
        var mk = Db.Makineler.AsNoTracking().ToDictionary(x => x.Id);
        var pr = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        var kn = Db.MakineKonumlari.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var sn = Db.Santiyeler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Legs whose machine row is missing are dropped. An unknown person shows as "?", and
        // unknown locations and sites show as "".
        return l.Where(z => mk.ContainsKey(z.MakineId))
            .Select(z => new ZimmetSatir(z, mk[z.MakineId], pr.GetValueOrDefault(z.PersonelId, "?"),
                z.HedefKonumId is int h ? kn.GetValueOrDefault(h, "") : "",
                z.SantiyeId is int sid ? sn.GetValueOrDefault(sid, "") : "",
                z.Bitis is null && z.BeklenenIade is DateOnly b && b < Bugun))
            .ToList();
    }

    /// <summary>Zaman çizelgesi: o makinenin tüm hareketleri, kronolojik.</summary>
    public List<ZamanCizelgesiSatir> ZamanCizelgesi(int makineId)
    {
        O.Gor("makine", "makine.gor");
        var kn = Db.MakineKonumlari.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Entries are ordered by time and then by Id, so movements with the same timestamp keep
        // the order they were inserted in.
        return Db.MakineHareketleri.AsNoTracking().Where(x => x.MakineId == makineId)
            .OrderBy(x => x.Zaman).ThenBy(x => x.Id).ToList()
            .Select(h =>
            {
                var ayrinti = new List<string>();
                // This gives "giver → receiver", or just the receiver when no giver is recorded.
                if (h.Kimden != "" || h.Kime != "") ayrinti.Add(((h.Kimden == "" ? "" : h.Kimden + " → ") + h.Kime).Trim());
                if (h.KonumdanId is not null || h.KonumaId is not null)
                    ayrinti.Add(((h.KonumdanId is int a1 ? kn.GetValueOrDefault(a1, "?") : "") + " ⇢ " + (h.KonumaId is int a2 ? kn.GetValueOrDefault(a2, "?") : "")).Trim(' ', '⇢'));
                if (h.Durum != "") ayrinti.Add("Durum: " + h.Durum);
                if (h.Aciklama != "") ayrinti.Add(h.Aciklama);
                return new ZamanCizelgesiSatir(h.Zaman, TurAd(h.Tur), string.Join(" · ", ayrinti), h.Olusturan);
            }).ToList();
    }

    public List<Makine> Makineler(MakineDurumu? durum = null, bool pasifDahil = false)
    {
        O.Gor("makine", "makine.gor");
        // Inactive machines are left out unless pasifDahil is true. The results are sorted by
        // inventory number.
        var sorgu = Db.Makineler.AsNoTracking().Where(x => pasifDahil || x.Aktif);
        if (durum is MakineDurumu d) sorgu = sorgu.Where(x => x.Durum == d);
        return sorgu.OrderBy(x => x.EnvanterNo).ToList();
    }

    public List<MakineBakim> Bakimlar(int? makineId = null, bool sadeceAcik = false)
    {
        O.Gor("makine", "makine.gor");
        // A null makineId returns records for all machines, and sadeceAcik keeps only unfinished
        // records. The newest date comes first.
        return Db.MakineBakimlari.AsNoTracking()
            .Where(x => (makineId == null || x.MakineId == makineId) && (!sadeceAcik || !x.Tamamlandi))
            .OrderByDescending(x => x.Tarih).ToList();
    }
}
