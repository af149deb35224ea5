/*
 * Turns a flat page layout of (family, key) pairs into a tabbed shell. Kur walks the pairs once
 * and puts each page into one of the tabs in Sira, under a group title and with a level from 1 to
 * 3, and then drops tabs that stay empty. Three static tables decide where a page goes, checked in
 * order: CekirdekModul for pages whose module is core to the business, then Kural for pages with a
 * fixed tab and level, and otherwise the Operasyon tab under the page's family title. Tab headers
 * come from Hedef, which names the Operasyon tab per business type through OperasyonAdi and takes
 * the other tabs from Sabit.
 */
using System.Globalization;

namespace WelvoLia.Core.Platform;

/// <summary>
/// Sayfayı gezinti düzeninden ürettiren kural tablosu: hangi sekme, hangi grup, hangi seviye.
/// </summary>
public static class KabukDuzeni
{
    /// <summary>Başlık şeridine sığan en çok sekme sayısı.</summary>
    public const int EnCokSekme = 6;

    /// <summary>Sekme anahtarları.</summary>
    public const string Ana = "ana", Isler = "isler", Operasyon = "operasyon", Finans = "finans",
        Musteri = "musteri", Ekip = "ekip", Rapor = "rapor", Uygulama = "uygulama";

    /// <summary>
    /// Operasyon sekmesinin işletme türüne göre tam adı, kısa adı ve simgesi.
    /// Tanımsız işletme türleri "Operasyon" adıyla durur.
    /// </summary>
    public static (string Tam, string Kisa, string Simge) OperasyonAdi(string sistem) => sistem switch
    {
        "insaat" or "insaat_firma" => ("Şantiyeler", "Şantiyeler", "\uE80F"),
        "elektrik" or "mekanik" => ("İşler ve servis", "İşler", "\uE90F"),
        "ihale" => ("İhaleler", "İhaleler", "\uE8A5"),
        "atolye" or "tekstil" or "canta" => ("Üretim", "Üretim", "\uE90F"),
        "pansiyon" or "apart" or "otel" => ("Konaklama", "Konaklama", "\uE787"),
        "restoran" or "catering" or "pastane" or "kafe" => ("Salon ve mutfak", "Salon", "\uE799"),
        "nalbur" or "perakende" => ("Mağaza", "Mağaza", "\uE7BF"),
        "toptan" => ("Satış ve sevk", "Satış", "\uE7B8"),
        "servis" or "oto_servis" => ("Servis", "Servis", "\uE90F"),
        "kuafor" or "temizlik" or "spor" or "oto_yikama" => ("Randevu ve üyelik", "Randevu", "\uE787"),
        "egitim" => ("Eğitim", "Eğitim", "\uE7BE"),
        "mimarlik" or "danismanlik" or "muhendislik" => ("Projeler", "Projeler", "\uE8B7"),
        "lojistik" or "transfer" => ("Seferler", "Seferler", "\uE804"),
        "turizm" or "umre" or "tur" => ("Turlar", "Turlar", "\uE709"),
        "emlak" => ("Portföy", "Portföy", "\uE80F"),
        "eticaret" => ("Siparişler", "Siparişler", "\uE7BF"),
        "web_yonetim" => ("Web sitesi", "Web", "\uE774"),
        "etkinlik" => ("Etkinlikler", "Etkinlik", "\uE787"),
        "tarim" => ("Tarım", "Tarım", "\uE7C3"),
        "hayvancilik" => ("Sürü", "Sürü", "\uE7C3"),
        "arac_kiralama" => ("Kiralama", "Kiralama", "\uE804"),
        "satis_crm" => ("Satış", "Satış", "\uE716"),
        "depo" or "on_muhasebe" => ("Stok ve depo", "Stok", "\uE7B8"),
        _ => ("Operasyon", "Operasyon", "\uE90F"),
    };

