/*
 * Turns assistant requests into three kinds of replies: marking a bill as paid, setting a reminder
 * from natural-language time phrases, and answering corporate questions about approvals, budgets,
 * staffing and branch or department figures. Write actions do not run at once: they put a
 * BekleyenIslem holding a summary and a closure into B.Bekleyen and return a yes/no reply, so the
 * write happens only after confirmation. Read requests return their answer directly. The keyword
 * checks on s use lowercase, unaccented forms such as "yarin" and "gun sonra", so s is expected in
 * that form, while ham is the user's raw text.
 */
using System.Text.RegularExpressions;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Yönetici Asistanı — yerel, kural tabanlı, çevrimdışı.
/// Her anlayabildiği niyet güvenli: okuma ise anında, yazma ise
/// önce ÖZET + Onay-Kapısı (Restorasyon D7). Yapamadığı için
/// boş cevap yok; öneri ister.
/// </summary>
public sealed partial class AsistanMotoru : ServisTemeli
{
    /// <summary>
    /// Needs both the kisisel.yaz permission and a writable license. With no matching bill it asks
    /// for the name. With several it lists their names as choices. With exactly one it goes on to
    /// the confirmation step.
    /// </summary>
    private AsistanYanit FaturaOdeHazirla(KisiselServisi ks, string s, decimal? tutarTl)
    {
        if (!O.Var("kisisel.yaz") || !O.Lisans.Yazilabilir)
            return Yetkisiz("kisisel.fatura_ode");
        // A bill matches when any word of its name longer than two characters is found in s. A
        // word shared by several bill names therefore matches all of them and leads to the
        // ambiguity reply.
        var adaylar = ks.Faturalar().Where(f => S(f.Ad).Split(' ')
            .Any(w => w.Length > 2 && Var(s, w))).ToList();
        if (adaylar.Count == 0)
            return new AsistanYanit("Hangi faturayı ödendi işaretleyeyim? Adını söyleyin (ör. \"elektrik faturası ödendi\").",
                "kisisel/faturalar", null, false, null, "", false, null, "kisisel.fatura_ode");
        if (adaylar.Count > 1)
            return new AsistanYanit("Birden çok eşleşen fatura var: " + string.Join(", ", adaylar.Select(x => x.Ad)) + ". Tam adını söyleyin.",
                null, null, false, adaylar.Select(x => x.Ad).ToList(), "", false, null, "kisisel.fatura_ode");
        var f = adaylar[0];
        // A spoken amount counts only when it is above zero, and it is converted to kuruş.
        // Otherwise the bill's expected amount is used.
        var tutar = tutarTl is > 0 ? Kurus(tutarTl.Value) : f.BeklenenKurus;
        return FaturaOdemeOnayi(f, tutar);
    }

    /// <summary>
    /// The summary mentions the expense movement only when the bill has an account, the same
    /// condition that sets gider. The second delegate rebuilds this confirmation for the same bill
    /// with a new amount.
    /// </summary>
    private AsistanYanit FaturaOdemeOnayi(KsFatura f, long tutar)
    {
        var odeme = "kisisel.fatura_ode";
        var ozet = $"{f.Ad} · {Tarih.Yaz(f.SonrakiTarih)} dönemi · {Para.Yaz(tutar)} ödendi" + (f.HesapId is null ? "" : " · gider hareketi yazılacak");
        // The id and flag are copied into locals so the confirm closure uses these values when it
        // runs later.
        var fid = f.Id; var gider = f.HesapId is not null;
        B.Bekleyen = new BekleyenIslem(odeme, ozet,
            () => { new KisiselServisi(Db, O).FaturaOde(fid, tutar, Bugun, gider); return $"İşaretlendi: {ozet}."; },
            yeni => FaturaOdemeOnayi(f, yeni));
        return new AsistanYanit(ozet + " — onaylıyor musunuz?", null, null, true,
            new[] { "Evet", "Hayır" }, "", false, null, odeme);
    }

