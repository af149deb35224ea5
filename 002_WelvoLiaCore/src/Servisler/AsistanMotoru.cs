using System;
using System.Collections.Generic;
using System.Linq;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Platform;
using WelvoLia.Core.Veri;
namespace WelvoLia.Core.Servisler;

/// <summary>
/// MIVODOR Asistan Motoru — kullanıcının doğal cümlesini anlayan, MIVODOR'daki veriyle
/// cevaplayan ve işlemi yapabilen beyin.
///
/// İlkeleri:
///  • Yazı ve ses aynı doğal komut dilini kullanır: "Peki bu ay?", "Onu aç" gibi takip
///    cümleleri konuşmanın bağlamıyla cevaplanır.
///  • Hiçbir şeyi tahmin etmez; her cevabı gerçek MIVODOR kaydından üretir.
///  • Kayıt değiştiren her işlem önce ne yapacağını söyler, "Evet" denmeden yapmaz.
/// </summary>
public sealed partial class AsistanMotoru : ServisTemeli
{
    private readonly AsistanBaglam B = new();
    public AsistanBaglam Baglam => B;
    public AsistanMotoru(FirmaDb db, Oturum o) : base(db, o) { }

    public const string ProModul = "aipro";

    /// <summary>Tanıma güveni bunun altındaki sesle hiçbir işlem yapılmaz; tekrar söylenmesi istenir.
    /// Yazıyla gelen komutların tanıma güveni yoktur, bu yola düşmez.</summary>
    public const double TanimaRed = 0.35;
    /// <summary>Bunun altındaki sese, duyduğunu yazıp onaylatmadan adım atmayız.</summary>
    public const double TanimaNet = 0.60;

    public bool ProAcik => O.ModulAcik(ProModul);

    private bool Yetkili(string modul, string yetki)
        => (modul == "" || O.ModulAcik(modul)) && (yetki == "" || O.Var(yetki));

    const string SigortaNot = "Bu yalnız MIVODOR ONE içindeki takip kaydıdır; SGK'ya giriş ya da bildirim yapılmaz.";

    static string S(string s) => KomutArama.Sadele(s);

    static bool Var(string s, params string[] k)
        => k.Any(x => (" " + s + " ").Contains(" " + x, StringComparison.Ordinal));

    /// <summary>Kelimelerden biri cümlede tam kelime olarak geçiyor mu (Var kelime başını arar).</summary>
    static bool Kelime(string s, IEnumerable<string> k)
        => k.Any(x => (" " + s + " ").Contains(" " + x + " ", StringComparison.Ordinal));

    public AsistanYanit Isle(string metin, double? tanimaGuveni = null)
    {
        // Typed input passes a null confidence and never takes this path. Only voice below
        // TanimaRed is refused, and nothing is parsed or prepared.
        if (tanimaGuveni is { } g && g < TanimaRed)
            return new AsistanYanit(
                $"Sizi net anlayamadım (\"{(metin ?? "").Trim()}\"). Tekrar söyler misiniz?",
                null);
        // Kept by reference so the code below can tell whether this turn created a new pending
        // action, rather than leaving an earlier one in place.
        var onceki = Baglam.Bekleyen;
        var y = IsleIc(metin ?? "");

        // Net duyulmayan seste yeni bir onay hazırlandıysa, duyulan cümle yanıtın başına yazılır.
        if (tanimaGuveni is { } g2 && g2 < TanimaNet && Baglam.Bekleyen is { } dususum && dususum != onceki)
        {
            y = y with
            {
                Metin = $"Duyduğum: \"{(metin ?? "").Trim()}\" (ses net değildi; lütfen kontrol edin).\n{y.Metin}"
            };
        }

        if (Baglam.Bekleyen is { } yeni && yeni != onceki)
        {
            // The expiry window starts only for a confirmation prepared in this turn. A pending
            // action carried over from an earlier turn keeps its original deadline.
            yeni.Bitis = Simdi + OnaySuresi;          // bu turda hazırlanan onayın penceresi
            y = y with { OnayBekliyor = true, OnayKimligi = yeni.Kimlik };
        }
        else if (Baglam.Bekleyen is { } e)
            y = y with { OnayKimligi = y.OnayBekliyor ? e.Kimlik : y.OnayKimligi };
        return y;
    }

