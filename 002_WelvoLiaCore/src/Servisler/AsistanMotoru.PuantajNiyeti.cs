/*
 * Turns a spoken Turkish sentence into a draft timesheet (puantaj) for one date and, optionally,
 * one open site. PuantajNiyeti first diverts summary and correction requests, then checks for
 * timesheet intent and finds the site and the people. It checks permission, builds a PuantajTaslak
 * and calls DegerleriDagit, which splits the sentence into pieces and writes each piece's day,
 * hour or status onto that piece's people. Soru and Girdi later read the draft rows. The phrase
 * lists are spelled without Turkish letters, so matching relies on text already passed through N
 * or S.
 */
namespace WelvoLia.Core.Servisler;

using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

public sealed partial class AsistanMotoru : ServisTemeli
{
    /// <summary>
    /// Returns the matched open site's id, its name and the word indices it used; Item1 is null
    /// when a site is named only by a suffix pattern and is not found. Returns null when no site is
    /// found.
    /// </summary>
    private (int?, string, HashSet<int>)? SantiyeBul(string n)
    {
        var w = n.Split(' ');
        // Son " degil " sonrası söylenen şantiye aranır.
        int i = n.LastIndexOf(" degil ", System.StringComparison.Ordinal);
        // Example: "agacli degil merkez santiyesi" gives one word before " degil ", so the search
        // starts at index 2, which is "merkez".
        int baslangic = i >= 0 ? n[..i].Split(' ').Length + 1 : 0;
        // Only sites with no actual finish date are candidates.
        var adlilar = Db.Santiyeler.AsNoTracking().Where(x => x.GercekBitis == null).Select(x => new { x.Id, x.Ad, x.Kod }).ToList();
        // Kişi adı ilk kelimeyle çakışmasın diye aktif personelin ilk adları toplanır.
        var kisiIlk = Db.Personeller.AsNoTracking().Where(p => p.Durum == PersonelDurumu.Aktif).Select(p => p.AdSoyad).ToList().Select(a => S(a).Split(' ')[0]).ToHashSet();
        // A single-word match is rejected when that word is an active person's first name; matches
        // of two or more words are always accepted.
        bool KisiDegil(int bas, int son) => bas != son || !kisiIlk.Contains(w[bas]);
        var oran = adlilar.OrderByDescending(x => x.Ad.Length);   // en ayırt edici (uzun ad) ÖNCE
        foreach (var s in oran)
        {
            // Generic words such as "santiye" or "projesi" are dropped, so "Merkez Santiyesi" is
            // matched by "merkez" alone.
            var ad = S(s.Ad).Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Where(t => t is not ("santiye" or "santiyesi" or "projesi" or "proje" or "insaati")).ToArray();
            if (ad.Length == 0) continue;
            // The first contiguous run of words equal to the name's tokens wins; longer names are
            // tried first, so a short name inside a longer one cannot take its place.
            for (int j = baslangic; j + ad.Length <= w.Length; j++)
                if (ad.Select((x, k) => w[j + k] == S(x)).All(b => b) && KisiDegil(j, j + ad.Length - 1))
                    return (s.Id, s.Ad, Enumerable.Range(j, ad.Length).ToHashSet());
        }
        // Tam eşleşme yoksa adın ilk sözcüğü yazım hatası toleransıyla aranır.
        var gej = adlilar.Select(x => (x, ilk: S(x.Ad).Split(' ', System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(t => t is not ("santiye" or "santiyesi")) ?? ""))
            .SelectMany(x => Enumerable.Range(baslangic, System.Math.Max(0, w.Length - baslangic))
                .Where(j => x.ilk.Length >= 4 && w[j].Length >= 4
                    && (w[j].StartsWith(x.ilk[..^1], System.StringComparison.Ordinal) || x.ilk.StartsWith(w[j], System.StringComparison.Ordinal)))
                .Select(j => (x.x, j)))
            .ToList();
        // The fuzzy step accepts a word of at least 4 letters that starts with the name's first
        // token minus its last letter, or is a prefix of that token.
        var esk = gej.Where(x => KisiDegil(x.j, x.j)).ToList();
        // A fuzzy match counts only when exactly one site remains, and only its first hit index is
        // returned.
        if (esk.Select(x => x.x.Id).Distinct().Count() == 1)
            return (esk[0].x.Id, esk[0].x.Ad, new() { esk[0].j });
        // Türkçe durum eki — "agacli santiyesinde" — ad ile ek birlikte yazılır.
        var dur = System.Text.RegularExpressions.Regex.Match(" " + System.String.Join(' ', w.Skip(baslangic)) + " ", @" (\w+) (santiye\w*|santiyesinde|projesinde) ");
        // A word before "santiye..." or "projesinde" is returned as an unknown site name; the
        // demonstratives "bu", "o", "su" and "ayni" are ignored.
        if (dur.Success && dur.Groups[1].Value is not ("bu" or "o" or "su" or "ayni")) return (null, dur.Groups[1].Value, new());
        return null;
    }

    /// <summary>Puantaj niyeti: puantaj sözcükleri ya da bir gün/saat değeri ile bir yazma fiili.</summary>
    private static bool PuantajNiyetiMi(string n)
    {
        if (Var(n, "puantaj", "yevmiye", "tam gun", "yarim gun", "bir bucuk", "gun yaz", "gun yap", "gun isle",
            "calisti", "calistilar", "calismis", "calistik", "gelmedi", "devamsiz", "raporlu", "calisma kaydi"))
            return true;
        // Outside the keyword list, a day or hour value only signals intent together with a write
        // verb.
        return (DegerBul(n) != null || SaatBul(n) != null) && Kelime(n, YazFiil);
    }

    /// <summary>Söylenen saat: sıfırdan büyük ve en çok 24 olmalı; aralık dışı değerde -1 döner.</summary>
    private static decimal? SaatBul(string n)
    {
        const int en = 24;
        const int negatif = -1;   // negatif saat = hata DEĞERİ
        // "... degil 10 saat" gibi bir düzeltmede son söylenen saat okunur.
        var cut = n; if (n.LastIndexOf(" degil ", System.StringComparison.Ordinal) is var ei and >= 0 && System.Text.RegularExpressions.Regex.IsMatch(n[(ei + 7)..], @"\bsaat")) cut = n[(ei + 7)..];
        // "on bir" through "on alti" are joined into one word so the word-number lookup sees a
        // single token.
        var c = " " + System.Text.RegularExpressions.Regex.Replace(cut, @"\bon (bir|iki|uc|dort|bes|alti)\b", "on$1") + " ";
        var m = System.Text.RegularExpressions.Regex.Match(c, @" (\d+)(?:x(\d+))? (bucuk )?saat");
        // The "x" comes from the decimal separator that DegerleriDagit rewrites: "7x5 saat" gives
        // 7.5, and "8 bucuk saat" gives 8.5.
        decimal? s = m.Success ? decimal.Parse(m.Groups[1].Value + (m.Groups[2].Success ? "." + m.Groups[2].Value : ""), System.Globalization.CultureInfo.InvariantCulture) + (m.Groups[3].Success ? 0.5m : 0) : null;
        if (s == null) { var sm = System.Text.RegularExpressions.Regex.Match(c, @" ([a-z]+) (bucuk )?saat"); if (sm != null && sm.Success && SayiSoz.TryGetValue(sm.Groups[1].Value, out var v)) s = v + (sm.Groups[2].Success ? 0.5m : 0); else if (c.Contains(" yarim saat")) s = .5m; }
        // Zero, negative or above 24 returns -1, so callers can tell an invalid hour from no hour
        // (null); "25 saat" gives -1.
        if (s is 0 or > en or < 0) return negatif;
        return s;
    }

    /// <summary>
    /// Absence phrases are checked before sick-leave phrases, so a piece containing both is read as
    /// absent.
    /// </summary>
    private static CalismaDurumu? DurumBul(string n) =>
        Var(n, "gelmedi", "devamsiz", "devamsizlik", "ise gelmedi") ? CalismaDurumu.Devamsiz :
        Var(n, "raporlu", "rapor aldi", "raporu var") ? CalismaDurumu.Rapor : null;

    /// <summary>Puantaj yazma, özet ve düzeltme isteklerini yönlendirir.</summary>
    private AsistanYanit PuantajNiyeti(string s, string ham)
    {
        var n = N(ham);
        // ÖZET ARA ÖNCE: "kim kaç gün çalışmış" bir yazma fiili de içerir — fiil yollarının önüne geçer.
        if (Var(n, "kim kac gun", "kac gun calis", "kac gun calismis", "puantaji goster", "puantaj ozeti", "kimler calisti", "kim calisti", "kac gun gelmis"))
            return PuantajOzet(n);
        if (Var(n, "puantaji duzelt", "puantajini duzelt", "puantaji degistir")) return PuantajDuzeltmeBaslat(n);
        if (PuantajNiyetiMi(n) is false) return null;
        var sar = SantiyeBul(n);
        // The site's word indices are passed so that words already used for the site are not read
        // as a person.
        if (KisiBul(n, sar?.Item3 ?? new()).Count == 0)
            return Var(n, "puantaj", "calisti", "calistilar", "yevmiye", "tam gun", "yarim gun")
                ? new("Kimin için yazayım? Personel adını söyleyin (örn. \"Ahmet bugün 8 saat çalıştı\").", Arac: "puantaj.yaz") : null;
        if (!Yetkili("personel", "puantaj.yaz")) return Yetkisiz("puantaj.yaz");
        // With no date in the text, the draft uses Bugun.
        var t = new PuantajTaslak { Tarih = TarihBul(n, Bugun) ?? Bugun };
        if (sar is { } sA)
        {
            // A site phrase that names no open site stops the flow instead of saving the draft
            // without a site.
            if (sA.Item1 is not { } sId) return new($"\"{sA.Item2}\" adında açık bir şantiye bulamadım. Şantiye adını kontrol edip tekrar söyler misiniz?", Arac: "puantaj.yaz");
            t.SantiyeId = sId; t.SantiyeAd = sA.Item2;
        }
        DegerleriDagit(t, ham, sar?.Item3 ?? new());
        // The draft is stored on B.Puantaj before PuantajSonraki continues with it.
        B.Puantaj = t;
        return PuantajSonraki(t, ham);
    }

    /// <summary>DEĞERLERİ KİŞİLERE DAĞIT: her cümle parçasındaki gün/saat/durum o parçadaki kişilere yazılır;
    /// kişisiz parçadaki değer "hepsi" denmişse herkese, yoksa yalnızca değeri olmayan satırlara uygulanır.</summary>
    private void DegerleriDagit(PuantajTaslak t, string ham, System.Collections.Generic.HashSet<int> santiyeSozcuk)
    {
        var s = System.Text.RegularExpressions.Regex.Replace(ham ?? "", @"(\d)[.,](\d)", "$1x$2");   // ondalık ayracı parçalara bölmesin
        const int en = -1;   // negatif gün/saat = hata DEĞERİ
        // Pieces are split at punctuation and at "ama" / "fakat", each is normalized with S, and
        // empty pieces are dropped.
        var parcalar = System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(
            System.Text.RegularExpressions.Regex.Split(s, @"[,.;!?]+|\bama\b|\bfakat\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase), S), x => x.Length > 0)
            .ToList();
        decimal? hDegisim = null, hSaat = null; CalismaDurumu? hDurum = null; var hepsi = false;
        foreach (var p in parcalar)
        {
            var pA = SantiyeBul(p); var kisiler = KisiBul(p, pA?.Item3 ?? new());
            // Uyari holds only the last warning, because a later invalid piece overwrites an
            // earlier one.
            var saat = SaatBul(p); if (saat == en) { t.Uyari = "Saat 0'dan büyük ve en çok 24 olabilir."; saat = null; }
            // A day value is read only when the piece gives no hour.
            var deger = saat != null ? null : DegerBul(p); if (deger == en) { t.Uyari = "Yalnız yarım (0,5), tam (1), bir buçuk (1,5) ya da iki (2) gün yazabilirim."; deger = null; }
            var durum = DurumBul(p);
            var trip = new System.Collections.Generic.List<PuantajTaslak.Satir>();
            // People with more than one candidate go to Belirsizler with this piece's values.
            // Others reuse their existing row, so a person named twice gets a single row.
            foreach (var k in kisiler)
                if (k.Adaylar.Count > 1) t.Belirsizler.Add(new() { Ham = k.Ham, Adaylar = k.Adaylar, Deger = deger, Saat = saat, Durum = durum });
                else
                {
                    var (pid, pad) = k.Adaylar[0];
                    var s1 = t.Satirlar.FirstOrDefault(x => x.PersonelId == pid);
                    if (s1 == null) { s1 = SatirYap(pid, pad, t); t.Satirlar.Add(s1); }
                    trip.Add(s1);
                }
            // Only non-null fields are written, so a later piece overwrites just the fields it
            // states.
            if (trip.Count > 0)
                foreach (var s1 in trip)
                {
                    if (deger != null) s1.Deger = deger;
                    if (saat != null) s1.Saat = saat;
                    if (durum != null) s1.Durum = durum.Value;
                }
            else if (deger != null || saat != null || durum != null)
            {
                // Kişisiz parça: ilk söylenen değer sonradan satırlara dağıtılmak üzere saklanır.
                hDegisim ??= deger; hSaat ??= saat; hDurum ??= durum; hepsi |= Kelime(p, HepsiKelime) || Var(p, "geri kalan", "her birine", "hepsine de", "ucune de", "ikisine de");
            }
            // The count is checked against everyone found up to and including this piece.
            HepsiSayiDenetle(t, p);
        }
        // Example: "Ahmet ve Ali calisti, 8 saat" gives both rows no values in the first piece,
        // then the personless "8 saat" sets Saat=8 on both. Without a "hepsi" word, rows that
        // already have a value or a non-working status keep it.
        foreach (var satir in t.Satirlar.Where(x => hepsi || (x.Deger == null && x.Saat == null && x.Durum == CalismaDurumu.Calisti)))
        {
            if (hDegisim != null) satir.Deger = hDegisim;
            if (hSaat != null) satir.Saat = hSaat;
            if (hDurum != null) satir.Durum = hDurum.Value;
        }
        // Unlike rows, ambiguous entries only get their empty fields filled, even when "hepsi" was
        // said.
        foreach (var b in t.Belirsizler.Where(x => hepsi || (x.Deger == null && x.Saat == null)))
        {
            if (b.Deger == null) b.Deger = hDegisim;
            if (b.Saat == null) b.Saat = hSaat;
            if (b.Durum == null) b.Durum = hDurum;
        }
    }

    /// <summary>"ikisine", "ucune" gibi sayılı sözde söylenen kişi sayısı bulunanla tutmuyorsa uyarı yazar.</summary>
    private void HepsiSayiDenetle(PuantajTaslak t, string p)
    {
        // Example: "ikisine 8 saat" when three people were found writes "2 kişi dediniz ama 3 kişi
        // buldum".
        var adet = Kelime(p, new[] { "ikisine", "ikisini", "ikisi" }) ? 2
            : Kelime(p, new[] { "ucune", "ucunu", "ucu" }) ? 3
            : Kelime(p, new[] { "dordune", "dordunu" }) ? 4
            : Kelime(p, new[] { "besine" }) ? 5 : 0;
        var bulunan = t.Satirlar.Count + t.Belirsizler.Count;
        if (adet > 0 && adet != bulunan)
            t.Uyari = $"{adet} kişi dediniz ama {bulunan} kişi buldum; listeyi kontrol edin.";
    }

    private PuantajTaslak.Satir SatirYap(int id, string ad, PuantajTaslak t)
    {
        // First throws if the id has no personnel record.
        var p = Db.Personeller.AsNoTracking().First(x => x.Id == id);
        // Ücret türü, puantaj tarihinde geçerli olan türdür.
        return new PuantajTaslak.Satir { PersonelId = id, Ad = ad, Tur = PersonelServisi.UcretTuruTarihte(p, t.Tarih) };
    }

    private static string Soru(PuantajTaslak.Satir x)
    {
        // Removed rows and non-working statuses need no question.
        if (x.Sil || x.Durum != CalismaDurumu.Calisti) return null;
        // Arm order matters: a daily row with hours is asked for days even when it already has a
        // day value, and any other wage type is accepted only with no hours and a day value that
        // is absent or 1.
        return x.Tur switch
        {
            UcretTuru.Gunluk when x.Saat != null => $"{x.Ad} günlük (yevmiye) ücretli; saat değil gün yazılır. Kaç gün yazayım: yarım, tam, bir buçuk ya da iki?",
            UcretTuru.Gunluk when x.Deger == null => $"{x.Ad} için kaç gün yazayım? Yarım, tam, bir buçuk ya da iki gün diyebilirsiniz.",
            UcretTuru.Gunluk => null,
            UcretTuru.Saatlik when x.Saat == null && x.Deger == null => $"{x.Ad} kaç saat çalıştı?",
            UcretTuru.Saatlik when x.Saat == null && x.Deger != null => $"{x.Ad} saatlik ücretli; gün değil saat yazılır. Kaç saat çalıştı?",
            UcretTuru.Saatlik => null,
            _ when x.Saat != null || (x.Deger is { } g && g != 1) => $"{x.Ad} aylık maaşlı; gün ya da saat yazılmaz, \"çalıştı\" olarak işaretlenir (maaşa ek ödeme doğmaz). \"{x.Ad.Split(' ')[0]} çalıştı olarak yaz\" ya da \"{x.Ad.Split(' ')[0]}'i çıkar\" diyebilirsiniz.",
            _ => null,
        };
    }

    /// <summary>Taslak satırını çalışma girdisine çevirir: saat yalnız saatlik, gün yalnız günlük ücretlide; şantiye yalnız çalışılan günde.</summary>
    private CalismaGirdisi Girdi(PuantajTaslak t, PuantajTaslak.Satir x)
    {
        // Hours pass only for hourly workers, days only for daily workers, and the site only on a
        // working day, so monthly rows carry neither hours nor days.
        var calisti = x.Durum == CalismaDurumu.Calisti;
        return new CalismaGirdisi(x.PersonelId, t.Tarih,
            calisti && x.Tur == UcretTuru.Saatlik ? x.Saat : null,
            calisti && x.Tur == UcretTuru.Gunluk ? x.Deger : null,
            x.Durum, 0m,
            calisti ? t.SantiyeId : null,
            null, "MIVODOR AI (kullanıcı onayıyla)", true);
    }
}
