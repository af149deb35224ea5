/*
 * Turns a licence's content into the list of systems the user may open, builds an optional
 * combined "firma" view, and picks the system to open at start. Etkin reads the licence's system
 * entries, resolves each code through Bul against the static Katalog, drops unknown or unready
 * ones, and sorts active entries first and then by catalog position. When the licence lists no
 * systems but does list modules, Etkin instead returns the single KlasikSistem entry. FirmaGeneli
 * and Baslangic take a list of EtkinSistem such as the one Etkin returns: the first merges two or
 * more real systems into one view, and the second decides which entry opens. Katalog and
 * KlasikSistem are static readonly and shared by all of these methods.
 */
namespace WelvoLia.Core.Platform;

using WelvoLia.Core.Guvenlik;

/// <summary>Lisansla etkinleşen <b>sistemler</b>. Etkin sistemler lisanstaki
/// <c>Sistemler</c> listesinden gelir. Sistemler listesi boşsa ve lisansta
/// modül varsa "Tüm modüller" (klasik) deneyimi açılır. İkisi de boşsa
/// etkin sistem yoktur.</summary>
public static class Sistemler
{
    /// <summary>
    /// Codes that licence entries carry and that Bul matches by exact string comparison; catalog
    /// entries without a constant here, such as "turizm" or "tur", are matched in the same way
    /// through their literal codes.
    /// </summary>
    public const string OnMuhasebe = "on_muhasebe";
    public const string Insaat = "insaat";
    public const string Atolye = "atolye";
    public const string Ihale = "ihale";
    public const string Otel = "otel";
    public const string Pansiyon = "pansiyon";
    public const string Apart = "apart";
    public const string Depo = "depo";
    /// <summary>
    /// Klasik is not a Katalog entry: Bul maps it to KlasikSistem, Etkin only produces it when the
    /// licence has no system list, and it is dropped if it appears inside a system list.
    /// </summary>
    public const string Klasik = "klasik";
    /// <summary>
    /// Firma is not in Katalog and not handled by Bul, so Bul("firma") returns null; a system with
    /// this code only comes from FirmaGeneli.
    /// </summary>
    public const string Firma = "firma";

    /// <summary>Klasik ve firma dışında iki ya da daha çok sistem etkinse, bu
    /// sistemlerin modüllerini ve bağımlı modüllerini birleştiren "Firma geneli"
    /// görünümü. Sistemlerden biri salt okunur değilse görünüm aktiftir. Tek
    /// sistemde null döner.</summary>
    public static EtkinSistem FirmaGeneli(IReadOnlyList<EtkinSistem> etkin)
    {
        // Klasik and firma entries are left out so that neither the classic entry nor an already
        // built firma view is counted as a system or merged again. For example, [Klasik] or
        // [OnMuhasebe, Firma] leaves at most one entry and the method returns null.
        List<EtkinSistem> are = etkin.Where(e => e.Sistem.Kod != Klasik && e.Sistem.Kod != Firma).ToList();
        // The combined view only exists for two or more real systems, so a single system, or an
        // empty or klasik-only list, yields null.
        if (are.Count < 2) return null;
        // Distinct keeps the first occurrence, so modules follow the order of the input list. For
        // example, OnMuhasebe followed by Depo gives modules ["muhasebe", "stok"]. Duplicates are
        // removed within each list but not across the two lists, so a module can appear both here
        // and among the dependents.
        List<string> moduller = new ();
        moduller.AddRange(are.SelectMany(x => x.Sistem.Moduller).Distinct());
        // Dependents are merged the same way. For OnMuhasebe then Depo this gives ["stok",
        // "muhasebe"], even though both codes are already among the modules.
        List<string> bagimli = new ();
        bagimli.AddRange(are.SelectMany(x => x.Sistem.Bagimli).Distinct());
        // The view is always Hazir, its description lists the merged system names in input order,
        // and its end date is null. Its status is "aktif" as soon as any merged entry is not
        // SaltOkunur. Otherwise it copies the status of the first merged entry, which is the first
        // non-klasik, non-firma entry in the input.
        return new EtkinSistem(new Sistem(Firma, "Firma geneli", "\uE80F",
            "Lisanslı bütün sistemler tek panelde: " + string.Join(", ", are.Select(x => x.Sistem.Ad)),
            moduller.ToArray(), bagimli.ToArray(), SistemHazirlik.Hazir),
            are.Any(x => !x.SaltOkunur) ? "aktif" : are[0].Durum, null);
    }