    /// <summary>
    /// Doğal dilde hatırlatma zamanı: "yarın", "haftaya", "3 gün sonra",
    /// "25.05", "25 Mayıs". Saat yoksa 09:00.
    /// </summary>
    internal DateTime? HatirlatmaZamani(string s)
    {
        // The keywords bugun, yarin and haftaya are checked first, then "N gun sonra", which
        // overrides them. A dd.mm[.yyyy] date or a "day month-name" form is used only if nothing
        // earlier matched.
        DateOnly? d = null;
        if (Var(s, "bugun")) d = Bugun;
        else if (Var(s, "yarin")) d = Bugun.AddDays(1);
        else if (Var(s, "haftaya")) d = Bugun.AddDays(7);
        // For example, "3 gun sonra" gives today plus 3 days. Up to three digits are accepted.
        var mg = Regex.Match(s, @"(\d{1,3}) gun sonra");
        if (mg.Success) d = Bugun.AddDays(int.Parse(mg.Groups[1].Value));
        // The day is checked against the month length in the given year, or in the current year
        // when none is given. So "31.04" is rejected and falls through to the month-name forms.
        var mc = Regex.Match(s, @"(?:^|\s)(\d{1,2})\.(\d{1,2})(?:\.(\d{4}))?(?:\s|$)");
        if (d is null && mc.Success && int.TryParse(mc.Groups[1].Value, out var gc) && int.TryParse(mc.Groups[2].Value, out var aa) && aa is >= 1 and <= 12 && gc >= 1
            && gc <= DateTime.DaysInMonth(mc.Groups[3].Success ? int.Parse(mc.Groups[3].Value) : Bugun.Year, aa))
            d = new DateOnly(mc.Groups[3].Success ? int.Parse(mc.Groups[3].Value) : Bugun.Year, aa, gc);
        for (var i = 0; d is null && i < 12; i++)
        {
            // Month names are tried in order from Aylar. The day limit uses the current year, so
            // 29 for the second month is accepted only in a leap year.
            var ma = Regex.Match(s, @"(?:^|\s)(\d{1,2}) " + Aylar[i]);
            var g = ma.Success ? int.Parse(ma.Groups[1].Value) : 0;
            if (g >= 1 && g <= DateTime.DaysInMonth(Bugun.Year, i + 1)) d = new DateOnly(Bugun.Year, i + 1, g);
        }
        if (d is null) return null;
        // A date before today moves forward one year. For example, "25.05" said on 1 June gives 25
        // May of next year. This applies even when a year was written explicitly.
        if (d < Bugun) d = d.Value.AddYears(1); // geçmiş tarih → gelecek yıl
        var saat = new TimeOnly(9, 0);
        // Groups 1–2 match "saat 10" or "saat 10:30"/"saat 10.30". Groups 3–4 match a bare
        // "14:30". A missing minute is read as 0.
        var mt = Regex.Match(s, @"(?:saat\s*)(\d{1,2})(?:[:.](\d{2}))?|(?:^|\s)(\d{1,2}):(\d{2})(?:\s|$)");
        if (mt.Success)
        {
            var hp = mt.Groups[1].Success ? mt.Groups[1].Value : mt.Groups[3].Value;
            var mp = mt.Groups[2].Success ? mt.Groups[2].Value : mt.Groups[4].Success ? mt.Groups[4].Value : "0";
            int.TryParse(hp, out var hh); int.TryParse(mp, out var mm);
            // An out-of-range time such as "saat 25" is ignored and the default 09:00 is kept.
            if (hh is >= 0 and < 24 && mm is >= 0 and < 60) saat = new TimeOnly(hh, mm);
        }
        return d.Value.ToDateTime(saat);
    }