    /// <summary>
    /// Ekrandaki düğmeden gelen onay — sesle "evet" DEMEKLE bambaşka yoldur.
    /// Önce kimlik ve süre kontrol edilir: düğmenin onayladığı işlem artık bekleyen değilse hiçbir
    /// şey uygulanmaz; süre dolmuşsa bekleyen işlem iptal edilir.
    /// </summary>
    public AsistanYanit Onayla(string kimlik)
    {
        var b = Baglam.Bekleyen;
        if (b is null || b.Kimlik != kimlik)
            return new AsistanYanit("Bu onay artık geçerli değil (işlem değişti ya da zaten uygulandı); hiçbir kayıt değişmedi.", null);
        if (Simdi > b.Bitis)
        {
            Baglam.Bekleyen = null;
            return new AsistanYanit("Onay süresi doldu; işlem yapılmadı.", null);
        }
        Baglam.Bekleyen = null;                       // onay yalnız bir kez harcanır
        try
        {
            return new AsistanYanit(b.Uygula(), null, Arac: b.Arac);
        }
        catch (OnayBekliyor e)
        {
            return new AsistanYanit(e.Message + " Asistan bu işlemi onaysız yapmaz.", null, Arac: b.Arac);
        }
        catch (IsKuraliHatasi e)
        {
            return new AsistanYanit("İşlem yapılamadı: " + e.Message, null, Arac: b.Arac);
        }
    }