    /// <summary>Sekmenin başlık bilgisi: sekme + işletmeye göre ad, simge ve açıklama.</summary>
    public static KabukHedefi Hedef(string anahtar, string? sistem = null)
    {
        // The Operasyon tab has no entry in Sabit because its names depend on the business type; a
        // null or unlisted sistem falls to the default arm and gives "Operasyon".
        if (anahtar == Operasyon)
        {
            var (tam, kisa, simge) = OperasyonAdi(sistem);
            // The name is lowercased with Turkish casing so the dotted capital maps correctly,
            // e.g. "İşler ve servis" yields "Günlük işler: işler ve servis".
            return new KabukHedefi(Operasyon, tam, kisa, simge, "Günlük işler: " + tam.ToLower(new CultureInfo("tr-TR")));
        }
        // Any other key must be one of the seven Sabit entries; an unknown key makes the indexer
        // throw KeyNotFoundException.
        var (t, k, s, m) = Sabit[anahtar];
        return new KabukHedefi(anahtar, t, k, s, m);
    }

    /// <summary>Operasyon dışındaki sekmelerin tam adı, kısa adı, simgesi ve açıklaması.</summary>
    private static readonly Dictionary<string, (string Tam, string Kisa, string Simge, string Mesaj)> Sabit = new()
    {
        [Ana] = ("Ana Sayfa", "Ana Sayfa", "\uE80F", "Bugün, öncelikler ve hızlı işlemler"),
        [Isler] = ("İşlerim", "İşlerim", "\uE73A", "Görevleriniz, bildirimleriniz ve kişisel alanınız"),
        [Finans] = ("Finans", "Finans", "\uE825", "Para girişi ve çıkışı, kasa / banka, vadeler ve belgeler"),
        [Musteri] = ("Müşteriler", "Müşteriler", "\uE716", "Müşteri ve tedarikçiler, satış fırsatları"),
        [Ekip] = ("Ekip", "Ekip", "\uE77B", "Personel, puantaj, izin ve personel hesapları"),
        [Rapor] = ("Raporlar", "Raporlar", "\uE9F9", "Raporlar, analizler ve yönetici özeti"),
        [Uygulama] = ("Uygulamalar", "Araçlar", "\uE71D", "Ayarlar, otomasyon, akıllı işlemler ve kayıtlar"),
    };

    /// <summary>
    /// Sayfa anahtarı → sekme ve seviye. Burada olmayan sayfalar Operasyon sekmesine düşer.
    /// </summary>
    private static readonly Dictionary<string, (string Alan, int Seviye)> Kural = new()
    {
        ["genel"] = (Ana, 1),

        // İşlerim
        ["gorevler"] = (Isler, 1),
        ["bildirimler"] = (Isler, 1),
        ["kurum/benim"] = (Isler, 1),
        ["personel/hesabim"] = (Isler, 1),
        ["proje/zaman"] = (Isler, 1),
        ["kurum/duyurular"] = (Isler, 2),

        // Finans
        ["muhasebe/hareketler"] = (Finans, 1),
        ["muhasebe/belgeler"] = (Finans, 1),
        ["muhasebe/hesaplar"] = (Finans, 1),
        ["muhasebe/vade"] = (Finans, 1),
        ["muhasebe/ceksenet"] = (Finans, 2),
        ["konaklama/gider"] = (Finans, 2),
        ["kurs/taksitler"] = (Finans, 2),
        ["konaklama/vergi"] = (Finans, 3),

        // Müşteriler
        ["muhasebe/cariler"] = (Musteri, 1),
        ["muhasebe/crm"] = (Musteri, 1),
        ["konaklama/misafirler"] = (Musteri, 1),
        ["emlak/talepler"] = (Musteri, 1),
        ["uyelik"] = (Musteri, 1),

        // Ekip
        ["personel/liste"] = (Ekip, 1),
        ["personel/puantaj"] = (Ekip, 1),
        ["personel/calisma"] = (Ekip, 1),
        ["personel/izin"] = (Ekip, 1),
        ["personel/atama"] = (Ekip, 2),
        ["personel/hesaplar"] = (Ekip, 2),
        ["personel/masraflar"] = (Ekip, 2),
        ["personel/gelisim"] = (Ekip, 3),
        ["sirket/organizasyon"] = (Ekip, 3),

        // Raporlar
        ["raporlar"] = (Rapor, 1),
        ["patron"] = (Rapor, 1),
        ["muhasebe/finans"] = (Rapor, 1),
        ["muhasebe/karlilik"] = (Rapor, 2),
        ["karar"] = (Rapor, 2),
        ["ai"] = (Rapor, 2),
        ["operasyon"] = (Rapor, 2),

        // Uygulamalar
        ["ayarlar"] = (Uygulama, 1),
        ["otomasyon"] = (Uygulama, 2),
        ["akilli"] = (Uygulama, 2),
        ["kurum/bilgi"] = (Uygulama, 2),
        ["islem-gecmisi"] = (Uygulama, 3),

        // Operasyon tanımları
        ["tanim/depolar"] = (Operasyon, 3),
        ["operasyon/lot"] = (Operasyon, 3),
        ["operasyon/teslimat"] = (Operasyon, 2),
        ["operasyon/filo"] = (Operasyon, 2),
        ["ihale/poz"] = (Operasyon, 3),
        ["ihale/analiz"] = (Operasyon, 3),
        ["ihale/ym"] = (Operasyon, 2),
        ["konaklama/fiyat"] = (Operasyon, 2),
        ["konaklama/birimler"] = (Operasyon, 3),
        ["randevu/tanim"] = (Operasyon, 2),
        ["adisyon/menu"] = (Operasyon, 2),
        ["pos/varyant"] = (Operasyon, 2),
        ["stok/kritik"] = (Operasyon, 2),
    };