    /// <summary>Sistem kataloğu. Etkin sistemler bu sıraya göre dizilir.</summary>
    public static readonly Sistem[] Katalog =
    {
        new (OnMuhasebe, "Ön Muhasebe", "\uE8C7",
            "Cari, kasa ve banka, belgeler, tahsilat ve ödeme, vade takibi", new[] { "muhasebe" }, new[] { "stok" }, SistemHazirlik.Hazir),
        new (Insaat, "İnşaat ve Şantiye", "\uE80F",
            "Şantiyeler, personel ve puantaj, makine ve zimmet, şantiye masraf ve tahsilatı",
            new[] { "santiye", "personel", "makine" }, new[] { "stok", "muhasebe" }, SistemHazirlik.Hazir),
        new (Atolye, "Atölye ve Üretim", "\uE90F",
            "Sipariş, iş emri, malzeme ve mamul stok, atölye işçiliği", new[] { "atolye", "stok" }, new[] { "personel", "muhasebe" }, SistemHazirlik.Hazir),
        new (Ihale, "İhale, Keşif ve Hakediş", "\uE9F9",
            "Teklif cetveli içe aktarma, fiyatlandırma, poz kütüphanesi, analiz, metraj, hakediş ve fiyat farkı",
            new[] { "ihale" }, Array.Empty<string>(), SistemHazirlik.Hazir),
        new ("turizm", "Turizm ve Seyahat", "\uE709",
            "Tur programı ve kontenjan, opsiyonlu / kesin rezervasyon, katılımcı ve oda dağılımı, evrak takibi, ödeme ve yolcu listesi",
            new[] { "tur" }, new[] { "muhasebe", "personel" }, SistemHazirlik.Hazir),
        new ("umre", "Umre ve Hac Organizasyonu", "\uE709",
            "Kafile ve kontenjan, kayıt (opsiyon / kesin), yolcu kimlik ve pasaport / vize evrakı, oda dağılımı, ödeme takibi, yolcu listesi",
            new[] { "tur" }, new[] { "muhasebe", "personel" }, SistemHazirlik.Hazir),
        new ("canta", "Çanta ve Deri Üretimi", "\uE7B8",
            "Model kartı ve adet başı malzeme (deri, astar, aksesuar; fire payı), renk / varyant imalat emri, kesim ve malzeme düşümü, fason (dikim, montaj, boya) gönderim / dönüş ve faturası, bitmiş ürün stoğu, adet maliyeti",
            new[] { "model" }, new[] { "muhasebe", "stok", "perakende", "personel" }, SistemHazirlik.Hazir),
        new ("tekstil", "Tekstil Üretimi", "\uE7B8",
            "Model kartı ve adet başı kumaş / aksesuar (fire payı), renk × beden imalat emri, kesim ve malzeme düşümü, fason (dikim, nakış, baskı, yıkama, ütü / paket) gönderim / dönüş ve faturası, fire, bitmiş ürün stoğu, adet maliyeti",
            new[] { "model" }, new[] { "muhasebe", "stok", "perakende", "personel" }, SistemHazirlik.Hazir),
        new ("toptan", "Toptan Ticaret", "\uE7B8",
            "Miktar kademeli fiyat listeleri, bayi iskontosu ve vadesi, bayi siparişi ve risk limiti onayı, kısmi / tam sevk ile fatura ve stok düşümü, bekleyen sevkler, bayi satış raporu",
            new[] { "toptan" }, new[] { "muhasebe", "stok", "personel" }, SistemHazirlik.Hazir),
        new ("servis", "Servis ve Teknik Bakım", "\uE90F",
            "Cihaz kaydı, servis kabulü, teşhis ve müşteri onayı, işçilik ve parça, parça bekleme, teslim ve tahsilat, servis garantisi, teknisyen raporu",
            new[] { "servis" }, new[] { "muhasebe", "stok", "personel" }, SistemHazirlik.Hazir),
        new (Otel, "Otel Yönetimi", "\uE80F",
            "Rezervasyon takvimi, oda ve kapasite, misafir, fiyat dönemleri, folyo ve tahsilat, kat hizmetleri, doluluk ve gelir raporları",
            new[] { "konaklama" }, new[] { "muhasebe", "personel" }, SistemHazirlik.Hazir),
        new (Pansiyon, "Pansiyon ve Butik Otel Yönetimi", "\uE80F",
            "Oda takvimi, rezervasyon, misafir, sezon fiyatları, tahsilat ve giderler", new[] { "konaklama" }, new[] { "muhasebe", "personel" }, SistemHazirlik.Hazir),
        new (Apart, "Apart ve Günlük Konaklama Yönetimi", "\uE80F",
            "Daire / birim takvimi, günlük kiralama, misafir, tahsilat, temizlik", new[] { "konaklama" }, new[] { "muhasebe", "personel" }, SistemHazirlik.Hazir),
        new (Depo, "Depo ve Stok Yönetimi", "\uE7B8", "Depolar, stok kartları, giriş-çıkış, transfer, sayım ve kritik stok", new[] { "stok" }, new[] { "muhasebe" }, SistemHazirlik.Hazir),
        new ("insaat_firma", "İnşaat Firması Yönetimi", "",
            "Şantiyeler ve iş takibi, keşif ve teklif, hakediş, personel ve puantaj, makine ve zimmet, malzeme ve satın alma, şantiye maliyeti",
            new[] { "santiye", "ihale", "personel", "makine" }, new[] { "stok", "muhasebe" }, SistemHazirlik.Hazir),
        new ("mimarlik", "Mimarlık Ofisi Yönetimi", "\uE77B",
            "Proje dosyaları ve aşamalar (eskiz, avan, uygulama, ruhsat), ekip ve saat ücretleri, zaman kaydı, aşama faturası, bütçe ve kârlılık, müşteri görüşmesi",
            new[] { "proje", "randevu" }, new[] { "muhasebe", "personel" }, SistemHazirlik.Hazir),
        new ("muhendislik", "Mühendislik ve Proje Ofisi Yönetimi", "\uE77B",
            "Proje ve hesap dosyaları, aşamalar, saat bazlı işçilik ve maliyet, zaman kaydı, saat ve aşama faturası, bütçe ve kârlılık",
            new[] { "proje", "randevu" }, new[] { "muhasebe", "personel" }, SistemHazirlik.Hazir),
        new ("elektrik", "Elektrik Taahhüt Yönetimi", "\uE90F",
            "Keşif ve teklif, hakediş, saha işleri ve ekipler, malzeme ve satın alma, arıza / bakım servisi ve servis garantisi",
            new[] { "santiye", "ihale", "servis" }, new[] { "stok", "personel", "muhasebe" }, SistemHazirlik.Hazir),
        new ("mekanik", "Mekanik Tesisat Yönetimi", "\uE90F",
            "Keşif ve teklif, hakediş, montaj işleri ve ekipler, malzeme ve satın alma, bakım ve arıza servisi, servis garantisi",
            new[] { "santiye", "ihale", "servis" }, new[] { "stok", "personel", "muhasebe" }, SistemHazirlik.Hazir),
        new ("nalbur", "Yapı Malzemeleri ve Nalbur Yönetimi", "\uE7BF",
            "Barkodlu / kodlu kasa satışı, birim dönüşümlü stok (kutu, metre, kg), veresiye cari, iade, kritik stok ve satın alma",
            new[] { "perakende" }, new[] { "muhasebe", "stok", "personel" }, SistemHazirlik.Hazir),
        new ("emlak", "Gayrimenkul ve Emlak Ofisi Yönetimi", "\uE80F",
            "Satılık / kiralık portföy, mal sahibi ve yetki sözleşmesi takibi, müşteri talepleri ve otomatik eşleştirme, gösterim kaydı, işlem kapanışı ve komisyon faturası",
            new[] { "emlak" }, new[] { "muhasebe", "personel" }, SistemHazirlik.Hazir),
        new ("perakende", "Perakende Mağaza Yönetimi", "\uE7BF",
            "Barkodlu kasa satışı, bölünmüş ödeme ve para üstü, müşteri iadesi, renk / beden varyantları ve stok matrisi, gün sonu, veresiye",
            new[] { "perakende" }, new[] { "muhasebe", "stok", "personel" }, SistemHazirlik.Hazir),
        new ("eticaret", "E-Ticaret Operasyon Yönetimi", "\uE7BF",
            "Satış kanalları (komisyon, kargo kesintisi), sipariş girişi (kanal sipariş no tekil), hazırlama, kargoya verme = fatura + stok + kesinti faturası, iade, kanal hakedişi, sipariş ve kanal kârlılığı (pazaryeri bağlantısı yok)",
            new[] { "eticaret" }, new[] { "muhasebe", "stok", "perakende", "personel" }, SistemHazirlik.Hazir),
        new ("satis_crm", "Satış, Teklif ve Müşteri Yönetimi", "\uE716",
            "Fırsat hunisi ve aşamalar, teklif sürümleri ve karşılaştırma, görüşme ve görev takibi, müşteri 360, temsilci hedef ve komisyon, kayıp müşteri uyarısı, garanti ve servis talebi",
            new[] { "muhasebe" }, new[] { "stok", "personel" }, SistemHazirlik.Hazir),
        new ("web_yonetim", "Web Sitesi Yönetim Paneli", "\uE774",
            "Site sayfaları (taslak → yayın, sürüm ve geri dönüş), SEO ve kırık bağlantı denetimi, menü, 301 yönlendirmeler, ONE ürünlerinin sitede gösterimi ve site paketi (JSON); canlı siteye otomatik gönderim yok",
            new[] { "web" }, new[] { "stok", "muhasebe" }, SistemHazirlik.Hazir),
        new ("lojistik", "Lojistik ve Sevkiyat Yönetimi", "\uE804",
            "Sefer planı (araç, şoför, güzergâh), duraklar ve navlun, yola çıkış ve bitiş km'si, teslim ve sorun kaydı, sefer masrafları, müşteri başına navlun faturası, sefer / araç / şoför kârlılığı",
            new[] { "lojistik" }, new[] { "muhasebe", "makine", "personel" }, SistemHazirlik.Hazir),
        new ("tur", "Tur ve Organizasyon Yönetimi", "\uE709",
            "Tur ve organizasyon programı, kontenjan, rezervasyon, katılımcı, oda, ödeme ve yolcu listesi",
            new[] { "tur" }, new[] { "muhasebe", "personel" }, SistemHazirlik.Hazir),
        new ("arac_kiralama", "Araç Kiralama Yönetimi", "\uE804",
            "Araç ve ekipman takvimi, rezervasyon, çıkış ve dönüş tutanağı (km, yakıt, hasar), gecikme ve km aşımı ücreti, depozito, doluluk ve gelir",
            new[] { "kiralama" }, new[] { "muhasebe", "personel", "makine" }, SistemHazirlik.Hazir),
        new ("transfer", "Transfer ve Turizm Taşımacılığı Yönetimi", "\uE804",
            "Transfer planı (uçuş no, yolcu sayısı), araç ve şoför, bırakış noktaları ve ücret, yakıt / otoyol masrafı, müşteri başına fatura, araç kârlılığı",
            new[] { "lojistik" }, new[] { "muhasebe", "makine", "personel" }, SistemHazirlik.Hazir),
        new ("restoran", "Restoran Yönetimi", "\uE799",
            "Masa planı, adisyon, mutfak ekranı, bölünmüş ödeme, ikram ve iptal kaydı, menü ve reçete maliyeti, stok düşümü, gün sonu",
            new[] { "adisyon" }, new[] { "muhasebe", "stok", "personel" }, SistemHazirlik.Hazir),
        new ("kafe", "Kafe Yönetimi", "\uE799",
            "Masa ve gel-al adisyonu, hızlı ürün ekleme, bölünmüş ödeme, ikram, menü ve reçete maliyeti, stok düşümü, gün sonu",
            new[] { "adisyon" }, new[] { "muhasebe", "stok", "personel" }, SistemHazirlik.Hazir),
        new ("pastane", "Pastane ve Fırın Yönetimi", "\uE799",
            "Gel-al ve paket satış, reçeteyle hammadde düşümü, ürün maliyeti ve marj, sipariş (paket), gün sonu",
            new[] { "adisyon" }, new[] { "muhasebe", "stok", "personel" }, SistemHazirlik.Hazir),
        new ("catering", "Catering ve Organizasyon Yönetimi", "\uE799",
            "Paket (adresli) sipariş, menü ve reçete maliyeti, kişi sayısı, veresiye kurum satışı, stok düşümü",
            new[] { "adisyon" }, new[] { "muhasebe", "stok", "personel" }, SistemHazirlik.Hazir),
        new ("kuafor", "Kuaför ve Güzellik Salonu Yönetimi", "\uE8D4",
            "Randevu takvimi, personel / koltuk, hizmet ve fiyatlar, seans paketleri, ürün satışı, personel primi, müşteri geçmişi ve kasa",
            new[] { "randevu", "uyelik" }, new[] { "muhasebe", "personel", "stok" }, SistemHazirlik.Hazir),
        new ("oto_servis", "Oto Servis Yönetimi", "\uE90F",
            "Plaka ve km ile araç kabulü, randevu, teşhis ve müşteri onayı, işçilik ve parça, teslim ve tahsilat, tekrar arıza takibi",
            new[] { "servis", "randevu" }, new[] { "muhasebe", "stok", "personel" }, SistemHazirlik.Hazir),
        new ("oto_yikama", "Oto Yıkama ve Detaylı Temizlik Yönetimi", "\uE804",
            "Plaka ile müşteri ve araç, yıkama hattı kapasitesi, randevu ve kapıdan gelen araç, paket ve abonelik, personel primi, kasa",
            new[] { "randevu", "uyelik" }, new[] { "muhasebe", "personel", "stok" }, SistemHazirlik.Hazir),
        new ("temizlik", "Temizlik Şirketi Yönetimi", "\uE787",
            "Temizlik işleri takvimi, ekip ve çakışma denetimi, hizmet ve süre tanımları, sözleşmeli müşteri paketleri (seans / dönem), malzeme stoku, tahsilat ve ekip primi",
            new[] { "randevu", "uyelik" }, new[] { "muhasebe", "stok", "personel" }, SistemHazirlik.Hazir),
        new ("danismanlik", "Danışmanlık Ofisi Yönetimi", "\uE77B",
            "Müşteri projeleri, ekip ve saat ücretleri, zaman kaydı, saat ve aşama faturası, bütçe takibi, kârlılık, görüşme randevusu",
            new[] { "proje", "randevu" }, new[] { "muhasebe", "personel" }, SistemHazirlik.Hazir),
        new ("egitim", "Eğitim ve Kurs Merkezi Yönetimi", "\uE7BE",
            "Grup ve sınıflar, ders takvimi, öğrenci kaydı, taksit planı ve tahsilat, yoklama ve devam, birebir ders randevusu",
            new[] { "egitim", "randevu" }, new[] { "muhasebe", "personel" }, SistemHazirlik.Hazir),
        new ("spor", "Spor Salonu Yönetimi", "\uE805",
            "Üyelik ve paketler, resepsiyon girişi, dondurma ve yenileme, grup dersi ve özel ders randevusu, üye ölçümleri, tahsilat",
            new[] { "uyelik", "randevu" }, new[] { "muhasebe", "personel", "stok" }, SistemHazirlik.Hazir),
        new ("kisisel", "MIVODOR ONE Personal — Kişisel Finans ve Yaşam", "\uE77B",
            "Hesaplar ve transferler, gelir / gider (bölünmüş, düzenli), bütçeler, borç / alacak ve taksitler, birikim hedefleri, fatura ve abonelikler, belge kasası, varlıklar, işler ve hatırlatmalar, raporlar",
            new[] { "kisisel" }, Array.Empty<string>(), SistemHazirlik.Hazir),
        new ("kurumsal", "MIVODOR ONE Enterprise — Kurumsal Yönetim", "\uE821",
            "Grup / tüzel kişi / bölge / şube / departman / maliyet merkezi yapısı, birim kapsamlı erişim ve erişim gözden geçirme, birim ve maliyet merkezi raporları, birim bütçeleri, kadro planı, rol panoları, şirketler arası eleme ile grup konsolidasyonu; Business modülleri ortak",
            new[] { "kurumsal" }, new[] { "muhasebe", "stok", "personel", "makine", "proje" }, SistemHazirlik.Hazir),
        new ("etkinlik", "Etkinlik ve Organizasyon Şirketi Yönetimi", "\uE787",
            "Teklif ve kesin etkinlik, mekân çakışma denetimi, kalemler (satış, maliyet, tedarikçi) ve kâr marjı, kapora / taksit planı ve tahsilat, tedarikçi siparişi ve faturası, hazırlık listesi, etkinlik faturası",
            new[] { "etkinlik" }, new[] { "muhasebe", "stok", "personel" }, SistemHazirlik.Hazir),
        new ("tarim", "Tarım İşletmesi Yönetimi", "\uE7C3",
            "Tarla ve parsel, ekim ve ekili alan, gübre / ilaç / sulama işlemleri (stoktan girdi), ilaçlamanın hasat öncesi bekleme süresi, hasat ve verim, kira payı dahil ekim maliyeti",
            new[] { "tarim" }, new[] { "muhasebe", "stok", "makine", "personel" }, SistemHazirlik.Hazir),
        new ("hayvancilik", "Hayvancılık İşletmesi Yönetimi", "\uE7C3",
            "Küpe numaralı sürü kaydı ve soy, tohumlama, gebelik ve beklenen doğum, aşı ve tedavi (ilaç arınma süresi: satış / kesim engeli), tartım ve günlük ağırlık artışı, süt kaydı ve mandıra teslimi, hayvan satışı",
            new[] { "hayvan" }, new[] { "muhasebe", "stok", "makine", "personel" }, SistemHazirlik.Hazir),
    };