    AsistanYanit IsleIc(string metin)
    {
        var ham = (metin ?? "").Trim();
        // Thousands dots ("15.000") are dropped first, because Sadele turns every dot into a space
        // and the amount would read as 15.
        var s = S(System.Text.RegularExpressions.Regex.Replace(ham, @"(?<=\d)\.(?=\d{3}(?!\d))", ""));
        if (s.Length == 0) return new AsistanYanit("Sizi dinliyorum.");
        // The slice lengths equal the prefix lengths: "hey mivodor" is 11 characters and "mivodor"
        // is 7. The longer prefix is tested first so the shorter one cannot leave "hey" behind.
        if (s.StartsWith("hey mivodor")) s = s[11..].Trim();
        else if (s.StartsWith("mivodor")) s = s[7..].Trim();
        if (s.Length == 0) return new AsistanYanit("Buyurun, sizi dinliyorum.");

        var puantajBekleyen = Baglam.Bekleyen;
        // A default Bitis means no window was ever set. In that case the timesheet follow-up is
        // never treated as expired.
        var puantajDoldu = puantajBekleyen?.Arac == "puantaj.yaz" && puantajBekleyen.Bitis != default && Simdi > puantajBekleyen.Bitis;
        // An expired timesheet confirmation drops the follow-up state, so the sentence is not read
        // as a timesheet reply. The pending action itself is cleared a few lines below.
        if (puantajDoldu)
            Baglam.Puantaj = null;
        else
        {
            var y = PuantajTakip(s, ham);
            if (y is not null) return y;
        }

        // Süresi dolmuş bir onay bekliyorsa düşürülür; yalnız "evet" denmişse bu söylenir.
        var eski = Baglam.Bekleyen;
        if (eski is not null && eski.Bitis != default && Simdi > eski.Bitis)
        {
            Baglam.Bekleyen = null;
            // Only a short bare "yes" is told about the expiry. A longer sentence falls through
            // and is parsed as a new command.
            if (Evet(s) && s.Split(' ').Length <= 2)
                return new AsistanYanit("Onay süresi doldu; işlem yapılmadı. İsterseniz yeniden söyleyin, tekrar hazırlayayım.");
        }

        // Onay bekleyen bir işlem varsa önce düzeltme, onay ya da iptal denetlenir.
        if (Baglam.Bekleyen is { } bekleyen)
        {
            // A corrected amount is checked before yes/no, so a reply giving a new figure rebuilds
            // the action instead of confirming the old one.
            if (bekleyen.Duzelt is not null && DuzeltmeTutari(s) is { } yeniTutar)
            {
                Baglam.Bekleyen = null;
                return bekleyen.Duzelt(yeniTutar);
            }
            if (Evet(s))
            {
                Baglam.Bekleyen = null;
                try { return new AsistanYanit(bekleyen.Uygula(), null, Arac: bekleyen.Arac); }
                catch (OnayBekliyor e)
                {
                    return new AsistanYanit(e.Message + " Asistan bu işlemi onaysız yapmaz.", null, Arac: bekleyen.Arac);
                }
                catch (IsKuraliHatasi e)
                {
                    return new AsistanYanit("İşlem yapılamadı: " + e.Message, null, Arac: bekleyen.Arac);
                }
            }
            if (Hayir(s))
            {
                Baglam.Bekleyen = null;
                Baglam.Puantaj = null;
                return new AsistanYanit("Tamam, işlemi iptal ettim; hiçbir kayıt değişmedi.");
            }
        }
        else if (Evet(s) && s.Split(' ').Length <= 2)
            return new AsistanYanit("Onay bekleyen bir işlem yok.");

        // Bekleyen bir seçim varsa, aynı turda yeni komut uydurma — önce onu çöz.
        if (Baglam.Secim is { } sc)
        {
            // If the reply picks no candidate, Secim stays set and the sentence is parsed as a
            // normal command.
            var aday = SecimCoz(s, sc.Adaylar);
            if (aday is not null)
            {
                Baglam.Secim = null;
                return sc.Tip switch
                {
                    "personel" when Kelime(S(sc.SoruAnaht), OdemeKelime) => OdemeIcin(aday.Value.Id),
                    "personel"    => PersonelAlacak(aday.Value.Id, aday.Value.Ad),
                    "depo"        => StokCikisHazirla(Baglam.UrunId!.Value, aday.Value.Id, sc.SoruAnaht),
                    "giris-depo"  => StokGirisHazirla(Baglam.UrunId!.Value, aday.Value.Id, sc.SoruAnaht),
                    "hesap"       => UcretOdeHazirla(Baglam.PersonelId!.Value, aday.Value.Id),
                    _             => new AsistanYanit("Seçimi anlayamadım.")
                };
            }
        }

        // ── 1) MASAÜSTÜ MEDYA DENETİMİ (Spotify/şarkı/ses) — hedef kayıt yok
        var masaustu = Masaustu(s);
        if (masaustu is { Count: > 0 })
        {
            // Media commands are detected before the licence check, so users without the package
            // get an explanation rather than a fallback match.
            if (!ProAcik)
                return new AsistanYanit("Müzik, ses ve uygulama denetimi MIVODOR Voice AI Pro aboneliğiyle açılır. Lisansınızda bu paket yok.",
                    null, Arac: "masaustu");
            var ozet = string.Join(", ", masaustu.Select(x => x.Aciklama)) + ".";
            return new AsistanYanit(ozet, null, Masaustu: masaustu, Arac: "masaustu");
        }

        // ── 1.5) GERÇEK PARA TRANSFERİ YOK — yalnız ödeme kaydı tutulur
        if (Var(s, "para gonder", "havale", "eft", "transfer yap", "parayi aktar"))
            return new AsistanYanit("Gerçek para transferi (banka havalesi / EFT) asistanla yapılamaz. " +
                "Ödeme kaydı için \"… kalan ücretini ödeyelim\" diyebilirsiniz.", null, Arac: "banka.transfer");

        // ── 2) TEK KONUYU YENİ DÖNEMLE YENİDEN KUR ("peki geçen ay", "peki bu ay")
        if (Var(s, "peki gecen ay", "gecen ay", "onceki ay") && Baglam.Konu != "" && s.Split(' ').Length <= 4)
        {
            var g = Bugun.AddMonths(-1);
            return Konu(Baglam.Konu, new DateOnly(g.Year, g.Month, 1),
                new DateOnly(g.Year, g.Month, DateTime.DaysInMonth(g.Year, g.Month)));
        }
        if (Var(s, "peki bu ay", "bu ay") && Baglam.Konu != "" && s.Split(' ').Length <= 3)
        {
            var (b, e) = BuAy();
            return Konu(Baglam.Konu, b, e);
        }

        // ── 2.3) "O PROJEYİ AÇ" — takip ettiğimiz kayıt
        if (Var(s, "o projeyi ac", "projeyi ac", "onu ac") && Baglam.SantiyeId is { } spAc)
            return new AsistanYanit("Proje kartını açıyorum.", "santiye/liste", spAc, Arac: "ekran.ac");

        // ── 3) TAKİP: konuşulan kişiye ödeme — "ona ödeyelim"
        if (Kelime(s, OdemeKelime) && Baglam.PersonelId is { } pid && s.Split(' ').Length <= 4 &&
            (Kelime(s, new[] { "onu", "ona", "bunu" }) || s.Split(' ').Length <= 2))
            return UcretOdeHazirla(pid, null);

        // ── 3.3) SİGORTA / PUANTAJ
        var sigorta = SigortaNiyeti(s, ham);
        if (sigorta is not null) return sigorta;
        var puantaj = PuantajNiyeti(s, ham);
        if (puantaj is not null) return puantaj;
        // ── 3.35) ÜRÜN KARTI
        var urun = UrunNiyeti(s, ham);
        if (urun is not null) return urun;
        
        // ── 3.4) ÖZET
        if (Var(s, "gunaydin", "merhaba", "selam", "iyi gunler", "bugun neler var", "neler var", "ozetle", "ne yapmam lazim", "gunluk ozet"))
        {
            var selam =
                Var(s, "gunaydin") ? "Günaydın. " :
                Var(s, "merhaba", "selam") ? "Merhaba. " : "";
            return GunlukOzet(selam);
        }

        // ── 4) TAHSİLAT / KAR / GECİKEN — "geçen ay" yazılıysa onu al
        if (Var(s, "tahsilat", "tahsil ettik", "tahsil edilen"))
        {
            var (b, e) = Var(s, "gecen ay") ? GecenAy() : BuAy();
            return Konu("tahsilat", b, e);
        }
        if (Var(s, "zarar", "kar eden", "en karli"))
        {
            var (b, e) = Var(s, "gecen ay") ? GecenAy() : BuAy();
            return Konu("zarar", b, e);
        }
        if (Var(s, "gecik", "vadesi gecen", "odemeyen"))
            return Konu("geciken", null, null);

        // ── 5) STOK
        if (Var(s, "bitmek uzere", "kritik stok", "azalan", "biten stok", "stokta ne kalmadi"))
            return KritikStok();

        // ── 6) ÖDEMELERİMİZ
        if (Var(s, "odemelerimiz", "odeyecegimiz", "odenecek", "onumuzdeki hafta", "bu hafta odeme", "yaklasan odeme"))
            return YaklasanOdemeler(Var(s, "ay") && !Var(s, "hafta") ? 30 : 7);

        // ── 7) YENİ İŞLEMLER (onaylı)
        var ekleme = Ekleme(s);
        if (ekleme is not null) return ekleme;
        var duzme = Duzme(s);
        if (duzme is not null) return duzme;

        // ── 9) STOK SORGUSU
        if (Var(s, "stok", "kac tane", "kac torba", "kac adet", "ne kadar var"))
        {
            var u = UrunBul(s);
            if (u is not null) { Baglam.UrunId = u.Value.Id; return StokDurum(u.Value.Id, u.Value.Ad); }
        }

        // ── 10) KİŞİ
        if (Var(s, "hesabina bak", "hesabi", "alacagi", "alacak", "kalan ucret", "maasi", "ucreti", "ne kadar alacak", "bakiyesi") ||
            (Kelime(s, OdemeKelime) && Var(s, "ucret", "maas")))
            return KisiHesap(ham);

        // ── 10.4) EKRAN AÇ
        if (Var(s, "ac", "git", "goster"))
        {
            var ekran = EkranBul(s);
            if (ekran is not null)
            {
                var (yol, ad) = ekran.Value;
                return new AsistanYanit(ad + " ekranını açıyorum.", yol, Arac: "ekran.ac");
            }
        }

        // ── 10.5) BİRLEŞİK ARAMA ("ara", "bul")
        if (Var(s, "ara", "bul"))
        {
            var terim = KomutArama.KayitTerimi(ham).Item1;
            var Sonuclar = new KayitAramaServisi(Db, O).Ara(terim, "", 6);
            if (Sonuclar is { Count: > 0 })
            {
                // With up to 6 results, only the highest-scoring one is shown. An id is passed
                // only when that result has a detail view.
                var en = Sonuclar.OrderByDescending(x => x.Puan).First();
                return new AsistanYanit($"{en.Baslik} ({en.Alt}).", en.Ekran, en.Detay ? en.Id : null, Arac: "kayit.ara");
            }
        }

        return new AsistanYanit("Bunu anlayamadım. Örneğin \"bugün neler var\", \"bu ay ne kadar tahsilat yaptık\", \"Ahmet'in hesabına bak\" ya da \"çimentodan 15 torba düş\" diyebilirsiniz.", null, null, false, null, "", true);
    }