    /// <summary>
    /// Sayfa → çekirdek modül. Modül işletmenin çekirdeğindeyse sayfa Operasyon sekmesine düşer.
    /// </summary>
    private static readonly Dictionary<string, string> CekirdekModul = new()
    {
        ["uyelik"] = "uyelik",
        ["emlak/talepler"] = "emlak",
    };

    /// <summary>
    /// Group titles for pages of the Müşteriler tab; a page missing here lands in that tab's
    /// untitled group.
    /// </summary>
    private static readonly Dictionary<string, string> GrupAdi = new()
    {
        ["muhasebe/cariler"] = "Müşteri ve tedarikçi",
        ["muhasebe/crm"] = "Satış",
        ["konaklama/misafirler"] = "Misafir",
        ["emlak/talepler"] = "Talep",
        ["uyelik"] = "Üyelik",
    };

    /// <summary>
    /// Sayfa düzenini sekmeli kabuk alanlarına çevirir. Aynı anahtar iki kez gelirse ilk konum kazanır;
    /// ekranı olmayan sekmeler çıkarılır, tek gruplu sekmenin grup başlığı kaldırılır.
    /// </summary>
    public static Kabuk Kur(IEnumerable<(string Aile, string Anahtar)> duzen, string sistem, IReadOnlyCollection<string>? cekirdek = null)
    {
        // A null core list is treated as empty, so CekirdekModul then moves no page.
        cekirdek ??= Array.Empty<string>();
        // Every tab in Sira gets an empty work area up front, so Ekle can index alanlar with any
        // tab key; Hedef is called once per tab with the same sistem.
        var alanlar = Sira.ToDictionary(a => a, a => new CalismaAlani(Hedef(a, sistem), new List<AlanGrubu>()));
        // gorulen skips repeated page keys; ilkGruplar records which fallback group titles have
        // already received a page, so only the first page of each gets level 1.
        var gorulen = new HashSet<string>();
        var ilkGruplar = new HashSet<string>();

        // Appends a screen to the named group of a tab and creates the group on first use, so
        // groups keep the order in which their first screen arrived; an empty title is a valid
        // group.
        void Ekle(string alan, string grup, string ekran, int seviye)
        {
            var calismaAlani = alanlar[alan];
            var alanGrubu = calismaAlani.Gruplar.FirstOrDefault(x => x.Baslik == grup);
            if (alanGrubu is null)
            {
                alanGrubu = new AlanGrubu(grup, new List<AlanEkrani>());
                calismaAlani.Gruplar.Add(alanGrubu);
            }
            alanGrubu.Ekranlar.Add(new AlanEkrani(ekran, seviye));
        }

        foreach (var (aile, anahtar) in duzen)
        {
            // HashSet.Add returns false for a key already seen, so a duplicate is skipped and its
            // first position wins.
            if (!gorulen.Add(anahtar)) continue;
            // Pages of the empty or GENEL family get no title here; each branch below substitutes
            // its own default title.
            var grup = aile is "" or "GENEL" ? "" : GezinmeDuzeni.Baslik(aile);
            // The core-module check runs before Kural: with cekirdek containing "uyelik", the
            // "uyelik" page goes to Operasyon at level 1 instead of the Müşteriler tab that Kural
            // gives it.
            if (CekirdekModul.TryGetValue(anahtar, out var cekirdekAile) && cekirdek.Contains(cekirdekAile))
                Ekle(Operasyon, grup == "" ? "Diğer" : grup, anahtar, 1);
            else if (Kural.TryGetValue(anahtar, out var kural))
            {
                // Operasyon rules keep the family title when there is one and take their level
                // from Kural.
                if (kural.Alan == Operasyon) Ekle(Operasyon, grup == "" ? "Araçlar ve tanımlar" : grup, anahtar, kural.Seviye);
                else
                {
                    // Other tabs ignore the family title and choose the group from tab and level:
                    // "personel/gelisim" (Ekip, 3) goes under "Hesap ve gelişim",
                    // "konaklama/vergi" (Finans, 3) under "Gelişmiş", and level-1 pages of those
                    // tabs into the untitled group.
                    var alanGrubu = kural.Alan switch
                    {
                        Musteri => GrupAdi.GetValueOrDefault(anahtar, ""),
                        Ekip => kural.Seviye != 1 ? "Hesap ve gelişim" : "",
                        _ => kural.Seviye == 3 ? "Gelişmiş" : "",
                    };
                    Ekle(kural.Alan, alanGrubu, anahtar, kural.Seviye);
                }
            }
            else
            {
                // Pages covered by no table go to Operasyon under their family title, or under
                // "Diğer" when it is empty.
                var g = grup == "" ? "Diğer" : grup;
                // The first fallback page under each title is level 1 and later ones level 2; the
                // set is shared across the whole layout and keyed by title only.
                var seviye = ilkGruplar.Add(g) ? 1 : 2;
                // Stock pages override that: "stok/urunler" and "stok/durum" are always level 1
                // and every other "stok/" page is level 2. If a group's first page is another
                // "stok/" key, it still uses up the group's level-1 slot, so a later non-stock
                // page of that group also gets 2.
                var stokAna = anahtar is "stok/urunler" or "stok/durum";
                if (anahtar.StartsWith("stok/", StringComparison.Ordinal) && !stokAna) seviye = 2;
                if (stokAna) seviye = 1;
                Ekle(Operasyon, g, anahtar, seviye);
            }
        }

        // Tabs come out in Sira order, and any tab that received no screen is dropped, so the
        // result can hold fewer tabs than Sira lists.
        var sonuc = Sira.Select(a => alanlar[a])
            .Where(a => a.Gruplar.Any(g => g.Ekranlar.Count > 0))
            .ToList();
        for (var i = 0; i < sonuc.Count; i++)
        {
            // A tab left with a single titled group has its title cleared so it shows a flat list;
            // the record is rebuilt with "with" and the same screen list is passed on.
            if (sonuc[i].Gruplar.Count == 1 && sonuc[i].Gruplar[0].Baslik != "")
                sonuc[i] = sonuc[i] with { Gruplar = [new AlanGrubu("", sonuc[i].Gruplar[0].Ekranlar)] };
        }
        return new Kabuk(sonuc);
    }

    /// <summary>Sekmelerin görünüm sırası.</summary>
    public static readonly string[] Sira =
        ["ana", "isler", "operasyon", "finans", "musteri", "ekip", "rapor", "uygulama"];
}