    /// <summary>
    /// Uses Modul.Hepsi as its module list and has no dependents. It is kept outside Katalog, so
    /// the catalog ordering in Etkin and the catalog lookup in Bul never see it.
    /// </summary>
    public static readonly Sistem KlasikSistem = new (Klasik, "Tüm modüller", "\uE80A",
        "Lisansınızdaki bütün modüller", Modul.Hepsi, Array.Empty<string>(), SistemHazirlik.Hazir);

    /// <summary>
    /// Returns null for any code that is neither Klasik nor a Katalog code, including Firma, an
    /// empty string and null. Callers must handle a null result.
    /// </summary>
    public static Sistem Bul(string kod) =>
        kod == Klasik ? KlasikSistem : Katalog.FirstOrDefault(s => s.Kod == kod);

    /// <summary>Lisansa göre etkin sistemler. Önce aktif olanlar gelir, sonra
    /// katalog sırası izlenir. Sistemler listesi boşsa ve Moduller ya da
    /// SaltModuller doluysa klasik deneyim kullanılır. Hepsi boşsa sistem
    /// yoktur.</summary>
    public static List<EtkinSistem> Etkin(LisansIcerik ic)
    {
        // A null licence gives an empty list, which Baslangic turns into a null start system.
        if (ic == null) return new List<EtkinSistem>();
        // An empty system list switches to the classic rules, so entries under Moduller and
        // SaltModuller only matter on this path.
        if (ic.Sistemler.Count == 0)
        {
            // If either module list is non-empty, the result has one classic entry that carries
            // the licence-level Durum and Bitis. If both are empty, the result is an empty list.
            // For example, no systems and Moduller = ["stok"] gives [Klasik], while no systems and
            // no modules gives [].
            return ic.Moduller.Count > 0 || ic.SaltModuller.Count > 0
                ? new List<EtkinSistem> { new (KlasikSistem, ic.Durum == "aktif" ? "aktif" : ic.Durum, ic.Bitis) }
                : new List<EtkinSistem>();
        }
        // Each licence entry is resolved with Bul. The property pattern drops null results from
        // unknown codes and any system not marked Hazir, and the code check drops a Klasik code
        // listed as a system. Entries with status exactly "aktif" sort first, and every other
        // status ranks equally after them. Ties keep catalog order: for example, Depo "aktif" and
        // OnMuhasebe with any other status give [Depo, OnMuhasebe], although OnMuhasebe comes
        // first in Katalog. Codes listed twice in the licence produce two entries.
        return ic.Sistemler
            .Select(h => (h, s: Bul(h.Kod)))
            .Where(x => x.s is { Hazirlik: SistemHazirlik.Hazir } && x.s.Kod != Klasik)
            .OrderBy(x => x.h.Durum == "aktif" ? 0 : 1)
            .ThenBy(x => Array.FindIndex(Katalog, k => k.Kod == x.s.Kod))
            .Select(x => new EtkinSistem(x.s, x.h.Durum, x.h.Bitis))
            .ToList();
    }

    /// <summary>Başlangıç sistemi. Tek sistem varsa her zaman o açılır.
    /// Birden çok sistem varsa, yalnız istenmişse son kullanılan sistem
    /// açılır.</summary>
    public static EtkinSistem Baslangic(List<EtkinSistem> etkin, string son, bool sonuAc)
    {
        // With no etkin systems there is nothing to open, so the caller gets null.
        if (etkin.Count == 0) return null;
        // A single system always opens, whatever son or sonuAc say.
        if (etkin.Count == 1) return etkin[0];
        // With several systems, null means the caller gets no start system, either because
        // reopening the last one was not requested or because no last code is known.
        if (!sonuAc || son == null) return null;
        // Matches the last used code against the list. If that system is no longer etkin, the
        // result is null rather than another entry.
        return etkin.FirstOrDefault(e => e.Sistem.Kod == son);
    }
}