    /// <summary>Evet — esnek: onaylıyorum / onayla / tamam / olur / evet (ses oranı burada değil, Isle'da).</summary>
    static bool Evet(string s) => Kelime(s, new[] { "evet", "onayliyorum", "onayla", "onaylıyorum", "tamam", "olur" })
        && !Hayir(s);

    /// <summary>Hayır — esnek: iptal / vazgeç / vazgectim / hayır / yapma / dur.</summary>
    static bool Hayir(string s) => Kelime(s, new[] { "hayir", "iptal", "vazgec", "vazgectim", "yapma", "dur" });

    (DateOnly B, DateOnly E) BuAy() => (new DateOnly(Bugun.Year, Bugun.Month, 1), Bugun);
    (DateOnly B, DateOnly E) GecenAy()
    {
        // AddMonths clamps the day, so on 31 March this gives February and the range ends on 28 or
        // 29 February.
        var g = Bugun.AddMonths(-1);
        return (new DateOnly(g.Year, g.Month, 1), new DateOnly(g.Year, g.Month, DateTime.DaysInMonth(g.Year, g.Month)));
    }
    static string Donem(DateOnly? b, DateOnly? e) =>
        b is null || e is null ? "" : $"{Tarih.Yaz(b)} – {Tarih.Yaz(e)}";

