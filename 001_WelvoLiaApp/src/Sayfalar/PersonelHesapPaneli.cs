/*
 * Builds the WPF screens for one staff member's financial account: summary cards, a breakdown in
 * two or three columns, a filterable statement table, action buttons, and the forms and detail
 * views those buttons open. Govde assembles the body from PersonelFinansServisi queries. Ac shows
 * that body in a wide side panel, while Yerinde returns it for embedding with only a few buttons.
 * Every sub-screen receives a Yer record, and its Geri either reopens the panel at the same wage
 * period or closes the panel and refreshes the host page, so each save rebuilds the view from
 * fresh queries. Permission checks are re-read on every access, and picked receipt files wait in
 * the shared static _bekleyenEk list until the expense is saved.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// The class keeps no per-panel instance; the only mutable static member is _bekleyenEk, and all
/// other data comes from the current application, database and session at call time.
/// </summary>
public static class PersonelHesapPaneli
{
    /// <summary>
    /// Each access reads Uygulama.Mevcut again, so handlers that run later see whichever
    /// application, database and session are current at that moment.
    /// </summary>
    static Uygulama U => Uygulama.Mevcut;
    static Core.Veri.FirmaDb Db => U.Db;
    static Core.Guvenlik.Oturum O => U.O;
    static DateOnly Bugun => O.Saat.Bugun;
    /// <summary>
    /// Builds a new PersonelFinansServisi on every read. Methods that make several calls cache it
    /// in a local svc, but lambdas that call F later get a fresh instance each time.
    /// </summary>
    static PersonelFinansServisi F => new(Db, O);

    /// <summary>
    /// Offers the active accounts ordered by Id as Secenek values, leaving out the account whose Id
    /// text equals the pf_avans_hesap setting.
    /// </summary>
    static List<Secenek> KasaBanka()
    {
        var avans = Db.AyarAl("pf_avans_hesap", "");
        // The exclusion runs in memory after the first ToList because it compares the Id's string
        // form with the setting text.
        return Db.Hesaplar.AsNoTracking().Where(h => h.Aktif).OrderBy(h => h.Id).ToList()
            .Where(h => h.Id.ToString() != avans)
            .Select(h => new Secenek(h.Id, h.Ad)).ToList();
    }

    /// <summary>
    /// An empty list when the site module is closed, so site fields stay empty without a query.
    /// Completed sites (Tamamlandi) are never offered.
    /// </summary>
    static List<Secenek> Santiyeler() => O.ModulAcik("santiye")
        ? Db.Santiyeler.AsNoTracking().Where(s => s.Durum != SantiyeDurumu.Tamamlandi).OrderBy(s => s.Kod)
            .Select(s => new Secenek(s.Id, s.Kod + " · " + s.Ad)).ToList()
        : new();
    /// <summary>
    /// Lists only active branches, ordered by name; forms add the branch field only when at least
    /// one branch exists at all.
    /// </summary>
    static List<Secenek> Subeler() => Db.Subeler.AsNoTracking().Where(s => s.Aktif).OrderBy(s => s.Ad)
        .Select(s => new Secenek(s.Id, s.Ad)).ToList();
    /// <summary>
    /// Twelve options whose values are the month numbers 1 to 12, labelled with Tarih.AyAdi.
    /// </summary>
    static List<Secenek> Aylar() => Enumerable.Range(1, 12).Select(m => new Secenek(m, Tarih.AyAdi(m))).ToList();
    /// <summary>
    /// Offers four years around the session date: for a current year Y the options are Y−2, Y−1, Y
    /// and Y+1, so past periods and next year can be chosen.
    /// </summary>
    static List<Secenek> Yillar() => Enumerable.Range(Bugun.Year - 2, 4).Select(y => new Secenek(y, y.ToString())).ToList();

    /// <summary>
    /// Payment method texts, which become option values as they are through Metinler. The wage and
    /// payment forms preselect "Havale / EFT"; the advance form preselects "Nakit".
    /// </summary>
    static readonly string[] Yontemler = ["Nakit", "Havale / EFT", "Kredi kartı", "Çek", "Diğer"];

    /// <summary>
    /// Writing needs the personel module, the personel.finans.yaz right and a writable license.
    /// UcretYaz also needs personel.ucret. Onay is a separate approval right. All four are
    /// evaluated again on each read, not cached.
    /// </summary>
    static bool Yaz => O.ModulAcik("personel") && O.Var("personel.finans.yaz") && O.Lisans.Yazilabilir;
    static bool UcretYaz => Yaz && O.Var("personel.ucret");
    static bool Onay => O.ModulAcik("personel") && O.Var("personel.masraf.onay") && O.Lisans.Yazilabilir;
    static bool Muh => O.ModulAcik("muhasebe");

    /// <summary>
    /// Builds the body first and loads the staff record only for the title. Govde already fetches
    /// the same record with First, so an unknown id throws there before any panel setting changes.
    /// </summary>
    public static void Ac(Sayfa s, int personelId, int? yil = null, int? ay = null)
    {
        // Passing yil and ay into Yer decides which wage period UcretBolumu preselects, and Geri
        // reopens with the same pair.
        var (g, butonlar) = Govde(new(s, personelId, false, yil, ay));
        var p = Db.Personeller.AsNoTracking().First(x => x.Id == personelId);
        // Width and ratio are set before PanelAc so the panel opens at this size; sub-screens
        // later shrink it to 640 or 800 in panel mode.
        s.PanelGenislik = 1120;
        s.PanelOran = 0.74;
        s.PanelAc(p.AdSoyad + " · Finansal hareketler", g, butonlar.ToArray());
    }

    /// <summary>Hesabım Erişim Alanı içinde: panel açılmaz, sayfa gerçekten yer değiştirir.</summary>
    public static (FrameworkElement, List<Button>) Yerinde(Sayfa s, int personelId)
        => Govde(new(s, personelId, true));

    /// <summary>
    /// Carries everything a sub-screen needs to return: the host page, the staff id, whether the
    /// body is embedded, and the wage period to reselect.
    /// </summary>
    private sealed record Yer(Sayfa S, int Pid, bool Yerinde, int? Yil = null, int? Ay = null)
    {
        /// <summary>
        /// Every form, detail view and list in this class leaves through this method, whether after
        /// a successful save or on cancel.
        /// </summary>
        public void Geri()
        {
            // When embedded, the account body lives in the page itself, so closing the panel and
            // refreshing the page is enough to show current figures.
            if (Yerinde)
            {
                S.PanelKapat();
                S.Yenile();
                return;
            }
            // In panel mode the account panel is rebuilt with the stored period first and the page
            // underneath is then refreshed, so both show the change just saved.
            Ac(S, Pid, Yil, Ay);
            S.Yenile();
        }
    }

    /// <summary>
    /// Returns the content and its buttons without showing anything; Ac and Yerinde decide where it
    /// goes.
    /// </summary>
    static (FrameworkElement, List<Button>) Govde(Yer y)
    {
        var pid = y.Pid;
        var svc = F;
        var p = Db.Personeller.AsNoTracking().First(x => x.Id == pid);
        // Ozet supplies every figure for the cards and the three-column breakdown; its
        // UcretGorunur flag hides all wage figures, columns and buttons from users who may not see
        // them.
        var oz = svc.Ozet(pid);
        // kendi marks the user's own account; it blocks approving one's own expenses and lets the
        // owner add expenses without write rights.
        var kendi = svc.KendiMi(pid);

        var k = new StackPanel();
        // The Trim removes the stray space when department or role is empty, so the header never
        // ends in a dangling separator.
        var bilgi = p.No + " · " + (p.Departman + " " + p.Gorev).Trim();
        if (oz.UcretGorunur)
        {
            // Any wage type other than Aylik or Gunluk is shown as "saatlik".
            bilgi += " · ücret: " + (p.UcretTuru is UcretTuru.Aylik ? "aylık" : p.UcretTuru is UcretTuru.Gunluk ? "günlük" : "saatlik");
        }
        if (p.Durum is PersonelDurumu.Ayrildi)
        {
            bilgi += " · " + Tarih.Yaz(p.CikisTarihi) + " tarihinde ayrıldı";
        }
        k.Children.Add(Ui.Metin(bilgi));
        k.Children.Add(Ui.Bosluk(10));

        UcretKarti? u = null;
        // The period breakdown is loaded only in panel mode and only when wages are visible. A
        // business-rule error from UcretDurumu leaves u null, so the page falls back to the simple
        // wage card instead of failing.
        if (oz.UcretGorunur && !y.Yerinde)
        {
            try { u = svc.UcretDurumu(pid, 12); }
            catch (IsKuraliHatasi) { }
        }
        // The property pattern is false for null as well as for an empty list, so the period
        // section appears only when at least one period came back.
        if (u is { Donemler.Count: > 0 })
        {
            k.Children.Add(UcretBolumu(y, p, u));
        }

        var kart = new WrapPanel();
        // Local helper that adds one fixed-size card of 250 wide to the shared WrapPanel; the tone
        // string selects the card's colouring.
        void KartEkle(string baslik, long tutar, string alt, string ton = "normal")
        {
            var kap = KartUret.Sayi(baslik, Para.Yaz(tutar), alt, ton, null);
            kap.Width = 250; kap.MinHeight = 96;
            kart.Children.Add(kap);
        }
        // This simple wage card appears only when wage figures are visible but no period section
        // was built. Tone: a positive remainder is "uyari", a negative one means overpayment and
        // is "hata", and zero is "olumlu".
        if (oz.UcretGorunur && u is not { Donemler.Count: > 0 })
        {
            KartEkle("Kalan ücret alacağı", oz.KalanUcret,
                oz.KalanUcret < 0 ? "Hak edişten fazla ödendi (avans)" : "Hak ediş " + Para.Yaz(oz.HakEdis + oz.Yardim) + " · ödenen " + Para.Yaz(oz.MaasAvansi + oz.MaasOdemesi + oz.Kesinti),
                oz.KalanUcret > 0 ? "uyari" : oz.KalanUcret < 0 ? "hata" : "olumlu");
        }
        // Each of the three remaining cards turns to "uyari" only when its amount or count is
        // above zero.
        KartEkle("Açık masraf avansı", oz.AcikAvans,
            oz.AcikAvans > 0 ? "Personelin belgelemesi ya da iade etmesi gereken" : "Kapatılacak avans yok", oz.AcikAvans > 0 ? "uyari" : "olumlu");
        KartEkle("Ödenmemiş masraf", oz.MasrafAlacagi, oz.MasrafAlacagi > 0 ? "Çalışanın cebinden yaptığı, şirketin borcu" : "Şirketin masraf borcu yok",
            oz.MasrafAlacagi > 0 ? "uyari" : "olumlu");
        KartEkle("Onay bekleyen masraf", oz.BekleyenMasraf, oz.BekleyenMasrafSayisi + " masraf", oz.BekleyenMasrafSayisi > 0 ? "uyari" : "normal");
        k.Children.Add(kart);

        var grid = new Grid { Margin = new(0, 4, 0, 12) };
        // Each entry becomes one grid column: a title and labelled amounts. Reducing items are
        // given negated, and the last item of every column is its balance.
        var sut = new List<(string Baslik, (string Kur, long Tutar)[] Kalemler)>();
        if (oz.UcretGorunur)
        {
            // The wage column is added only when wages are visible, so the grid has three columns
            // or two.
            sut.Add(("ÜCRET HESABI", new[]
            {
                ("Hak edilen ücret", oz.HakEdis), ("Yemek / yol yardımı", oz.Yardim),
                ("Maaş avansları", -oz.MaasAvansi), ("Maaş ödemeleri", -oz.MaasOdemesi),
                ("Yasal / onaylı kesintiler", -oz.Kesinti), ("Kalan ücret alacağı", oz.KalanUcret),
            }));
        }
        sut.Add(("MASRAF AVANSI", new[]
        {
            ("Verilen avans", oz.VerilenAvans), ("Avanstan karşılanan masraf", -oz.AvanstanMasraf),
            ("Personelin iadesi", -oz.AvansIadesi), ("Masrafla mahsup", -oz.AvansMahsup),
            ("Ücretten mahsup (onaylı)", -oz.AvansKesinti), ("Açık avans", oz.AcikAvans),
        }));
        sut.Add(("MASRAFLAR", new[]
        {
            ("Çalışan cebinden (onaylı)", oz.CebindenMasraf), ("Şirket ödedi (onaylı)", oz.SirketOdediMasraf),
            ("Masraf iadesi ödendi", -oz.MasrafOdemesi), ("Avansla mahsup", -oz.AvansMahsup),
            ("Ödenmemiş masraf", oz.MasrafAlacagi),
        }));
        // One column definition is added per section, so the column count always equals sut.Count
        // and each panel gets a matching column index.
        for (var si = 0; si < sut.Count; si++)
        {
            grid.ColumnDefinitions.Add(new());
            var sp = new StackPanel { Margin = new(0, 0, 18, 0) };
            sp.Children.Add(Ui.Stil(sut[si].Baslik, "Etiket"));
            for (var i = 0; i < sut[si].Kalemler.Length; i++)
            {
                var (kur, tutar) = sut[si].Kalemler[i];
                // The final item of each column is the balance; it is drawn bold, in the primary
                // text style and with extra space above.
                var son = i == sut[si].Kalemler.Length - 1;
                var satir = new DockPanel { Margin = new(0, 2, 0, 2) };
                var tutarMetni = Ui.Metin(Para.Yaz(tutar), 12.5, son ? "Metin" : "Metin2", son ? FontWeights.SemiBold : (FontWeight?)null, false);
                // The amount is docked right and added before the label, so the DockPanel gives
                // the label the remaining width and the amounts line up on the right edge.
                DockPanel.SetDock(tutarMetni, Dock.Right);
                satir.Children.Add(tutarMetni);
                satir.Children.Add(Ui.Metin(kur, 12.5, son ? "Metin" : "Metin2", son ? FontWeights.SemiBold : (FontWeight?)null, false));
                if (son) satir.Margin = new(0, 6, 0, 0);
                sp.Children.Add(satir);
            }
            Grid.SetColumn(sp, si);
            grid.Children.Add(sp);
        }
        k.Children.Add(Ui.Kart(grid, 14));

        k.Children.Add(Ui.Bosluk(10));
        DatePicker bas = new() { Width = 140 }, bit = new() { Width = 140 };
        CheckBox iptaller = new() { Content = "İptalleri göster", VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) };
        // Every column reads PfEkstreSatir; the width factors set the relative column widths.
        var t = new Tablo()
            .Kolon<PfEkstreSatir>("Tarih", x => x.Tarih, KolonTuru.Tarih, 0.8)
            .Kolon<PfEkstreSatir>("No", x => x.No, KolonTuru.Metin, 0.9)
            .Kolon<PfEkstreSatir>("İşlem", x => x.Islem, KolonTuru.Metin, 1.4)
            .Kolon<PfEkstreSatir>("Açıklama", x => x.Aciklama, KolonTuru.Metin, 2.2)
            .Kolon<PfEkstreSatir>("Tutar", x => x.Tutar == 0 ? null : x.Tutar, KolonTuru.Para, 0.9);
        if (oz.UcretGorunur)
        {
            // The wage balance column is inserted only when wages are visible, between the amount
            // and the advance balance.
            t.Kolon<PfEkstreSatir>("Ücret bak.", x => x.UcretBakiye, KolonTuru.Para, 0.9);
        }
        t.Kolon<PfEkstreSatir>("Açık avans", x => x.AvansBakiye, KolonTuru.Para, 0.9)
            .Kolon<PfEkstreSatir>("Masraf alacağı", x => x.MasrafBakiye, KolonTuru.Para, 0.9)
            .Kolon<PfEkstreSatir>("Durum", x => x.Durum, KolonTuru.Rozet, 1.0, x => x.Iptal ? "#22EF5F57" : x.Durum.StartsWith("Onay bekliyor") ? "#33E0A33A" : null)
            .Kolon<PfEkstreSatir>("Ön Muhasebe", x => x.Muhasebe, KolonTuru.Metin, 1.1);

        // En yeni hareket en üstte: ilk bakılan satır hemen görünür.
        void EkstreyiDoldur()
        {
            // An empty date picker gives null, which leaves that end of the range open; with both
            // empty the whole statement is loaded.
            DateOnly? ilk = bas.SelectedDate is { } a ? DateOnly.FromDateTime(a) : null;
            DateOnly? son = bit.SelectedDate is { } b ? DateOnly.FromDateTime(b) : null;
            // The list from Ekstre is reversed before binding. Ui.Guvenli wraps the whole call,
            // and each refill goes through F and so uses a fresh service.
            Ui.Guvenli(() => t.Doldur(F.Ekstre(pid, ilk, son, iptaller.IsChecked == true).AsEnumerable().Reverse().ToList()));
        }

        // Changing either date, or clicking the checkbox, reloads the statement at once; there is
        // no separate apply button.
        bas.SelectedDateChanged += (_, _) => EkstreyiDoldur();
        bit.SelectedDateChanged += (_, _) => EkstreyiDoldur();
        iptaller.Click += (_, _) => EkstreyiDoldur();
        // Rows with a FinansId open the movement detail. Rows with only a MasrafId open the
        // expense detail. Rows with neither do nothing.
        t.Acildi += o =>
        {
            if (o is not PfEkstreSatir x) return;
            if (x.FinansId is { } fid) HareketDetay(y, fid);
            else if (x.MasrafId is { } mid) MasrafDetay(y, mid);
        };

        // The table may grow taller when embedded, where no cards or panel width limit the space.
        t.Grid.MaxHeight = y.Yerinde ? 520 : 440;
        t.Grid.MinHeight = 160;
        var ustSatir = Ui.Yatay(Ui.Stil("Hesap ekstresi", "BolumBaslik"), Ui.Metin("   Tarih:"), bas, bit, iptaller);
        // Every child of the header row, including the pickers and checkbox, is centred vertically
        // and gets the same right and bottom spacing.
        foreach (FrameworkElement c in ustSatir.Children)
        {
            c.VerticalAlignment = VerticalAlignment.Center;
            c.Margin = new(0, 0, 8, 8);
        }
        k.Children.Add(ustSatir);
        k.Children.Add(t.Grid);
        k.Children.Add(Ui.Metin("Satıra çift tıklayın: ayrıntı, belge, onay ya da iptal. En yeni hareket en üstte. Yönetim hesabıdır; resmî bordro yerine geçmez.", 11.5, "Metin3"));
        // Without the accounting module, a notice explains that entries touch only the staff
        // account and create no cash or bank movement.
        if (!Muh)
        {
            k.Children.Add(Ui.Uyari("Ön Muhasebe modülü bu firmanın lisansında kapalı: hareketler yalnız personel hesabına yazılır, kasa / banka hareketi oluşmaz.", "bilgi"));
        }
        // The first fill runs after the handlers are attached and while both pickers are still
        // empty, so the screen opens with the full statement.
        EkstreyiDoldur();

        var butonlar = new List<Button>();
        // Embedded mode offers only "add expense" (for one's own account) and statement export,
        // and returns before any wage, advance or approval button is built.
        if (y.Yerinde)
        {
            if (kendi) butonlar.Add(Ui.Dugme("Masraf ekle", () => MasrafFormu(y, new PersonelMasraf { PersonelId = pid, Tarih = Bugun, Kaynak = MasrafKaynak.Cebinden }), "BirincilDugme"));
            if (O.Var("disa.aktar")) butonlar.Add(Ui.Dugme("Ekstre…", () => EkstreBelgesi(pid, bas, bit)));
            return (k, butonlar);
        }

        // Wage payment is offered only when the period section exists, since its form picks from
        // those periods.
        if (UcretYaz && u is { Donemler.Count: > 0 })
        {
            butonlar.Add(Ui.Dugme("Ücret ödemesi yap", () => UcretOdemeFormu(y, null), "BirincilDugme", "Dönemi seçin; hak ediş kesinleşmemişse ödemeyle birlikte kesinleşir"));
        }
        // "Avans ver" becomes the primary button only when the wage payment button is absent, so
        // at most one primary button appears.
        if (Yaz && p.Durum != PersonelDurumu.Ayrildi) butonlar.Add(Ui.Dugme("Avans ver", () => AvansFormu(y), u is { Donemler.Count: > 0 } ? "" : "BirincilDugme"));
        if (Yaz) butonlar.Add(Ui.Dugme("Ödeme kaydet", () => OdemeFormu(y), "", "Masraf iadesi ya da dönemsiz maaş ödemesi"));
        if (Yaz || kendi) butonlar.Add(Ui.Dugme("Masraf ekle", () => MasrafFormu(y, new PersonelMasraf { PersonelId = pid, Tarih = Bugun, Kaynak = MasrafKaynak.Cebinden })));
        // The approval button counts pending expenses and never appears on the approver's own
        // account.
        if (Onay && !kendi && oz.BekleyenMasrafSayisi > 0) butonlar.Add(Ui.Dugme($"Masraf onayla ({oz.BekleyenMasrafSayisi})", () => BekleyenMasraflar(y)));
        // Settling advances is offered only while the open advance is above zero.
        if (Yaz && oz.AcikAvans > 0) butonlar.Add(Ui.Dugme("Avans mahsuplaştır", () => MahsupFormu(y)));
        if (UcretYaz) butonlar.Add(Ui.Dugme("Hak ediş (puantaj)", () => HakEdisFormu(y)));
        if (UcretYaz) butonlar.Add(Ui.Dugme("Yardım", () => YardimFormu(y)));
        if (UcretYaz) butonlar.Add(Ui.Dugme("Kesinti", () => KesintiFormu(y)));
        if (O.Var("disa.aktar")) butonlar.Add(Ui.Dugme("Ekstre…", () => EkstreBelgesi(pid, bas, bit)));
        return (k, butonlar);
    }

    // ==================== Ekranlar ====================

    static void EkstreBelgesi(int pid, DatePicker bas, DatePicker bit)
    {
        // The pickers are read when the button is clicked, not when the panel is built, so the
        // exported PDF uses whatever range is selected at that moment.
        Sayfa.BelgeAktar(() => new CiktiServisi(Db, O).PersonelEkstre(pid, bas.SelectedDate is { } a ? DateOnly.FromDateTime(a) : null, bit.SelectedDate is { } b ? DateOnly.FromDateTime(b) : null), "Personel hesap ekstresi", "pdf");
    }

    static RaporTablo EkstreRaporu(int pid, DatePicker bas, DatePicker bit)
        => F.EkstreRapor(pid, bas.SelectedDate is { } a ? DateOnly.FromDateTime(a) : null, bit.SelectedDate is { } b ? DateOnly.FromDateTime(b) : null);

    /// <summary>
    /// Shared host for every entry form: an optional element above, the form in two columns, and an
    /// optional element below.
    /// </summary>
    static void FormAc(Yer y, string baslik, Form f, Func<bool> kaydet, UIElement? ust = null, UIElement? alt = null, string kaydetMetni = "Kaydet")
    {
        var k = new StackPanel();
        if (ust != null) k.Children.Add(ust);
        k.Children.Add(f.Ciz(2));
        if (alt != null) k.Children.Add(alt);
        var kaydetDugme = Ui.Dugme(kaydetMetni, () =>
        {
            // Earlier validation marks are cleared before each attempt. Only a true result from
            // kaydet navigates back, so a false result leaves the form open with its entries.
            f.HatalariTemizle();
            if (kaydet()) y.Geri();
        }, "BirincilDugme");
        var iptal = Ui.Dugme("Vazgeç", y.Geri);
        // The width is changed only in panel mode; embedded pages keep their own layout.
        if (!y.Yerinde) y.S.PanelGenislik = 640;
        y.S.PanelAc(baslik, k, iptal, kaydetDugme);
    }

    /// <summary>
    /// Adds the account field only with the accounting module, preselecting the first account
    /// KasaBanka returns.
    /// </summary>
    static Form HesapAlani(Form f, string ipucu)
    {
        if (Muh) f.Secim("hesap", "Kasa / banka hesabı", KasaBanka(), KasaBanka().FirstOrDefault()?.Deger, true, true, ipucu, false, false);
        return f;
    }

    /// <summary>
    /// Without the accounting module no account field exists, so services always receive null.
    /// </summary>
    static int? Hesap(Form f) => Muh ? f.SeciliId("hesap") : null;
    /// <summary>
    /// Yields a period only when both year and month are chosen. A year with an empty month gives
    /// (null, null), so the entry is saved without a period.
    /// </summary>
    static (int?, int?) Donem(Form f) => f.SeciliId("yil") is { } y && f.SeciliId("ay") is { } m ? (y, m) : (null, null);
    static UIElement Bilgi(string m) => Ui.Uyari(m, "bilgi");
    static List<Secenek> Metinler(params string[] l) => l.Select(x => new Secenek(x, x)).ToList();
    /// <summary>
    /// Display text for a period, for example the month name followed by the year.
    /// </summary>
    static string Donem(DonemUcret d) => $"{Tarih.AyAdi(d.Ay)} {d.Yil}";
    /// <summary>
    /// The key used to find a period again from a combo selection. It is not zero-padded: year Y
    /// and month 3 give "Y-3".
    /// </summary>
    internal static string DonemAnahtari(DonemUcret d) => $"{d.Yil}-{d.Ay}";
    /// <summary>
    /// Daily wages show the day coefficient through PersonelServisi, hourly wages show worked
    /// minutes as a duration in hours, and monthly wages show the plain day count.
    /// </summary>
    static string GunYazi(DonemUcret d) => d.UcretTuru == UcretTuru.Gunluk
        ? PersonelServisi.GunKatsayiYaz(d.Gun) + " gün"
        : d.UcretTuru == UcretTuru.Saatlik ? Tarih.Sure(d.CalisilanDk) + " saat" : d.Gun + " gün";
    /// <summary>
    /// Unit wage with a per-day, per-hour or per-month suffix to match the wage type.
    /// </summary>
    static string BirimYazi(DonemUcret d) => Para.Yaz(d.BirimUcret) +
        (d.UcretTuru == UcretTuru.Gunluk ? " / gün" : d.UcretTuru == UcretTuru.Saatlik ? " / saat" : " / ay");

    static FrameworkElement UcretBolumu(Yer y, Personel p, UcretKarti uk)
    {
        var k = new StackPanel();
        // The period passed through Yer is preselected if it is in the list; otherwise the first
        // period is, so Ac's yil/ay choose which period the cards describe.
        var secili = uk.Donemler.FirstOrDefault(x => x.Yil == y.Yil && x.Ay == y.Ay) ?? uk.Donemler[0];
        // The carry-over sums Kalan of strictly earlier periods; the tuple comparison checks year
        // first, then month. With (Y,3) selected, (Y−1,12) at 500 and (Y,2) at 200 give 700, and
        // (Y,4) is ignored.
        var devir = uk.Donemler.Where(x => (x.Yil, x.Ay).CompareTo((secili.Yil, secili.Ay)) < 0).Sum(x => x.Kalan);

        WrapPanel kart = new() { };
        // Same idea as the card helper in Govde but narrower, and an optional tik action makes a
        // card clickable.
        void KartEkle(string b, string d, string a, string ton = "normal", Action? tik = null)
        {
            var kap = KartUret.Sayi(b, d, a, ton, tik);
            kap.Width = 200; kap.MinHeight = 92;
            kart.Children.Add(kap);
        }
        KartEkle(Donem(secili) + " çalıştı", GunYazi(secili), secili.UcretTuru == UcretTuru.Aylik ? "puantajdaki çalışılan gün" : "puantajdan");
        KartEkle("Ücret", secili.UcretTanimli ? BirimYazi(secili) : "Girilmemiş", secili.UcretTanimli ? "personel kartındaki tanım" : "Personel › Düzenle › Ücret", secili.UcretTanimli ? "normal" : "uyari");
        // The subtitle distinguishes a finalized accrual, a finalized one that differs from
        // attendance, and a live estimate. Any difference turns the card to "uyari".
        KartEkle(Donem(secili) + " hak edilen", Para.Yaz(secili.HakEdilen),
            secili.KesinVar ? (secili.Fark != 0 ? "Kesin · puantaj farkı " + Para.Yaz(secili.Fark) : "Kesinleşti") : "≈ Puantajdan hesaplandı (kesinleşmedi)",
            secili.Fark != 0 ? "uyari" : "normal");
        KartEkle(Donem(secili) + " ödenen", Para.Yaz(secili.Odenen), "kalan " + Para.Yaz(secili.Kalan));
        // When pending computed amounts exist, the subtitle splits the total into the finalized
        // remainder and the computed part. The card opens the payment form only for users with
        // wage write rights.
        KartEkle("Toplam kalan alacak", Para.Yaz(uk.ToplamAlacak),
            uk.BekleyenHesaplanan != 0 ? "kesin " + Para.Yaz(uk.Ozet.KalanUcret) + " + hesaplanan " + Para.Yaz(uk.BekleyenHesaplanan) : "kesinleşmiş hak edişlerden",
            uk.ToplamAlacak > 0 ? "uyari" : uk.ToplamAlacak < 0 ? "hata" : "olumlu",
            UcretYaz ? () => UcretOdemeFormu(y, null) : null);
        k.Children.Add(kart);

        var t = new Tablo()
            .Kolon<DonemUcret>("Dönem", Donem, KolonTuru.Metin, 1.0)
            .Kolon<DonemUcret>("Çalışma", GunYazi, KolonTuru.Metin, 0.8)
            .Kolon<DonemUcret>("Ücret", BirimYazi, KolonTuru.Metin, 1.0)
            .Kolon<DonemUcret>("Hak edilen", x => x.HakEdilen, KolonTuru.Para, 1.0)
            .Kolon<DonemUcret>("Durum", x => x.KesinVar ? (x.Fark != 0 ? "Kesin · fark var" : "Kesin") : x.Hesaplanan > 0 ? "Hesaplandı" : "—", KolonTuru.Rozet, 0.9,
                x => x.Fark != 0 ? "#33E2B04A" : x.KesinVar ? null : "#223D8BFD")
            .Kolon<DonemUcret>("Ödenen", x => x.Odenen, KolonTuru.Para, 0.9)
            .Kolon<DonemUcret>("Kalan", x => x.Kalan, KolonTuru.Para, 0.9, x => x.Kalan > 0 ? "#22E2B04A" : x.Kalan < 0 ? "#22F0665E" : null);
        t.Doldur(uk.Donemler);
        // Table rows are DonemUcret objects, so the double-click cast opens that period's detail.
        t.Acildi += o => DonemDetay(y, p, (DonemUcret)o);
        t.Grid.MaxHeight = 260; t.Grid.MinHeight = 90;
        k.Children.Add(Ui.Stil("Ücret dönemleri", "BolumBaslik"));
        k.Children.Add(t.Grid);
        var aciklama = "Önceki dönemlerden devreden: " + Para.Yaz(devir);
        // Payments not tied to a period are mentioned only when their sum is non-zero.
        if (uk.DonemsizOdeme != 0) aciklama += " · döneme bağlanmamış ödemeler: " + Para.Yaz(uk.DonemsizOdeme);
        aciklama += " · ≈ / \"Hesaplandı\": puantajdan canlı hesaplanır, hesap ekstresine girmez; ödeme yapılınca kesinleşir. Satıra çift tıklayın: hesap dökümü, ödeme, fark düzeltmesi.";
        k.Children.Add(Ui.Metin(aciklama, 11.5, "Metin3"));
        k.Children.Add(Ui.Bosluk(12));
        return k;
    }

    /// <summary>
    /// Read-only view of one period: figures, the difference line when attendance and the finalized
    /// amount disagree, then the calculation lines from Dokum.
    /// </summary>
    static void DonemDetay(Yer y, Personel p, DonemUcret d)
    {
        var k = new StackPanel();
        var form = new Form()
            .SaltOkunur("Dönem", Donem(d))
            .SaltOkunur("Çalışma", GunYazi(d))
            .SaltOkunur("Ücret", d.UcretTanimli ? BirimYazi(d) : "Girilmemiş")
            .SaltOkunur("Hak edilen", Para.Yaz(d.HakEdilen) + " · " + (d.KesinVar ? "kesinleşti" : "puantajdan hesaplandı, henüz kesinleşmedi"))
            .SaltOkunur("Ödenen", Para.Yaz(d.Odenen))
            .SaltOkunur("Kalan alacak", Para.Yaz(d.Kalan));
        if (d.Fark != 0) form.SaltOkunur("Puantaj farkı", $"Kesinleşen {Para.Yaz(d.Kesinlesen)}, puantaja göre şimdi {Para.Yaz(d.Hesaplanan)} (fark {Para.Yaz(d.Fark)})");
        k.Children.Add(form.Ciz(2));
        k.Children.Add(Ui.Stil("Hesap dökümü (puantajdan)", "Etiket"));
        foreach (var s in d.Dokum) k.Children.Add(Ui.Metin("• " + s, 12));

        var butonlar = new List<Button>();
        // Paying is offered only when a wage is defined for the period, the same filter the
        // payment form applies.
        if (UcretYaz && d.UcretTanimli) butonlar.Add(Ui.Dugme("Bu dönem için ödeme yap", () => UcretOdemeFormu(y, d), "BirincilDugme"));
        if (UcretYaz && d.Fark != 0) butonlar.Add(Ui.Dugme("Farkı kaydet", () =>
        {
            // The reason prompt is prefilled and its text is passed to the service; an empty or
            // blank answer aborts before anything is checked or saved.
            var neden = Ui.Sor("Puantaj farkını kaydet",
                $"{Donem(d)} hak edişi {Para.Yaz(d.Kesinlesen)} → {Para.Yaz(d.Hesaplanan)}. Düzeltme nedeni (işlem geçmişine yazılır):", "Puantaj düzeltildi", false);
            if (string.IsNullOrWhiteSpace(neden)) return;
            // KritikDogrula runs after the reason is given and before the accrual is changed.
            U.KritikDogrula("Hak ediş düzeltmesi");
            var r = F.HakEdisGuncelle(p.Id, d.Yil, d.Ay, neden, Muh);
            // A null result from HakEdisGuncelle means no difference was left to record, and a
            // different message is shown.
            Bildirim.Goster(r == null ? "Fark kalmadı." : r.No + " · hak ediş güncellendi (" + Para.Yaz(r.TutarKurus) + ").", BildirimTuru.Olumlu);
            y.Geri();
        }));
        butonlar.Add(Ui.Dugme("Geri", y.Geri));
        if (!y.Yerinde) y.S.PanelGenislik = 640;
        y.S.PanelAc(p.AdSoyad + " · " + Donem(d), k, butonlar.ToArray());
    }

    /// <param name="on">Açılışta seçili gelecek dönem.</param>
    static void UcretOdemeFormu(Yer y, DonemUcret? on)
    {
        // The wage status is queried again instead of reusing the cards, so the form reflects
        // payments made since the account view was built.
        var uk = F.UcretDurumu(y.Pid, 12);
        var donemler = uk.Donemler.Where(x => x.UcretTanimli).ToList();
        // With no period that has a defined wage, only a warning is shown and no form opens.
        if (donemler.Count == 0) { Bildirim.Goster("Ödenecek ücret dönemi yok: personel kartında ücret ya da puantaj kaydı yok.", BildirimTuru.Uyari); return; }

        // Preselects the given period; otherwise the oldest period with a positive remainder;
        // otherwise the first. Remainders 0 for (Y,1), 300 for (Y,2) and 500 for (Y,3) preselect
        // (Y,2).
        var secili = on ?? donemler.Where(x => x.Kalan > 0).OrderBy(x => x.Yil).ThenBy(x => x.Ay).FirstOrDefault() ?? donemler[0];
        Form f = new Form()
            .Secim("donem", "Ücret dönemi", donemler.Select(d => { var key = DonemAnahtari(d); return new Secenek(key, $"{Donem(d)} — hak edilen {Para.Yaz(d.HakEdilen)}{(d.KesinVar ? "" : " ≈")}, ödenen {Para.Yaz(d.Odenen)}, kalan {Para.Yaz(d.Kalan)}"); }).ToList(), DonemAnahtari(secili), true, false, "", false, true)
            .Para("tutar", "Tutar", System.Math.Max(0, secili.Kalan))
            .Tarih("tarih", "Ödeme tarihi", Bugun);
        HesapAlani(f, "Paranın çıktığı kasa / banka");
        f.Secim("yontem", "Ödeme yöntemi", Metinler(Yontemler), "Havale / EFT", false, false, "", false, false)
            .Metin("odeyen", "Ödemeyi yapan", O.Kullanici.AdSoyad)
            .CokSatir("aciklama", "Açıklama");
        if (Muh)
        {
            // The expense-document option exists only with accounting and starts checked; it is
            // sent as false when accounting is off.
            f.Onay("belge", "Kesinleşirken Ön Muhasebe'ye \"İşçilik\" gider belgesi yaz", true,
                "Ücret giderini Ön Muhasebe'ye zaten elle giriyorsanız işaretlemeyin (çift gider olmasın).");
        }
        // Placed above the form and filled by bilgiYaz after FormAc has built the controls.
        var bilgi = new StackPanel { Margin = new(0, 0, 0, 10) };
        FormAc(y, "Ücret ödemesi yap", f, () =>
        {
            // The selected period is found again through its DonemAnahtari key.
            var d = donemler.First(x => DonemAnahtari(x) == f.SeciliMetin("donem"));
            var tutar = f.Para("tutar");
            var tarih = f.TarihZorunlu("tarih");
            PersonelFinansHareket h;
            try
            {
                // The first attempt passes false as the final flag. A TekrarOdemeHatasi leads to a
                // confirmation dialog; declining returns false and keeps the form, and confirming
                // repeats the same call with the flag set to true.
                h = F.UcretOde(y.Pid, d.Yil, d.Ay, tutar, tarih, Hesap(f), f.SeciliMetin("yontem"), f.Metin("odeyen"), f.Metin("aciklama"), Muh && f.Onay("belge"), false);
            }
            catch (TekrarOdemeHatasi ex)
            {
                Ui.HataSonrasi();
                if (!Ui.Onayla("Aynı ödeme mi?", ex.Message, "İkinci ödemeyi kaydet", true)) return false;
                h = F.UcretOde(y.Pid, d.Yil, d.Ay, tutar, tarih, Hesap(f), f.SeciliMetin("yontem"), f.Metin("odeyen"), f.Metin("aciklama"), Muh && f.Onay("belge"), true);
            }
            // Status is reloaded after saving so the notice reports the new remainder of the paid
            // period (0 if it is missing) and the new total.
            var uk2 = F.UcretDurumu(y.Pid, 12);
            var dk = uk2.Donemler.FirstOrDefault(x => x.Yil == d.Yil && x.Ay == d.Ay)?.Kalan ?? 0;
            Bildirim.Goster(h.No + " · " + Donem(d) + " ücret ödemesi kaydedildi (" + Para.Yaz(h.TutarKurus) + "). Dönemde kalan: "
                + Para.Yaz(dk) + " · toplam kalan: " + Para.Yaz(uk2.ToplamAlacak) + ".", BildirimTuru.Olumlu);
            return true;
        }, bilgi, kaydetMetni: "Ödemeyi kaydet");

        // Rebuilds the hint for the selected period. If it is finalized and attendance now gives
        // more, paying beyond the remainder finalizes the difference. If attendance gives less,
        // the warning asks to record the difference first. Otherwise it explains that the payment
        // finalizes the computed amount.
        void bilgiYaz()
        {
            bilgi.Children.Clear();
            var d = donemler.First(x => DonemAnahtari(x) == f.SeciliMetin("donem"));
            bilgi.Children.Add(Ui.Uyari(d.KesinVar
                ? Donem(d) + " hak edişi kesinleşmiş: " + Para.Yaz(d.Kesinlesen) + "." +
                  (d.Fark > 0 ? " Puantaja göre " + Para.Yaz(d.Fark) + " fazla; kalandan fazla öderseniz fark da kesinleşir." :
                   d.Fark < 0 ? " Puantaja göre " + Para.Yaz(-d.Fark) + " eksik — önce \"Farkı kaydet\"." : "")
                : Donem(d) + " hak edişi puantajdan " + Para.Yaz(d.Hesaplanan) + " hesaplandı. Ödemeyle birlikte bu tutar kesinleşir (hesap dökümü kaydedilir).",
                  d.Fark < 0 ? "uyari" : "bilgi"));
        }
        // Choosing another period overwrites the amount with that period's remainder clamped at
        // zero, replacing anything typed, and then refreshes the hint.
        if (f.Kontrol("donem") is ComboBox cb) cb.SelectionChanged += (_, _) =>
        {
            var d = donemler.First(x => DonemAnahtari(x) == f.SeciliMetin("donem"));
            f.MetinYaz("tutar", Para.Sayi(System.Math.Max(0, d.Kalan)));
            bilgiYaz();
        };
        // The initial hint is written once here, since the selection event does not fire for the
        // preselected period.
        bilgiYaz();
    }

    static void AvansFormu(Yer y)
    {
        // The three non-wage advance types always appear. With wage rights, the wage advance is
        // inserted first and so becomes the default.
        var turler = new List<Secenek>
        {
            new(PfTur.DigerAvans, PersonelFinansServisi.TurAd(PfTur.DigerAvans)),
            new(PfTur.MasrafAvansi, PersonelFinansServisi.TurAd(PfTur.MasrafAvansi)),
            new(PfTur.HarcirahAvansi, PersonelFinansServisi.TurAd(PfTur.HarcirahAvansi)),
        };
        if (UcretYaz) turler.Insert(0, new(PfTur.MaasAvansi, "Maaş avansı (ücretten mahsup edilir)"));

        Form f = new Form()
            .Secim("tur", "Avans türü", turler, turler[0].Deger, true, false, "", false, false)
            .Tarih("tarih", "Tarih", Bugun)
            .Para("tutar", "Tutar");
        HesapAlani(f, "Paranın çıktığı kasa / banka");
        f.Secim("yontem", "Ödeme yöntemi", Metinler(Yontemler), "Nakit", false, false, "", false, false)
            .Metin("odeyen", "Ödemeyi yapan", O.Kullanici.AdSoyad);
        // The site and branch fields are added under the same conditions that are checked again
        // when saving, which pass null for missing fields.
        if (O.ModulAcik("santiye")) f.Secim("santiye", "Şantiye", Santiyeler(), null, false, true, "", true, false);
        if (Db.Subeler.Any()) f.Secim("sube", "Şube", Subeler(), null, false, true, "", false, false);
        f.Metin("proje", "Proje / iş")
            .Secim("ay", "Ücret dönemi (maaş avansı)", Aylar(), null, false, true, "", false, false)
            .Secim("yil", "Dönem yılı", Yillar(), Bugun.Year, false, true, "", false, false)
            .CokSatir("aciklama", "Açıklama");
        var bilgi = Bilgi("Maaş avansı ÜCRET hesabına yazılır ve hak edişten düşülür. İş / şantiye, harcırah ve diğer avanslar AVANS hesabına yazılır: gider sayılmaz, belgeli masraf, iade ya da mahsupla kapanır ve maaştan otomatik kesilmez." +
            (Muh ? " Ön Muhasebe: maaş avansı kasadan personel carisine ödeme; masraf avansı kasadan \"Personel iş avansları\" hesabına virman." : ""));

        FormAc(y, "Avans ver", f, () =>
        {
            var tur = f.Secili<PfTur>("tur");
            // The period fields matter only for a wage advance; for other types the chosen month
            // and year are dropped.
            var (yl, ay) = tur == PfTur.MaasAvansi ? Donem(f) : (null, null);
            var h = F.AvansVer(y.Pid, tur, f.TarihZorunlu("tarih"), f.Para("tutar"), Hesap(f), f.SeciliMetin("yontem"), f.Metin("odeyen"),
                O.ModulAcik("santiye") ? f.SeciliId("santiye") : null, Db.Subeler.Any() ? f.SeciliId("sube") : null,
                f.Metin("proje"), f.Metin("aciklama"), yl, ay);
            Bildirim.Goster($"{h.No} · {PersonelFinansServisi.TurAd(tur)} kaydedildi ({Para.Yaz(h.TutarKurus)}).", BildirimTuru.Olumlu);
            return true;
        }, bilgi);
    }

    static void OdemeFormu(Yer y)
    {
        // The summary is read once when the form opens, and the default amounts in the handler
        // below keep using these figures.
        var oz = F.Ozet(y.Pid);
        var turler = new List<Secenek>();
        // The wage option exists only with wage rights, so for other users expense reimbursement
        // is the first and default option.
        if (UcretYaz) turler.Add(new("maas", "Maaş ödemesi (kalan ücret alacağı " + Para.Yaz(oz.KalanUcret) + ")"));
        turler.Add(new("masraf", "Masraf iadesi — cebinden yapılan masraflar (" + Para.Yaz(oz.MasrafAlacagi) + ")"));

        Form f = new Form()
            .Secim("tur", "Ödeme", turler, turler[0].Deger, true, false, "", false, true)
            .Tarih("tarih", "Tarih", Bugun)
            .Para("tutar", "Tutar", turler[0].Deger as string == "maas" ? System.Math.Max(0, oz.KalanUcret) : oz.MasrafAlacagi);
        HesapAlani(f, "Paranın çıktığı kasa / banka");
        f.Secim("yontem", "Ödeme yöntemi", Metinler(Yontemler), "Havale / EFT", false, false, "", false, false)
            .Metin("odeyen", "Ödemeyi yapan", O.Kullanici.AdSoyad)
            .Secim("ay", "Ücret dönemi (maaş ödemesi)", Aylar(), null, false, true, "", false, false)
            .Secim("yil", "Dönem yılı", Yillar(), Bugun.Year, false, true, "", false, false)
            .CokSatir("aciklama", "Açıklama");
        // Tür değişince tutarı o türün default'una göre doldur (Maaş ödemesi ↔ Masraf iadesi kalan tutarı).
        if (f.Kontrol("tur") is ComboBox tcb)
        {
            tcb.SelectionChanged += (_, _) =>
            {
                var t = (tcb.SelectedItem as Secenek)?.Deger as string;
                f.MetinYaz("tutar", Para.Sayi(t == "maas" ? System.Math.Max(0, oz.KalanUcret) : oz.MasrafAlacagi));
            };
        }

        FormAc(y, "Ödeme kaydet", f, () =>
        {
            var tur = f.SeciliMetin("tur");
            var tarih = f.TarihZorunlu("tarih");
            var tutar = f.Para("tutar");
            // A wage payment takes the optional period from the year/month fields; an expense
            // reimbursement ignores them.
            var h = tur == "maas"
                ? F.MaasOde(y.Pid, tarih, tutar, Hesap(f), f.SeciliMetin("yontem"), f.Metin("odeyen"), Donem(f).Item1, Donem(f).Item2, f.Metin("aciklama"))
                : F.MasrafOde(y.Pid, tarih, tutar, Hesap(f), f.SeciliMetin("yontem"), f.Metin("odeyen"), f.Metin("aciklama"));
            Bildirim.Goster(h.No + " · ödeme kaydedildi (" + Para.Yaz(h.TutarKurus) + ").", BildirimTuru.Olumlu);
            return true;
        }, Bilgi("Maaş ödemesi kalan ücret alacağını aşamaz (fazlası maaş avansıdır). Masraf iadesi yalnız çalışanın cebinden yaptığı, onaylanmış masraflar için yapılır."));
    }

    static void MahsupFormu(Yer y)
    {
        var oz = F.Ozet(y.Pid);
        var turler = new List<Secenek>();
        // Offset against expenses is offered only when the company owes expenses; its ceiling is
        // the smaller of the open advance and the expense receivable, so 1000 open and 400 owed
        // give 400.
        if (oz.MasrafAlacagi > 0)
            turler.Add(new("mahsup", "Ödenmemiş masrafla mahsup (en çok " + Para.Yaz(System.Math.Min(oz.AcikAvans, oz.MasrafAlacagi)) + ")"));
        turler.Add(new("iade", "Personel kalan avansı iade etti (açık avans " + Para.Yaz(oz.AcikAvans) + ")"));

        Form f = new Form()
            .Secim("tur", "Kapatma şekli", turler, turler[0].Deger, true, false, "", false, true)
            .Tarih("tarih", "Tarih", Bugun)
            .Para("tutar", "Tutar", turler[0].Deger as string == "mahsup" ? System.Math.Min(oz.AcikAvans, oz.MasrafAlacagi) : oz.AcikAvans);
        HesapAlani(f, "İade: paranın girdiği kasa / banka");
        f.CokSatir("aciklama", "Açıklama");

        FormAc(y, "Avans mahsuplaştır", f, () =>
        {
            // Only the refund passes the account, since money comes in; an offset moves no cash
            // and gets no account.
            var h = f.SeciliMetin("tur") == "mahsup"
                ? F.AvansMahsup(y.Pid, f.TarihZorunlu("tarih"), f.Para("tutar"), f.Metin("aciklama"))
                : F.AvansIadesi(y.Pid, f.TarihZorunlu("tarih"), f.Para("tutar"), Hesap(f), f.Metin("aciklama"));
            Bildirim.Goster(h.No + " kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, Bilgi("Avanstan yapılan harcamalar \"Masraf ekle → kaynak: masraf avansından\" ile girilip onaylanınca avanstan düşer. Kalan avans burada iade ya da çalışanın cebinden yaptığı masrafla mahsup edilir. Ücretten kesmek yalnız yasal dayanak / yazılı onayla, \"Kesinti\" ekranından yapılır — otomatik kesinti yoktur."));
    }

    static void HakEdisFormu(Yer y)
    {
        Form f = new Form()
            .Secim("ay", "Ay", Aylar(), Bugun.Day < 25 ? Bugun.AddMonths(-1).Month : Bugun.Month, true, false, "", false, false)
            .Secim("yil", "Yıl", Yillar(), Bugun.Day < 25 ? Bugun.AddMonths(-1).Year : Bugun.Year, true, false, "", false, false)
            .Para("tutar", "Hak edilen ücret")
            .Metin("neden", "Düzeltme nedeni", "", false, "Tutar puantaj hesabından farklıysa zorunlu", false);
        if (Muh) f.Onay("belge", "Ön Muhasebe'ye \"İşçilik\" gider belgesi yaz", true,
            "Ücret giderini Ön Muhasebe'ye zaten elle giriyorsanız işaretlemeyin (çift gider olmasın).");
        f.CokSatir("aciklama", "Açıklama");
        var dokum = new StackPanel { Margin = new(0, 0, 0, 12) };
        long oneri = 0;
        void DokumuYaz()
        {
            dokum.Children.Clear();
            Ui.Guvenli(() =>
            {
                // Both combos are required and have defaults. The suggestion overwrites the amount
                // field, and Ui.Guvenli wraps the lookup so a failure here does not break the
                // form.
                var on = F.HakEdisOner(y.Pid, f.SeciliId("yil")!.Value, f.SeciliId("ay")!.Value);
                oneri = on.TutarKurus;
                f.MetinYaz("tutar", Para.Sayi(on.TutarKurus));
                dokum.Children.Add(Ui.Stil("Puantajdan hesap", "Etiket"));
                foreach (var s in on.Dokum) dokum.Children.Add(Ui.Metin("• " + s, 12));
                dokum.Children.Add(Ui.Metin("Önerilen: " + Para.Yaz(on.TutarKurus), 13, "Metin", FontWeights.SemiBold));
                // A warning appears when this month's accrual is already recorded, telling the
                // user to cancel the old one before saving again.
                if (on.KayitVar) dokum.Children.Add(Ui.Uyari("Bu ayın hak edişi zaten kayıtlı. Yeniden kaydetmek için önce eskisini iptal edin.", "uyari"));
            });
        }
        // Changing month or year reloads the suggestion and its breakdown, replacing any amount
        // typed.
        foreach (var n in new[] { "ay", "yil" }) if (f.Kontrol(n) is ComboBox cb) cb.SelectionChanged += (_, _) => DokumuYaz();
        DokumuYaz();
        FormAc(y, "Hak edilen ücret (puantajdan)", f, () =>
        {
            // KritikDogrula runs before HakEdisKaydet; the reason text goes to the service with
            // the amount.
            U.KritikDogrula("Hak edilen ücret");
            var h = F.HakEdisKaydet(y.Pid, f.SeciliId("yil")!.Value, f.SeciliId("ay")!.Value, f.Para("tutar"), Muh && f.Onay("belge"), f.Metin("neden"), f.Metin("aciklama"));
            Bildirim.Goster(h.No + " · hak ediş kaydedildi (" + Para.Yaz(h.TutarKurus) + ").", BildirimTuru.Olumlu);
            return true;
        }, dokum);
    }

    static void YardimFormu(Yer y)
    {
        Form f = new Form()
            .Secim("tur", "Yardım", Metinler("Yemek yardımı", "Yol yardımı", "Yemek ve yol yardımı", "Diğer yardım"), "Yemek yardımı", true, false, "", false, false)
            .Tarih("tarih", "Tarih", Bugun)
            .Para("tutar", "Tutar")
            .Secim("ay", "Dönem", Aylar(), Bugun.Month, false, true, "", false, false)
            .Secim("yil", "Dönem yılı", Yillar(), Bugun.Year, false, true, "", false, false);
        if (Muh) f.Onay("belge", "Ön Muhasebe'ye gider belgesi yaz", true, "");
        f.CokSatir("aciklama", "Açıklama");
        FormAc(y, "Yemek / yol yardımı", f, () =>
        {
            // The saved description is the allowance type, followed by " · " and the note only
            // when a note was entered.
            var aciklama = f.SeciliMetin("tur") + (string.IsNullOrEmpty(f.Metin("aciklama")) ? "" : " · " + f.Metin("aciklama"));
            // The allowance period is optional: both year and month, or neither.
            var (yl, ay) = Donem(f);
            var h = F.YardimKaydet(y.Pid, f.TarihZorunlu("tarih"), f.Para("tutar"), aciklama, Muh && f.Onay("belge"), yl, ay);
            Bildirim.Goster(h.No + " kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, Bilgi("Yardım ücret hesabına alacak yazılır ve maaşla birlikte \"Ödeme kaydet → Maaş ödemesi\" ile ödenir."));
    }

    static void KesintiFormu(Yer y)
    {
        // The summary is used only to show the open advance in the checkbox label.
        var oz = F.Ozet(y.Pid);
        Form f = new Form()
            .Tarih("tarih", "Tarih", Bugun)
            .Para("tutar", "Kesinti tutarı")
            .CokSatir("dayanak", "Yasal dayanak / yazılı onay", "", "Ör. \"İcra dairesi yazısı 2026/123\" ya da \"Çalışanın 05.11.2026 tarihli yazılı onayı\"")
            .Onay("onay", "Bu kesinti için yasal dayanak ya da çalışanın yazılı onayı var", false, "")
            .Onay("avans", "Kesilen tutar açık masraf avansını kapatsın (" + Para.Yaz(oz.AcikAvans) + ")", false, "Yalnız çalışanın yazılı onayıyla.")
            .CokSatir("aciklama", "Açıklama");
        FormAc(y, "Yasal / onaylı kesinti", f, () =>
        {
            // KritikDogrula comes first. The legal-basis text and both checkbox values are passed
            // to KesintiFormu's service call exactly as entered.
            U.KritikDogrula("Ücretten kesinti");
            var h = F.KesintiKaydet(y.Pid, f.TarihZorunlu("tarih"), f.Para("tutar"), f.Metin("dayanak"), f.Onay("onay"), f.Onay("avans"), f.Metin("aciklama"));
            Bildirim.Goster(h.No + " · kesinti kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, Ui.Uyari("Ücretten kesinti otomatik yapılmaz. Yalnız yasal dayanak (ör. icra) ya da çalışanın yazılı onayı varsa, gerekçesiyle girin. Kayıt işlem geçmişine yazılır.", "uyari"));
    }

    // ==================== Masraf ====================

    static readonly List<(string Ad, byte[] Icerik)> _bekleyenEk = new();

    /// <summary>
    /// Opens both new and existing expenses; the same form serves the owner and staff with write
    /// rights.
    /// </summary>
    static void MasrafFormu(Yer y, PersonelMasraf m)
    {
        var svc = F;
        // An Id of 0 marks a new expense, which starts with an empty amount and the "Masraf ekle"
        // title.
        var yeni = m.Id == 0;
        var kendi = svc.KendiMi(m.PersonelId);
        // The shared pending-file list is emptied on every open, so files picked for an earlier
        // expense are not attached to this one.
        _bekleyenEk.Clear();

        Form f = new Form()
            .Tarih("tarih", "Masraf tarihi", m.Tarih)
            .Secim("kategori", "Kategori", Enum.GetValues<MasrafKategori>().Select(k => new Secenek(k, PersonelFinansServisi.KategoriAd(k))).ToList(), m.Kategori, true, false, "", false, false)
            .Para("tutar", "Tutar (KDV dahil)", yeni ? (long?)null : m.TutarKurus)
            .Secim("kdv", "KDV oranı", Db.KdvOranlari.AsNoTracking().Where(k => k.Aktif).OrderBy(k => k.Oran).Select(k => new Secenek(k.Oran, "%" + k.Oran)).ToList(), m.KdvOran, true, false, "", false, false)
            .Secim("kaynak", "Kim ödedi?", Enum.GetValues<MasrafKaynak>().Select(k => new Secenek(k, PersonelFinansServisi.KaynakAd(k))).ToList(), m.Kaynak, true, false,
                "Masraf avansından: daha önce verilen iş avansıyla ödendi. Çalışan cebinden: şirket çalışana geri ödeyecek.", false, false);
        // The paying account is asked only with accounting and not on one's own account; otherwise
        // HesapId is saved as null.
        if (Muh && !kendi) f.Secim("hesap", "Şirket ödediyse: kasa / banka / kart", KasaBanka(), m.HesapId, false, true, "", false, false);
        f.Metin("belgeNo", "Fiş / fatura no", m.BelgeNo)
            .Metin("satici", "Satıcı / firma", m.Satici);
        if (O.ModulAcik("santiye")) f.Secim("santiye", "Şantiye (maliyete yansır)", Santiyeler(), m.SantiyeId, false, true, "", true, false);
        if (Db.Subeler.Any()) f.Secim("sube", "Şube", Subeler(), m.SubeId, false, true, "", false, false);
        f.Metin("proje", "Proje / iş", m.Proje)
            .CokSatir("aciklama", "Ne için harcandı?", m.Aciklama);

        var ekListe = new StackPanel();
        void ListeyiYaz()
        {
            ekListe.Children.Clear();
            // Sizes are whole kilobytes by integer division, so a 1500-byte file shows as 1 KB.
            foreach (var (ad, icerik) in _bekleyenEk) ekListe.Children.Add(Ui.Metin($"📎 {ad} ({icerik.Length / 1024} KB)", 12));
        }
        var ekle = Ui.Dugme("Fiş / fatura ekle…", () =>
        {
            // When U.Duman is set, the file dialog is not shown at all.
            if (U.Duman) return;
            var o = new OpenFileDialog { Multiselect = true, Filter = "Fiş / fatura|*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.heic;*.heif" };
            if (o.ShowDialog() != true) return;
            foreach (var yol in o.FileNames)
            {
                var fi = new System.IO.FileInfo(yol);
                // Files above PersonelFinansServisi.EkSiniri are skipped with a notice. The rest
                // are read fully into memory and wait in _bekleyenEk until the expense is saved.
                if (fi.Length > PersonelFinansServisi.EkSiniri)
                {
                    Bildirim.Goster(fi.Name + ": en çok 10 MB.", BildirimTuru.Uyari);
                    continue;
                }
                _bekleyenEk.Add((fi.Name, System.IO.File.ReadAllBytes(yol)));
            }
            ListeyiYaz();
        });

        var govde = Ui.Dikey(ekle, ekListe, Ui.Bosluk(6), Bilgi("Masraf onaylanınca gider olur ve seçilen şantiyenin maliyetine yansır. Avanstan karşılanan masraf yeni nakit çıkışı oluşturmaz; çalışan cebinden ödediyse şirketin ona borcu olarak görünür. Onaydan önce düzenlenebilir."));

        FormAc(y, yeni ? "Masraf ekle" : "Masrafı düzenle", f, () =>
        {
            // A fresh entity is built from the form, keeping the original Id and PersonelId;
            // account, site and branch become null when their fields were not added.
            var g = new PersonelMasraf
            {
                Id = m.Id, PersonelId = m.PersonelId, Tarih = f.TarihZorunlu("tarih"), Kategori = f.Secili<MasrafKategori>("kategori"),
                TutarKurus = f.Para("tutar"), KdvOran = f.Secili<int>("kdv"), Kaynak = f.Secili<MasrafKaynak>("kaynak"),
                HesapId = Muh && !kendi ? f.SeciliId("hesap") : null, BelgeNo = f.Metin("belgeNo"), Satici = f.Metin("satici"),
                SantiyeId = O.ModulAcik("santiye") ? f.SeciliId("santiye") : null,
                SubeId = !Db.Subeler.Any() ? null : f.SeciliId("sube"),
                Proje = f.Metin("proje"), Aciklama = f.Metin("aciklama"),
            };
            // The expense is saved first because attachments need its Id. Each file is then added
            // on its own, so one rejected file does not stop the others or undo the expense.
            var kayit = svc.MasrafKaydet(g);
            var hatalar = new List<string>();
            foreach (var (ad, icerik) in _bekleyenEk)
            {
                try { svc.EkEkle(kayit.Id, ad, icerik); }
                catch (IsKuraliHatasi ex) { Ui.HataSonrasi(); hatalar.Add(ad + ": " + ex.Message); }
            }
            // Pending files are cleared after the attempt, whether or not some of them failed.
            _bekleyenEk.Clear();
            if (hatalar.Count > 0)
                Bildirim.Goster("Masraf kaydedildi ama bazı belgeler eklenemedi:\n" + string.Join("\n", hatalar), BildirimTuru.Uyari);
            else
                Bildirim.Goster(kayit.No + " kaydedildi — onay bekliyor.", BildirimTuru.Olumlu);
            return true;
        }, null, govde);
    }

    static void BekleyenMasraflar(Yer y)
    {
        var svc = F;
        // Only this person's pending expenses are listed, with no date limits.
        var liste = svc.Masraflar(y.Pid, MasrafDurum.Bekliyor, null, null);
        var t = new Tablo()
            .Kolon<PersonelMasraf>("Tarih", x => x.Tarih, KolonTuru.Tarih, 1.0)
            .Kolon<PersonelMasraf>("No", x => x.No, KolonTuru.Metin, 1.0)
            .Kolon<PersonelMasraf>("Kategori", x => PersonelFinansServisi.KategoriAd(x.Kategori), KolonTuru.Metin, 1.0)
            .Kolon<PersonelMasraf>("Kim ödedi", x => PersonelFinansServisi.KaynakAd(x.Kaynak), KolonTuru.Metin, 1.0)
            .Kolon<PersonelMasraf>("Açıklama", x => (x.Satici + " " + x.Aciklama).Trim(), KolonTuru.Metin, 2.0)
            .Kolon<PersonelMasraf>("Tutar", x => x.TutarKurus, KolonTuru.Para, 1.0);
        // Geri from the expense detail uses the same Yer, so after an approval the account panel
        // is shown again, not this list.
        t.Acildi += o => MasrafDetay(y, ((PersonelMasraf)o).Id);
        t.Doldur(liste);
        t.Grid.MinHeight = 200;
        if (!y.Yerinde) y.S.PanelGenislik = 800;
        y.S.PanelAc("Onay bekleyen masraflar", Ui.Dikey(
            Ui.Metin("Masrafa çift tıklayın: belgeyi görün, onaylayın ya da reddedin."),
            Ui.Bosluk(8), t.Grid), Ui.Dugme("Geri", y.Geri));
    }

    /// <summary>
    /// Entry for other pages: the detail counts as embedded when the host is a HesabimSayfasi.
    /// </summary>
    public static void MasrafDetay(Sayfa s, int masrafId, int personelId) => MasrafDetay(new(s, personelId, s is HesabimSayfasi), masrafId);

    static void MasrafDetay(Yer y, int id)
    {
        var svc = F;
        var m = svc.MasrafGetir(id);
        // Account names are loaded into a dictionary; an unknown account Id shows as an empty
        // name.
        var hesaplar = Db.Hesaplar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        Form f = new Form()
            .SaltOkunur("No", m.No).SaltOkunur("Durum", PersonelFinansServisi.DurumAd(m.Durum)).SaltOkunur("Tarih", Tarih.Yaz(m.Tarih))
            .SaltOkunur("Tutar", Para.Yaz(m.TutarKurus) + " (KDV %" + m.KdvOran + " dahil)").SaltOkunur("Kategori", PersonelFinansServisi.KategoriAd(m.Kategori))
            .SaltOkunur("Kim ödedi", PersonelFinansServisi.KaynakAd(m.Kaynak) + (m.HesapId is { } a ? " · " + hesaplar.GetValueOrDefault(a, "") : ""))
            .SaltOkunur("Satıcı", m.Satici).SaltOkunur("Fiş / fatura no", m.BelgeNo)
            .SaltOkunur("Şantiye", m.SantiyeId is { } sid ? Db.Santiyeler.AsNoTracking().Where(x => x.Id == sid).Select(x => x.Kod + " " + x.Ad).FirstOrDefault() ?? "" : "")
            .SaltOkunur("Proje", m.Proje).SaltOkunur("Açıklama", m.Aciklama, genis: true)
            .SaltOkunur("Giren", m.Olusturan + " · " + Tarih.Yaz(m.OlusturmaZamani) + (m.KendiGirdi ? " (personelin kendisi)" : ""));
        // The approver line appears only when a name is stored, and is labelled as rejecting when
        // the expense was rejected.
        if (m.Onaylayan != "") f.SaltOkunur(m.Durum == MasrafDurum.Reddedildi ? "Reddeden" : "Onaylayan", m.Onaylayan + " · " + Tarih.Yaz(m.OnayZamani));
        if (m.RedNedeni != "") f.SaltOkunur(m.Durum == MasrafDurum.Iptal ? "İptal nedeni" : "Ret nedeni", m.RedNedeni, genis: true);
        if (m.GiderBelgeId is { } gb) f.SaltOkunur("Ön Muhasebe gider belgesi", Db.Belgeler.AsNoTracking().Where(x => x.Id == gb).Select(x => x.No).FirstOrDefault() ?? "");

        var icerik = Ui.Dikey(f.Ciz(2));
        icerik.Children.Add(Ui.Stil("Fiş / fatura", "BolumBaslik"));
        var ekler = svc.Ekler(m.Id);
        // A missing receipt is drawn in the warning style only while the expense is still pending.
        if (ekler.Count == 0) icerik.Children.Add(Ui.Metin("Belge eklenmemiş.", 12.5, m.Durum == MasrafDurum.Bekliyor ? "Uyari" : "Metin3"));
        foreach (var ek in ekler)
        {
            icerik.Children.Add(Ui.Yatay(Ui.Dugme("Aç", () => EkAc(ek.Id)), Ui.Metin($"{ek.Ad} · {ek.Boyut / 1024} KB · {Tarih.Yaz(ek.Yukleme)}")));
        }

        var butonlar = new List<Button>();
        var kendi = svc.KendiMi(m.PersonelId);
        // Editing one's own expense needs both kendi and having entered it oneself; an expense
        // someone else entered on the owner's behalf is not editable by the owner.
        var kendiGirdi = m.OlusturanKullaniciId == O.Kullanici.Id;
        if (m.Durum == MasrafDurum.Bekliyor)
        {
            // Approving and rejecting need the approval right and never apply to one's own
            // expense; rejection needs a non-blank reason.
            if (Onay && !kendi) butonlar.Add(Ui.Dugme("Onayla", () => MasrafOnayla(y, m), "BirincilDugme"));
            if (Onay && !kendi) butonlar.Add(Ui.Dugme("Reddet", () =>
            {
                var neden = Ui.Sor("Masrafı reddet", "Ret nedeni (personel görür):");
                if (string.IsNullOrWhiteSpace(neden)) return;
                svc.MasrafReddet(m.Id, neden);
                Bildirim.Goster("Masraf reddedildi.", BildirimTuru.Olumlu);
                y.Geri();
            }, "TehlikeDugme"));
            if (Yaz || (kendi && kendiGirdi)) butonlar.Add(Ui.Dugme("Düzenle", () => MasrafFormu(y, m)));
        }
        // Receipts can still be added after approval, but not to rejected or cancelled expenses.
        if (m.Durum is MasrafDurum.Bekliyor or MasrafDurum.Onaylandi)
        {
            if (Yaz || (kendi && kendiGirdi)) butonlar.Add(Ui.Dugme("Belge ekle", () =>
            {
                if (U.Duman) return;
                var o = new OpenFileDialog { Filter = "Fiş / fatura|*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.heic;*.heif" };
                if (o.ShowDialog() != true) return;
                var yol = o.FileName;
                svc.EkEkle(m.Id, Path.GetFileName(yol), File.ReadAllBytes(yol));
                Bildirim.Goster("Belge eklendi.", BildirimTuru.Olumlu);
                // The detail is rebuilt after the upload so the new attachment appears in the
                // list.
                MasrafDetay(y, m.Id);
            }));
        }
        // A pending expense can be cancelled by writers or its owner who entered it; an approved
        // one only by approvers, whose prompt says the expense document and payment are cancelled
        // too.
        if ((m.Durum == MasrafDurum.Bekliyor && (Yaz || (kendi && kendiGirdi))) || (m.Durum == MasrafDurum.Onaylandi && Onay))
            butonlar.Add(Ui.Dugme("İptal et", () =>
            {
                var neden = Ui.Sor("Masrafı iptal et", m.Durum == MasrafDurum.Onaylandi ? "İptal nedeni (gider belgesi ve ödemesi de iptal edilir):" : "İptal nedeni:");
                if (string.IsNullOrWhiteSpace(neden)) return;
                svc.MasrafIptal(m.Id, neden);
                Bildirim.Goster("Masraf iptal edildi.", BildirimTuru.Olumlu);
                y.Geri();
            }, "TehlikeDugme"));
        butonlar.Add(Ui.Dugme("Geri", y.Geri));
        if (!y.Yerinde) y.S.PanelGenislik = 640;
        y.S.PanelAc("Masraf " + m.No, icerik, butonlar.ToArray());
    }

    static void MasrafOnayla(Yer y, PersonelMasraf m)
    {
        // A company-paid expense with accounting and no account needs the paying account first, so
        // a small form asks for it instead of a plain confirmation.
        if (m.Kaynak == MasrafKaynak.Sirket && Muh && m.HesapId == null)
        {
            Form f = new Form().Secim("hesap", "Şirketin ödediği kasa / banka / kart", KasaBanka(), KasaBanka().FirstOrDefault()?.Deger, true, true, "", false, false);
            FormAc(y, "Masrafı onayla — " + m.No, f, () =>
            {
                F.MasrafOnayla(m.Id, f.SeciliId("hesap"));
                Bildirim.Goster("Masraf onaylandı; gider belgesi ve ödemesi yazıldı.", BildirimTuru.Olumlu);
                return true;
            }, Bilgi(PersonelFinansServisi.KategoriAd(m.Kategori) + " · " + Para.Yaz(m.TutarKurus) + ". Şirket ödediği için ödemenin çıktığı hesabı seçin."),
               kaydetMetni: "Onayla");
            return;
        }
        var aciklama = $"{m.No} · {PersonelFinansServisi.KategoriAd(m.Kategori)} · {Para.Yaz(m.TutarKurus)} · {PersonelFinansServisi.KaynakAd(m.Kaynak)}.";
        // Without accounting no extra note is added; otherwise the note explains what the approval
        // writes for each source.
        var not = !Muh ? "" : m.Kaynak switch
        {
            MasrafKaynak.Cebinden => "\n\nGider belgesi personel carisine yazılır; şirketin çalışana masraf borcu olur (\"Ödeme kaydet → Masraf iadesi\").",
            MasrafKaynak.Avanstan => "\n\nGider belgesi yazılır; ödeme \"Personel iş avansları\" hesabından düşer (yeni nakit çıkışı yok).",
            _ => "\n\nGider belgesi ve ödemesi yazılır."
        };
        // Declining the confirmation leaves everything unchanged and stays on the detail.
        if (!Ui.Onayla("Masrafı onayla", aciklama + not, "Onayla", false)) return;
        F.MasrafOnayla(m.Id, null);
        Bildirim.Goster("Masraf onaylandı.", BildirimTuru.Olumlu);
        y.Geri();
    }

    static void EkAc(int ekId)
    {
        // The attachment is read before the U.Duman check, which only stops writing and opening
        // the file.
        var (ad, icerik) = F.EkOku(ekId);
        if (U.Duman) return;
        var klasor = Path.Combine(Path.GetTempPath(), "MIVODOR-ONE-belgeler");
        Directory.CreateDirectory(klasor);
        // Invalid file-name characters are removed and the attachment Id is put in front, so
        // same-named attachments do not overwrite each other; Id 42 named "a:b.pdf" becomes
        // "42-ab.pdf".
        var yol = Path.Combine(klasor, $"{ekId}-{string.Concat(ad.Where(c => !Path.GetInvalidFileNameChars().Contains(c)))}");
        // If an earlier copy is still held open by a viewer, that copy of the same attachment is opened.
        try { File.WriteAllBytes(yol, icerik); }
        catch (IOException) when (File.Exists(yol)) { }
        // UseShellExecute hands the file to the program the system has set for its type.
        Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
    }

    static void HareketDetay(Yer y, int finansId)
    {
        var svc = F;
        // The movement is loaded without tracking; a missing Id throws from First.
        var h = Db.PersonelFinansHareketleri.AsNoTracking().First(x => x.Id == finansId);
        svc.Ozet(h.PersonelId);
        var hesaplar = Db.Hesaplar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);

        var form = new Form()
            .SaltOkunur("No", h.No).SaltOkunur("İşlem", PersonelFinansServisi.TurAd(h.Tur))
            .SaltOkunur("Tarih", Tarih.Yaz(h.Tarih)).SaltOkunur("Tutar", Para.Yaz(h.TutarKurus));
        // The period is shown only when both month and year are set.
        if (h.DonemAy is { } ay && h.DonemYil is { } yil) form.SaltOkunur("Dönem", $"{Tarih.AyAdi(ay)} {yil}");
        if (h.HesapId is { } a) form.SaltOkunur("Kasa / banka", hesaplar.GetValueOrDefault(a, ""));
        if (h.Yontem != "") form.SaltOkunur("Yöntem", h.Yontem);
        if (h.Odeyen != "") form.SaltOkunur("Ödemeyi yapan", h.Odeyen);
        if (h.SantiyeId is { } s) form.SaltOkunur("Şantiye", Db.Santiyeler.AsNoTracking().Where(x => x.Id == s).Select(x => x.Kod + " " + x.Ad).FirstOrDefault() ?? "");
        if (h.Proje != "") form.SaltOkunur("Proje", h.Proje);
        // The legal-basis line notes when the deduction also closed open advance.
        if (h.Dayanak != "") form.SaltOkunur("Dayanak", h.Dayanak + (h.AvansaMahsup ? " (açık avansı kapattı)" : ""), genis: true);
        if (h.Aciklama != "") form.SaltOkunur("Açıklama", h.Aciklama, genis: true);
        form.SaltOkunur("Kaydeden", h.Olusturan + " · " + Tarih.Yaz(h.OlusturmaZamani));
        if (h.Iptal) form.SaltOkunur("İPTAL", h.IptalNedeni, genis: true);

        var icerik = Ui.Dikey(form.Ciz(2));
        if (h.Hesaplama != "")
        {
            icerik.Children.Add(Ui.Stil("Hesaplama", "BolumBaslik"));
            // Stored calculation text is split on line breaks, and each line is shown as its own
            // bullet.
            foreach (var satir in h.Hesaplama.Split('\n')) icerik.Children.Add(Ui.Metin("• " + satir, 12));
        }
        var butonlar = new List<Button>();
        // Cancelled movements get no cancel button. Wage-type movements need wage write rights;
        // all others need general write rights.
        if (!h.Iptal && (PersonelFinansServisi.UcretTuru(h.Tur) ? UcretYaz : Yaz))
        {
            butonlar.Add(Ui.Dugme("İptal et", () =>
            {
                var neden = Ui.Sor("Kaydı iptal et", "İptal nedeni (bağlı kasa / banka hareketleri ve belge de iptal edilir):");
                if (string.IsNullOrWhiteSpace(neden)) return;
                // KritikDogrula runs only after a non-blank reason and right before the movement
                // is cancelled.
                U.KritikDogrula("Personel hesap hareketi iptali");
                svc.HareketIptal(h.Id, neden);
                Bildirim.Goster("Kayıt iptal edildi.", BildirimTuru.Olumlu);
                y.Geri();
            }, "TehlikeDugme"));
        }
        butonlar.Add(Ui.Dugme("Geri", y.Geri));
        if (!y.Yerinde) y.S.PanelGenislik = 640;
        y.S.PanelAc(PersonelFinansServisi.TurAd(h.Tur) + " — " + h.No, icerik, butonlar.ToArray());
    }
}