    private AsistanYanit HatirlatmaHazirla(string s, string ham)
    {
        // Only the license is checked here, not a permission.
        if (!O.Lisans.Yazilabilir) return Yetkisiz("gorev.hatirlat");
        // Başlık: komut sözcükleri ve tarih ifadeleri sökülür, kalan öz söz.
        var baslik = string.Join(' ', new string(ham.ToLower(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))
            .Select(c => c switch { 'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', _ => char.IsLetterOrDigit(c) || c is '.' or ':' ? c : ' ' }).ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim('.', ':')).Where(w => w.Length > 0));
        // The raw text is lowercased with the Turkish culture, Turkish letters are folded to
        // ASCII, and punctuation other than '.' and ':' becomes spaces. For example, "Yarın saat
        // 10'da" becomes "yarin saat 10 da" and resolves to tomorrow at 10:00.
        var when = HatirlatmaZamani(baslik);
        if (when is null)
            return new AsistanYanit("Ne zaman hatırlatayım? Örneğin \"yarın saat 10'da elektrik faturasını hatırlat\".",
                null, null, false, null, "", false, null, "gorev.hatirlat");
        // A time earlier than now is refused. For example, "bugün saat 8" said after 08:00 lands
        // here, because a date equal to today is not moved to next year.
        if (when < Simdi) return new AsistanYanit("Bu zaman geçmişte; ileri bir zaman söyleyin.",
            null, null, false, null, "", false, null, "gorev.hatirlat");
        // The title comes from the raw text with command words, relative day words, "saat" times
        // with their suffixes, and "N gün sonra" replaced by spaces.
        var t = Regex.Replace(ham, @"(?i)\b(mivodor|hatırlat(?:ır mısın)?|hatirlat|bana|lütfen|bugün|yarın|haftaya|saat\s*\d{1,2}([:.]\d{2})?('?[dt][ae])?|\d+\s*gün\s*sonra)\b[,.]?", " ");
        t = Regex.Replace(t, @"\s+", " ").Trim(' ', ',', '.', '\'');
        // A title shorter than three characters falls back to a generic one, and a long one is cut
        // to 120 characters.
        if (t.Length < 3) t = "Hatırlatma";
        if (t.Length > 120) t = t[..120];
        var ozet = $"\"{t}\" · {when:dd.MM.yyyy HH\\:mm}";
        // On confirmation a task is saved, assigned to the current user and due at the parsed
        // time. The reply quotes the task's number. No amount-change delegate is given here.
        B.Bekleyen = new BekleyenIslem("gorev.hatirlat", ozet, () => {
            var g = new GorevServisi(Db, O).Kaydet(new Gorev {
                Baslik = t, AtananId = O.Kullanici.Id, Son = when,
                Aciklama = "MIVODOR asistan ile (kullanıcı onayıyla)" });
            return $"Hatırlatma kuruldu: {ozet} ({g.No}).";
        });
        return new AsistanYanit(ozet + " için hatırlatma kurayım mı?", null, null, true,
            new[] { "Evet", "Hayır" }, "", false, null, "gorev.hatirlat");
    }

    /// <summary>
    /// Returns null when no corporate intent matches, so the caller can try other handlers. The
    /// order of checks decides which intent wins when several keyword sets appear.
    /// </summary>
    private AsistanYanit KurumsalNiyet(string s)
    {
        // Onay bekleyenler — modülden bağımsız (her kullanıcının genel görünümü).
        if (Var(s,"onayimi bekleyen","onay bekleyen","onaylamam gereken","onayimda"))
        {
            var k = new KritikOnayServisi(Db, O);
            List<KritikOnayTalebi> bek;
            try { bek = k.Liste().Where(k.SiraBende).ToList(); }
            catch (YetkiHatasi) { return Yetkisiz("kurumsal.onaylarim"); }
            return new AsistanYanit(bek.Count == 0 ? "Onayınızı bekleyen talep yok." : $"Onayınızı bekleyen {bek.Count} talep var.",
                "ayarlar", null, false, null, "Onay akışı", false, null, "kurumsal.onaylarim");
        }
        if (!O.ModulAcik("kurumsal")) return null;

        // Şube / departman raporu — önce yetki: yoksa erişim iddiası değil,
        // açık "görmüyorum" cevabı. Bu refleks sayım öncesi gelir.
        if (!O.Var("kurumsal.gor"))
            return Var(s, "sube", "departman", "birim", "kadro") ? Yetkisiz("kurumsal.birim") : null;
        var ks = new KurumsalServisi(Db, O);
        // "gecen ay" uses last month. Otherwise the period runs from the first of the current
        // month through today.
        var (b, e) = Var(s, "gecen ay")
            ? GecenAy()
            : (new DateOnly(Bugun.Year, Bugun.Month, 1), Bugun);

        if (Var(s, "butcesini asan", "butceyi asan", "butce asimi", "butcesi asilan"))
        {
            var asan = ks.ButceDurumu().Where(x => x.Asildi).ToList();
            return new AsistanYanit(asan.Count == 0 ? "Bütçesini aşan birim yok."
                : "Bütçesini aşan: " + string.Join(", ", asan.Select(x => $"{x.Birim} %{x.Yuzde:0}")) + ".",
                "kurumsal/butce", null, false, null, "Birim bütçeleri", false, null, "kurumsal.butce_asan");
        }
        if (Var(s, "personel eksi", "kadro", "personel acigi", "eleman eksi"))
        {
            // The staffing query is wrapped because a permission error from KadroDurumu is turned
            // into an unauthorized reply.
            try
            {
                var eksik = ks.KadroDurumu().Where(x => x.Eksik > 0).ToList();
                return new AsistanYanit(eksik.Count == 0 ? "Personel açığı olan birim yok."
                    : "Açık: " + string.Join(", ", eksik.Select(x => $"{x.Birim} {x.Eksik} kişi")) + ".",
                    "kurumsal/kadro", null, false, null, "Kadro planı", false, null, "kurumsal.kadro");
            }
            catch (YetkiHatasi) { return Yetkisiz("kurumsal.kadro"); }
        }
        if (Var(s, "yonetim ozeti", "genel durum", "sirketin durumu"))
            return new AsistanYanit(ks.YonetimOzeti(b, e), "kurumsal/pano",
                null, false, null, "Yönetim özeti (yasal tablo değildir)", false, null, "kurumsal.ozet");
        if (Var(s, "subeleri karsilastir", "karsilastir", "en iyi sube", "en kotu sube"))
        {
            // Only branch-type units are compared. They are ranked by difference, highest first,
            // and at most five are shown.
            var satirlar = ks.BirimRaporu(b, e, OrgTuru.Sube).OrderByDescending(x => x.Fark).ToList();
            if (satirlar.Count == 0) return new AsistanYanit("Görebileceğiniz şube yok.", "kurumsal/birimler",
                null, false, null, "", false, null, "kurumsal.karsilastir");
            return new AsistanYanit($"{Donem(b, e)}: " + string.Join("; ", satirlar.Take(5).Select(x =>
                $"{x.Birim} gelir {Para.Yaz(x.Gelir)}, gider {Para.Yaz(x.Gider)}")) + ".", "kurumsal/birimler",
                null, false, null, "Birim raporu", false, null, "kurumsal.karsilastir");
        }
        // Belirli şube/departman adı + performans niyeti
        if (Var(s, "sube", "departman", "bolge", "birim") && Var(s, "satis", "gelir", "gider", "durum", "nasil", "ne kadar"))
        {
            var gorunur = ks.GorunurBirimler();
            // Only active units within the visible set are considered, and a null set means no
            // restriction. The longest matching name wins, so "Merkez Depo" is chosen over
            // "Merkez" when both appear.
            var hedef = Db.OrgBirimler.AsNoTracking().Where(x => x.Aktif).ToList()
                .Where(x => (gorunur == null || gorunur.Contains(x.Id)) && Var(s, S(x.Ad)))
                .OrderByDescending(x => x.Ad.Length).ToList();
            if (hedef.Count == 0)
                return new AsistanYanit(Db.OrgBirimler.AsNoTracking().ToList().Any(x => Var(s, S(x.Ad)))
                    ? "Bu birimin verisini görme kapsamınız yok." : "Hangi şube / departman? Adını söyleyin.", "kurumsal/birimler",
                    null, false, null, "", false, null, "kurumsal.birim");
            var b1 = hedef[0];
            // The report covers every unit type for the period. A unit with no row there gets a
            // "no records" reply.
            var satir = ks.BirimRaporu(b, e).FirstOrDefault(x => x.BirimId == b1.Id);
            if (satir == null) return new AsistanYanit($"{b1.Ad} için {Donem(b, e)} döneminde kayıt yok.", "kurumsal/birimler",
                null, false, null, "", false, null, "kurumsal.birim");
            return new AsistanYanit($"{b1.Ad} · {Donem(b, e)}: gelir {Para.Yaz(satir.Gelir)}, gider {Para.Yaz(satir.Gider)}, fark {Para.Yaz(satir.Fark)}, {satir.Personel} personel.",
                "kurumsal/birimler", null, false, null, "Birim raporu (KDV hariç)", false, null, "kurumsal.birim");
        }
        return null;
    }
}