    AsistanYanit Yetkisiz(string arac) => new("Bu bilgi ya da işlem için yetkiniz yok.", Arac: arac);

    static (int Id, string Ad)? SecimCoz(string s, List<(int Id, string Ad)> adaylar)
    {
        // Sayı: "1" | "birinci" | "ilk"
        var sayi = Sayi(s);
        // Numbers are 1-based, and numbers outside 1..Count are ignored. The three-word limit
        // stops a longer sentence that happens to contain a number from acting as a choice.
        if (sayi is { } n && n >= 1 && n <= adaylar.Count && s.Split(' ').Length <= 3) return adaylar[(int)n - 1];
        // This assumes the list has at least one candidate.
        if (Var(s, "birinci", "ilk")) return adaylar[0];
        if (Var(s, "ikinci") && adaylar.Count > 1) return adaylar[1];

        // Kısmi ad: yalnız tek aday eşleşirse seçilir
        var eslesen = adaylar.Where(a => S(a.Ad).Split(' ').Any(wd => wd.Length > 2 && s.Contains(wd, StringComparison.Ordinal))).ToList();
        return eslesen.Count == 1 ? eslesen[0] : null;
    }

    /// <summary>Cümledeki sayıyı okur: rakamla yazılmış ya da "yüz elli", "bin" gibi sözle söylenmiş.</summary>
    public static decimal? Sayi(string s)
    {
        // A token must contain a digit to count, so spoken number words go to the word parser. The
        // comma is replaced so "12,5" reads as 12.5.
        foreach (var b in s.Split(' '))
            if (decimal.TryParse(b.Replace(',', '.'), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var d) && b.Any(char.IsDigit))
                return d;
        var a = new Dictionary<string, int> { ["bir"] = 1, ["iki"] = 2, ["uc"] = 3, ["dort"] = 4, ["bes"] = 5,
            ["alti"] = 6, ["yedi"] = 7, ["sekiz"] = 8, ["dokuz"] = 9, ["on"] = 10, ["yirmi"] = 20, ["otuz"] = 30,
            ["kirk"] = 40, ["elli"] = 50, ["altmis"] = 60, ["yetmis"] = 70, ["seksen"] = 80, ["doksan"] = 90 };
        long toplam = 0, grup = 0; bool bulundu = false;
        foreach (var p in s.Split(' '))
        {
            // Spoken numbers accumulate. For "uc bin bes yuz elli": uc gives 3, bin gives 3000,
            // bes gives 5, yuz gives 500, elli gives 550, total 3550. A bare "yuz" or "bin" counts
            // as 100 or 1000.
            if (a.TryGetValue(p, out var v)) { grup += v; bulundu = true; continue; }
            if (p == "yuz") { grup = (grup == 0 ? 1 : grup) * 100; bulundu = true; continue; }
            if (p == "bin") { toplam += (grup == 0 ? 1 : grup) * 1000; grup = 0; bulundu = true; continue; }
            // Parsing stops at the first non-number word after a number, so only the first number
            // in the sentence is read. Leading non-number words are skipped.
            if (bulundu) break;
        }
        return bulundu ? toplam + grup : null;
    }

