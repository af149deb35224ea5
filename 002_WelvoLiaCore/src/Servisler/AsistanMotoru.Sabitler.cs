/*
 * Static, read-only tables for the assistant engine: the tool catalogue, Turkish keyword lists,
 * number and month words, and regexes for prices and corrections. Each tool entry pairs a name
 * with a description, a risk level, a module, a permission and, for write actions, an approval
 * flag. Every field is static readonly, so all instances share one copy. The word lists are
 * written without Turkish diacritics, so they only match text in that same folded form.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Platform;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Yerel asistan motoru (çekirdek).</summary>
public sealed partial class AsistanMotoru : ServisTemeli
{
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Asistanın kullanabildiği araçlar/skiller — güvenlik sınırı.</summary>
    public static readonly AracTanim[] Araclar =
    {
        new("ekran.ac", "Yetkili bir ekranı açar", AracRisk.Dusuk, "", ""),
        new("kayit.ara", "Yetkili kayıtları arar", AracRisk.Dusuk, "", ""),
        new("gunluk.ozet", "Bugün ilgilenilmesi gerekenler (iş kutusu)", AracRisk.Dusuk, "", ""),
        new("finans.tahsilat", "Dönem tahsilat toplamı", AracRisk.Dusuk, "muhasebe", "muhasebe.gor"),
        new("finans.nakit", "Nakit akışı tahmini (çıkışlar)", AracRisk.Dusuk, "muhasebe", "muhasebe.gor"),
        new("finans.geciken", "Vadesi geçen alacaklar", AracRisk.Dusuk, "muhasebe", "muhasebe.gor"),
        new("proje.zarar", "Zarar eden proje / şantiye", AracRisk.Dusuk, "santiye", "santiye.maliyet"),
        new("stok.durum", "Ürünün depo bazında stoğu", AracRisk.Dusuk, "stok", "stok.gor"),
        new("stok.kritik", "Kritik stoklar", AracRisk.Dusuk, "stok", "stok.gor"),
        new("stok.cikis", "Stok çıkışı (şantiye tüketimi / fire)", AracRisk.Yuksek, "stok", "stok.yaz", Onayli: true),
        new("stok.giris", "Stok girişi (satın alma; birim maliyetle)", AracRisk.Orta, "stok", "stok.yaz", Onayli: true),
        new("personel.alacak", "Personelin kalan ücret alacağı", AracRisk.Dusuk, "personel", "personel.ucret"),
        new("personel.ucret_ode", "Personelin kalan ücretini öder (kasa/banka hareketi)", AracRisk.Yuksek,
            "personel", "personel.finans.yaz", Onayli: true),
        new("masaustu", "Müzik, ses ve izinli uygulamalar (MIVODOR Voice AI Pro)", AracRisk.Orta, "aipro", ""),
        new("banka.transfer", "Gerçek para transferi — DESTEKLENMEZ", AracRisk.Kisitli, "", "", Onayli: true),
        // Kişisel Finans
        new("kisisel.harcama", "Dönem harcaması ve en çok harcanan kategoriler", AracRisk.Dusuk, "kisisel", "kisisel.gor"),
        new("kisisel.gelir", "Dönem geliri", AracRisk.Dusuk, "kisisel", "kisisel.gor"),
        new("kisisel.butce", "Bütçe durumu ve aşılan bütçeler", AracRisk.Dusuk, "kisisel", "kisisel.gor"),
        new("kisisel.yukumluluk", "Yaklaşan fatura, abonelik, taksit ödemeleri", AracRisk.Dusuk, "kisisel", "kisisel.gor"),
        new("kisisel.abonelik", "Aktif abonelikler ve aylık toplamı", AracRisk.Dusuk, "kisisel", "kisisel.gor"),
        new("kisisel.hedef", "Birikim hedeflerinin ilerlemesi", AracRisk.Dusuk, "kisisel", "kisisel.gor"),
        new("kisisel.borc", "Açık borç ve alacaklar", AracRisk.Dusuk, "kisisel", "kisisel.gor"),
        new("kisisel.belge_bitis", "Süresi yaklaşan belge, sigorta ve garantiler", AracRisk.Dusuk, "kisisel", "kisisel.belge"),
        new("kisisel.islem_ekle", "Gelir / gider kaydı (onayla)", AracRisk.Orta, "kisisel", "kisisel.yaz", Onayli: true),
        // Puantaj
        new("puantaj.yaz", "Puantaj girer / düzeltir: 0,5 / 1 / 1,5 / 2 gün, birden çok kişi (onayla)", AracRisk.Orta, "personel", "puantaj.yaz", Onayli: true),
        new("puantaj.ozet", "Kim kaç gün çalıştı (hafta / ay)", AracRisk.Dusuk, "personel", "puantaj.gor"),
        new("gorev.hatirlat", "Kendine hatırlatma (görev) kurar (onayla)", AracRisk.Dusuk, "", "", Onayli: true),
        new("kisisel.fatura_ode", "Faturayı ödendi işaretler (onayla)", AracRisk.Orta,
            "kisisel", "kisisel.yaz", Onayli: true),
        // Kurumsal — salt-okur
        new("kurumsal.onaylarim", "Onayımı bekleyen talepler", AracRisk.Dusuk, "", ""),
        new("kurumsal.birim", "Şube / departman gelir-gider", AracRisk.Dusuk, "kurumsal", "kurumsal.gor"),
        new("kurumsal.karsilastir", "Şubeleri karşılaştırır", AracRisk.Dusuk, "kurumsal", "kurumsal.gor"),
        new("kurumsal.butce_asan", "Bütçesini aşan birimler", AracRisk.Dusuk, "kurumsal", "kurumsal.gor"),
        new("kurumsal.kadro", "Personel açığı olan birimler", AracRisk.Dusuk, "kurumsal", "kurumsal.gor"),
        new("kurumsal.ozet", "Yönetim özeti (yasal tablo değildir)", AracRisk.Dusuk, "kurumsal", "kurumsal.gor"),
    };

    /// <summary>
    /// These are folded forms of the verb "pay". They contain no ö, so raw "öde" would not match
    /// them.
    /// </summary>
    private static readonly string[] OdemeKelime = { "ode", "odeyelim", "odeyin", "odensin", "odeyiver", "odeyeyim" };

    /// <summary>Yazma onayı için geçerlilik süresi.</summary>
    public static readonly TimeSpan OnaySuresi = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The pattern has two alternatives. Group 1 captures a number that follows a price keyword and
    /// whitespace, so "tanesi 12,5" gives "12,5". Group 2 captures a number before "lira" or "tl",
    /// so "40 tl" gives "40". Only one of the two groups is set per match. The decimal part may use
    /// a dot or a comma. No options are set, so matching is case-sensitive and "40 TL" does not
    /// match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FiyatRx =
        new(@"(?:tanesi|birim fiyati?|fiyati?|fiyatla|maliyeti?)\s+(\d+(?:[.,]\d+)?)|(\d+(?:[.,]\d+)?)\s*(?:lira|tl)\b");

    /// <summary>
    /// One entry, "yazar misin", contains a space, so it can only match against a phrase and not a
    /// single token. The list also includes past "worked" forms, not only imperatives.
    /// </summary>
    private static readonly string[] YazFiil =
        { "yaz", "yazin", "yazar misin", "yap", "yapin", "isle", "gir", "girin", "ekle", "olsun", "calisti", "calistilar", "calismis", "calistik" };

    /// <summary>
    /// The entry "geri kalanlara" is two words. Several entries are prefixes of others, for example
    /// "hepsi" and "hepsine".
    /// </summary>
    private static readonly string[] HepsiKelime =
        { "hepsine", "hepsini", "hepsi", "herkese", "hepimize", "ikisine", "ikisini", "ikisi", "ucune", "ucunu", "ucu", "dordune", "dordunu", "besine", "digerlerine", "kalanlara", "geri kalanlara", "tumune" };

    /// <summary>
    /// The list starts with the empty string, so a bare stem with no suffix also counts. Suffixes
    /// come in vowel-harmony pairs such as e/a and in/un, written without ı or ü.
    /// </summary>
    private static readonly string[] Ekler =
        { "", "e", "a", "ye", "ya", "i", "u", "yi", "yu", "in", "un", "nin", "nun", "le", "la", "yle", "yla", "de", "da", "te", "ta", "den", "dan", "ten", "tan", "ler", "lar", "ide", "ida" };

    /// <summary>
    /// The set uses an ordinal comparer, so lookups are exact and case-sensitive. It mixes number
    /// words, day words, command verbs, confirmations and connectives.
    /// </summary>
    private static readonly HashSet<string> Ayrilmis = new(StringComparer.Ordinal)
        { "yarim", "tam", "gun", "gunu", "bir", "bucuk", "iki", "uc", "dort", "bes", "yaz", "yazin", "yap", "yapin", "bugun", "dun", "dunku", "yarin", "evvelsi", "onceki", "cikar", "cikart", "ekle", "degil", "saat", "sekiz", "dokuz", "yedi", "alti", "on", "santiye", "santiyesi", "santiyesinde", "hepsine", "hepsi", "ucune", "ikisine", "dordune", "calisti", "calistilar", "calismis", "calismadi", "gelmedi", "puantaj", "puantaji", "mivodor", "hey", "ve", "de", "da", "ile", "sil", "olsun", "evet", "hayir", "tamam", "onayla", "iptal", "yerine", "listeden", "liste", "normal", "cift", "yevmiye", "kim", "kac", "hafta", "ay", "bu", "gecen", "isle", "gir", "duzelt", "olarak" };

    /// <summary>
    /// Compound numbers are single words, so "onbes" is 15. The map has no entry above 16. Ordinal
    /// keys match only lowercase folded input.
    /// </summary>
    private static readonly Dictionary<string, int> SayiSoz = new(StringComparer.Ordinal)
    {
        ["bir"] = 1, ["iki"] = 2, ["uc"] = 3, ["dort"] = 4, ["bes"] = 5, ["alti"] = 6, ["yedi"] = 7,
        ["sekiz"] = 8, ["dokuz"] = 9, ["on"] = 10, ["onbir"] = 11, ["oniki"] = 12, ["onuc"] = 13, ["ondort"] = 14, ["onbes"] = 15, ["onalti"] = 16,
    };

    /// <summary>
    /// There are three alternatives. "X degil Y" can appear anywhere after the start or whitespace
    /// and fills groups 1 and 2, so "1 degil 1,5" gives "1" and "1,5". "[hayir] X
    /// olsun/olacak/yap/yaz" must sit at the start and fills group 3. "hayir X" must be the whole
    /// text and fills group 4, so "hayir 2" gives "2".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DuzeltRx = new(
        @"(?:^|\s)(\d+(?:[.,]\d+)?)\s+degil\s+(\d+(?:[.,]\d+)?)|^(?:hayir\s+)?(\d+(?:[.,]\d+)?)\s+(?:olsun|olacak|yap|yaz)(?:\s|$)|^hayir\s+(\d+(?:[.,]\d+)?)$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// These are the allowed day counts in half-day steps from 0.5 to 2. They match the values
    /// listed in the puantaj.yaz tool description.
    /// </summary>
    private static readonly decimal[] PuantajDegerleri = { 0.5m, 1m, 1.5m, 2m };

    /// <summary>İsim anma — metindeki konum, aday kişiler ve ham ifade.</summary>
    private sealed record Anma(int Bas, int Son, List<(int Id, string Ad)> Adaylar, string Ham);

    /// <summary>
    /// The months are in calendar order, so index i is month i+1. For example, "mayis" at index 4
    /// is month 5.
    /// </summary>
    private static readonly string[] Aylar =
        { "ocak", "subat", "mart", "nisan", "mayis", "haziran", "temmuz", "agustos", "eylul", "ekim", "kasim", "aralik" };
}