    /// <summary>
    /// Several media actions can match one sentence. All of them are returned together, in the
    /// order of the checks below.
    /// </summary>
    static List<MasaustuIslem> Masaustu(string s)
    {
        var r = new List<MasaustuIslem>();
        if (Var(s, "spotify")) r.Add(new("uygulama.spotify", "Spotify'ı açıyorum"));
        if (Var(s, "muzigi durdur", "muzigi duraklat", "sarkiyi durdur", "muzigi baslat", "muzik cal", "muzigi ac", "muzigi devam"))
            r.Add(new("muzik.oynat_duraklat", "Oynat / duraklat"));
        if (Var(s, "sonraki sarki", "siradaki sarki", "sarkiyi gec", "sonrakine gec")) r.Add(new("muzik.sonraki", "Sonraki şarkı"));
        if (Var(s, "onceki sarki")) r.Add(new("muzik.onceki", "Önceki şarkı"));
        if (Var(s, "sesi kis", "sesi azalt", "sesi biraz kis")) r.Add(new("ses.azalt", "Sesi kısıyorum"));
        if (Var(s, "sesi ac", "sesi artir", "sesi yukselt")) r.Add(new("ses.artir", "Sesi açıyorum"));
        if (Var(s, "sesi kapat", "sessize al")) r.Add(new("ses.kapat", "Sesi kapatıyorum"));
        return r;
    }
}
