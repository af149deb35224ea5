/*
 * A WPF page where the user types or speaks questions to an assistant. Sor first passes each
 * question to the local rule-based engine (Motor.Isle). Only when that result is marked not
 * understood and _bulut is true does it build a report context and send it to the central service;
 * YerelEkle or Ekle then puts a result card at the top of _gecmis. Speech enters through Konus,
 * which records with Mikrofon and hands the PCM to Coz for local or cloud transcription. Coz then
 * feeds the text back into Sor with _sesleSoruldu set, so the answer may be read aloud. Kur
 * rebuilds the whole layout and runs again after consent or a model change, while the wake
 * listener is stopped during a recording and restarted afterwards.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using System.Windows;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

/// <summary>"Şu muhasebe" / AI asistan. Belirlenimci asistan önce dener; anlamazsa
/// (ve bulut MIVODOR AI kullanılabiliyorsa) çevrimiçi yapay zekâya sorar. Sesle sorular bu
/// bilgisayardaki yerel modelle ya da bulutta metne çevrilir. Kayıt değiştiren işlemler onay
/// gerektirir.</summary>
public sealed class AiAsistanSayfasi : Sayfa
{
    /// <summary>
    /// These controls are created once in the constructor, so the typed text and the history
    /// survive every Kur rebuild; Kur only places them into a fresh layout.
    /// </summary>
    private readonly TextBox _soru;
    private readonly StackPanel _gecmis;
    private readonly TextBlock _durum;
    /// <summary>
    /// True while a cloud request is in flight; Sor ignores new questions until the finally block
    /// clears it, so at most one cloud question runs at a time.
    /// </summary>
    private bool _bekliyor;
    private AsistanMotoru? _motor;
    /// <summary>
    /// Created lazily on first use and then reused across turns, so Motor.Onayla is called on the
    /// same instance that produced the earlier confirmation id.
    /// </summary>
    private AsistanMotoru Motor => _motor ??= new AsistanMotoru(Db, O);
    /// <summary>
    /// _jeton and _bulut are recomputed on every Kur; _bulut is true only when the context service
    /// reports it can be used and a token exists.
    /// </summary>
    private string? _jeton;
    private bool _bulut;

    public AiAsistanSayfasi() : base("MIVODOR AI Asistan",
        "Türkçe yazın ya da konuşun: \"bugün neler var\", \"bu ay ne kadar tahsilat yaptık\", \"Ahmet'in hesabına bak\", \"çimentodan 15 torba düş\". Hesapları program yapar; kayıt değiştiren her işlem onayınızı ister.")
    {
        _soru = new TextBox { AcceptsReturn = false, MinWidth = 420, MaxLength = 1500, Margin = new Thickness(0, 0, 8, 0) };
        _gecmis = new StackPanel();
        _durum = Ui.Metin("", 12, "Metin3");
    }

    protected override void Kur()
    {
        var bs = new AiBaglamServisi(Db, O);
        // With no current firm there is no token, which makes _bulut false below.
        _jeton = U.Firma is null ? null : U.Depo.JetonOku(U.Firma.FirmaId);
        _bulut = bs.Kullanabilir && _jeton is not null;

        var sor = Ui.Dugme("Sor", Sor, "BirincilDugme");
        // Kur runs again after consent or model changes, so handlers on these persistent controls
        // are attached only once; otherwise each rebuild would add another handler and one Enter
        // press would ask the same question several times.
        if (!_tusBagli)
        {
            _tusBagli = true;
            _soru.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Sor(); };
            _mik.SetResourceReference(FrameworkElement.StyleProperty, "HayaletDugme");
            _mik.Click += (_, _) => Ui.Guvenli(() => Konus());
            // Ctrl+Space toggles recording the same way as the microphone button; Escape cancels
            // only while a recording exists.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Space && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
                {
                    e.Handled = true;
                    Ui.Guvenli(() => Konus());
                    return;
                }
                if (e.Key == System.Windows.Input.Key.Escape && _kayit is not null)
                {
                    e.Handled = true;
                    _kayit.Iptal();
                }
            };
            // Posted through the dispatcher so the status text is written on the UI thread,
            // whatever thread raises the event.
            Uyandirma.DurumDegisti += () => Dispatcher.BeginInvoke(new Action(MikDurumYaz));
        }

        var hizli = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var o in new[] { "Bugün neler var?", "Bu ay ne kadar tahsilat yaptık?", "Kimlerin ödemesi gecikti?", "Stokta bitmek üzere olanlar?", "Önümüzdeki hafta hangi ödemelerimiz var?" })
            hizli.Children.Add(Ui.Dugme(o, () => { _soru.Text = o; Sor(); }, "HayaletDugme"));

        UIElement foot;
        // There are three footer states: cloud disabled for this firm, not yet consented (the
        // consent button is offered only to users with ayar.yonet), or consented, where the
        // wording depends on whether a token exists.
        if (bs.FirmaKapali)
            foot = Ui.Metin("Bulut MIVODOR AI bu firma için kapalı; yalnız program içi asistan çalışır.", 11.5);
        else if (!bs.Izinli)
        {
            var aciklama = "Program içi asistanın anlamadığı soruları MIVODOR AI'ya sormak için: yalnız sizin görme yetkiniz olan raporlardan kısa bir özet bulut-merkez.example üzerinden bir yapay zekâ sağlayıcısına gönderilir. IBAN, vergi/kimlik no, telefon, e-posta ve adres gönderilmez.";
            foot = Var("ayar.yonet")
                ? Ui.Dikey(Ui.Metin(aciklama), Ui.Dugme("Bulut MIVODOR AI'ya onay ver…", () => Ui.Guvenli(() =>
                {
                    if (!Ui.Onayla("MIVODOR AI onayı", aciklama + "\n\nBu onay firmanız içindir; Ayarlar › MIVODOR AI'dan istediğiniz an geri alabilirsiniz.", "Onaylıyorum"))
                        return;
                    bs.FirmaAyarla(false);
                    // After consent the page is rebuilt so _bulut and the footer are recomputed
                    // from the new setting.
                    Kur();
                }), "HayaletDugme"))
                : Ui.Metin("Bulut MIVODOR AI henüz onaylanmadı (firma yöneticisi Ayarlar › MIVODOR AI'dan açar). Onay verilene kadar hiçbir veri gönderilmez; program içi asistan çalışır.");
        }
        else
            foot = Ui.Metin(_jeton is null ? "Bulut MIVODOR AI için çevrimiçi giriş gerekir; program içi asistan çalışır."
                : "Program içi asistanın anlamadığı sorular bulut MIVODOR AI'ya sorulur.");

        UIElement sesSatiri;
        if (SesliYanit.TurkceSesVar)
        {
            // _sesli is static, so the choice carries over to later page instances in the session;
            // unchecking also silences any reading in progress.
            var cb = new CheckBox { Content = "Yanıtları sesli oku (" + SesliYanit.SesAdi + ")", IsChecked = _sesli };
            cb.Checked += (_, _) => _sesli = true;
            cb.Unchecked += (_, _) => { _sesli = false; SesliYanit.Sustur(); };
            sesSatiri = Ui.Yatay(cb, Ui.Dugme("Sustur", () => SesliYanit.Sustur(), "HayaletDugme"));
        }
        else
            sesSatiri = Ui.Metin("Sesli okuma için bu bilgisayarda Türkçe Windows sesi yok (Ayarlar › Zaman ve dil › Konuşma'dan Türkçe ses eklenebilir).");

        // Sets the initial microphone status; MikDurumYaz returns early while a recording runs, so
        // the live level meter is not overwritten.
        MikDurumYaz();

        Icerik(Ui.Dikey(
            Ui.Kart(Ui.Dikey(
                Ui.Yatay(Ui.IpucluKutu(_soru, "Örn. Ahmet'in hesabına bak"), _mik, sor),
                _mikDurum, hizli,
                Ui.Bosluk(6),
                _durum,
                Ui.Bosluk(4),
                sesSatiri,
                Ui.Bosluk(4),
                foot,
                Ui.Bosluk(8),
                SesAyarlari(bs)), 16),
            Ui.Bosluk(12),
            _gecmis,
            Ui.Metin("Yanıtlar programdaki kayıtlardan hesaplanır; bulut yapay zekâ yanıtları hata içerebilir. Kayıt değiştiren işlemler onayınız olmadan yapılmaz. Mali/hukuki konularda mali müşavirinize danışın.")));

        // Bulut kullanılabiliyorsa kalan soru hakkı hakkında bilgi ver (arka planda; asistanı
        // bekletmez).
        if (_bulut && !U.Duman)
        {
            // Runs only when cloud is usable and U.Duman is false; an IsKuraliHatasi is turned
            // into a status message, so the local assistant stays usable.
            Ui.GuvenliAsync(async () =>
            {
                try
                {
                    var d = await U.Merkez.AiDurumu(_jeton!, U.Depo.CihazId());
                    // Example: an open service in trial mode with 40 requests left shows the trial
                    // note and then 40; a closed service shows its own message instead.
                    _durum.Text = d.Acik
                        ? $"Bulut AI açık{(d.Deneme ? " (deneme modu — gerçek yapay zekâ değil)" : "")} · bugün kalan soru hakkınız: {d.KalanGunlukIstek}"
                        : d.Mesaj;
                }
                catch (IsKuraliHatasi)
                {
                    _durum.Text = "MIVODOR sunucusuna ulaşılamadı; program içi asistan çalışmaya devam eder.";
                }
            });
        }
    }
    private bool _tusBagli;

    private void Sor()
    {
        var soru = _soru.Text.Trim();
        // Ignored while a cloud answer is pending or when the trimmed text is empty; the box is
        // cleared before processing so the next question starts empty.
        if (_bekliyor || soru.Length < 1) return;
        _soru.Text = "";
        var sonuc = Motor.Isle(soru);
        // Understood local results are shown directly, and so are not-understood ones when cloud
        // is unavailable, so the user still gets the engine's own reply.
        if (!sonuc.Anlasilmadi || !_bulut) { YerelEkle(soru, sonuc); return; }

        // Belirlenimci asistan soruyu anlamadı → raporlardan hazırlanmış bağlam.
        var baglam = new AiBaglamServisi(Db, O).GonderimIcinHazirla(soru);
        // The flag is set before the async call and cleared in finally, so a failed request does
        // not block later questions.
        _bekliyor = true;
        _durum.Text = "Yanıt hazırlanıyor…";
        Ui.GuvenliAsync(async () =>
        {
            try
            {
                var yanit = await U.Merkez.AiSor(_jeton!, U.Depo.CihazId(), soru, baglam.Metin);
                Ekle(soru, yanit.Ok ? yanit.Yanit : yanit.Mesaj, yanit.Ok, baglam);
                // Reads aloud when the session checkbox is on, or when this turn came from speech
                // and the stored setting asks for spoken answers; the speech flag is then reset
                // for the next turn.
                if (_sesli || (_sesleSoruldu && _sa.SesliYanit))
                    SesliYanit.Oku(yanit.Ok ? yanit.Yanit : yanit.Mesaj);
                _sesleSoruldu = false;
                // A note is shown only for a successful cached answer; every other outcome clears
                // the status.
                _durum.Text = yanit.Ok ? yanit.Onbellek ? "Önceki yanıt (aynı soru, aynı veri)." : "" : "";
            }
            finally { _bekliyor = false; }
        });
    }

    private static bool _sesli;                  // bu oturumda hatırlanır
    /// <summary>
    /// Set while a recording runs and cleared in the Bitti handler; Konus, Escape and MikDurumYaz
    /// all test it.
    /// </summary>
    private Mikrofon? _kayit;
    // ── Sesli soru — yerel model → bulut ─────────────────────────────────────
    private bool _sesleSoruldu;              // bu turu bas-konuş ile mi sordu (yanıtı sesli oku?)
    /// <summary>
    /// Read once per page instance and written back with Yaz whenever a settings control changes
    /// it.
    /// </summary>
    private SesAyari _sa = SesAyari.Oku();
    private readonly Button _mik = new() { Content = "🎤 Konuş", Margin = new Thickness(0, 0, 8, 0),
        ToolTip = "Bas-konuş (Ctrl+Boşluk). Konuşmanız bitince kendiliğinden durur; yeniden basınca iptal olur." };
    private readonly TextBlock _mikDurum = Ui.Metin("", 12, "Metin3");

    private void MikDurumYaz()
    {
        if (_kayit is not null) return;
        _mikDurum.Text = !Mikrofon.Var ? "Mikrofon bulunamadı; yazarak sorabilirsiniz."
            : Uyandirma.Dinliyor ? "🎙 \"Hey Mivodor\" dinleniyor — ses yalnız bu bilgisayarda işlenir, gönderilmez. Kapatmak: aşağıdaki Ses ayarları."
            : "Mikrofon kapalı. Konuşmak için 🎤 Konuş ya da Ctrl+Boşluk.";
    }

    /// <summary>"Hey Mivodor" arka planda duyuldu → kalan söz dolu ise (ör. "hey
    /// mivodor bugün neler var") doğrudan sor, değilse hemen dinlemeye başla.</summary>
    public void Uyandi(string kalan)
    {
        // Example: after the wake phrase, a remainder "bugün neler var" has at least three
        // characters and is asked at once; a remainder "ha" starts listening instead.
        if (kalan.Trim().Length >= 3) { _soru.Text = kalan; _sesleSoruldu = true; Sor(); }
        else Konus(uyandirmadan: true);
    }

    /// <summary>
    /// Chooses the recognizer: cloud when the setting is not "yerel" and cloud is usable, otherwise
    /// local if its model is ready, then cloud, and an empty string when neither exists. Example:
    /// setting "yerel" with no local model but cloud usable still yields "bulut".
    /// </summary>
    private string SesMotoru
    {
        get
        {
            if (_sa.Motor != "yerel" && _bulut) return "bulut";
            return YerelSes.Hazir ? "yerel" : (_bulut ? "bulut" : "");
        }
    }

    private void Konus(bool uyandirmadan = false)
    {
        // A second press while recording cancels the current recording instead of starting
        // another.
        if (_kayit is not null) { _kayit.Iptal(); return; }
        // Any answer being read aloud is stopped so it does not sound over the new recording.
        SesliYanit.Sustur();
        if (!Mikrofon.Var) { Bildirim.Goster("Mikrofon bulunamadı.", BildirimTuru.Uyari); return; }
        var motor = SesMotoru;
        if (motor == "") { Bildirim.Goster("Sesle soru için ya bulut MIVODOR AI (firma onayı + çevrimiçi giriş) ya da bu bilgisayara yerel ses modeli gerekir (aşağıdaki Ses ayarları).", BildirimTuru.Uyari); return; }

        // Remembers whether the wake listener was running so it can be restarted after this turn.
        var dinliyordu = Uyandirma.Dinliyor;
        if (dinliyordu) Uyandirma.Durdur();        // mikrofonu bırak (iki kayıt aynı anda olmaz)
        // Stops after 1.2 s of silence, at most 15 s; with no speech at all it stops after 6 s.
        _kayit = new Mikrofon(kaydet: true, bitis: new KonusmaBitisi(sessizlikSn: 1.2, enUzunSn: 15, beklemeEnCokSn: 6));
        // The meter maps level sv to at most 12 bars: sv 0.1 gives 6 bars, and anything from 0.2
        // up is clamped to 12. The _kayit check drops updates that arrive after the recording
        // ended.
        _kayit.Seviye += sv => Dispatcher.BeginInvoke(() =>
        {
            if (_kayit is not null) _mikDurum.Text = "● Dinliyorum… " + new string('▮', Math.Clamp((int)(sv * 60), 0, 12)) + "  (bitirince susun; iptal: Esc)";
        });
        _kayit.Bitti += pcm => Dispatcher.BeginInvoke(() => Ui.Guvenli(() =>
        {
            _kayit = null;
            _mik.Content = "🎤 Konuş";
            // Short or cancelled recordings skip transcription and restart the wake listener if it
            // had been running.
            if (pcm is null || pcm.Length < 16000)   // <0,5 sn
            {
                _mikDurum.Text = "Ses alınmadı ya da iptal edildi.";
                if (dinliyordu) Uyandirma.Baslat();
                return;
            }
            Ui.GuvenliAsync(async () =>
            {
                try { await Coz(pcm, motor); }
                finally
                {
                    // Here the listener restarts only if it was running before and the stored wake
                    // setting is still on.
                    if (dinliyordu && _sa.Uyandirma) Uyandirma.Baslat();   // sohbet bitti; yine uyumu bekle
                    MikDurumYaz();
                }
            });
        }));
        // The button and status switch before Baslat, so the recording state shows at once.
        _mik.Content = "■ Durdur";
        _mikDurum.Text = uyandirmadan ? "● Buyurun, dinliyorum…" : "● Dinliyorum…";
        _kayit.Baslat();
    }

    private async Task Coz(byte[] pcm, string motor)
    {
        _mikDurum.Text = motor == "bulut" ? "Ses metne çevriliyor (MIVODOR AI)…" : "Ses metne çevriliyor (bu bilgisayarda)…";
        string metin = "";
        if (motor == "bulut")
        {
            // Bulut tanıma da bir AI işlemi: bütçe/istek sınırı aynı yol üzerinden denetlenir.
            new AiBaglamServisi(Db, O).GonderimIcinHazirla("ses");
            // The PCM is wrapped as WAV before upload.
            var r = await U.Merkez.AiSes(_jeton!, U.Depo.CihazId(), SesKomut.Wav(pcm));
            // Remaining seconds are split into minutes and seconds: 125 shows as 2 dk 5 sn.
            if (r.Ok) { metin = r.Metin; _durum.Text = $"Bugün kalan sesli komut süreniz: {r.KalanSesSn / 60} dk {r.KalanSesSn % 60} sn" + (r.Deneme ? " (deneme modu — gerçek tanıma değil)" : ""); }
            else if (YerelSes.Hazir) { _durum.Text = r.Mesaj + " Yerel modelle denendi."; metin = await Task.Run(() => YerelSes.Coz(pcm)); }   // bulut tanıma olmazsa yerel modelle dene
            else { _mikDurum.Text = r.Mesaj; return; }
        }
        else metin = await Task.Run(() => YerelSes.Coz(pcm));
        // Transcripts shorter than two characters after trimming are rejected; otherwise the text
        // is shown, placed in the box and asked through Sor as a spoken question.
        metin = metin.Trim();
        if (metin.Length < 2) { _mikDurum.Text = "Söyleneni anlayamadım; yeniden deneyin ya da yazın."; return; }
        _mikDurum.Text = "Duyduğum: \"" + metin + "\"";
        _soru.Text = metin;
        _sesleSoruldu = true;
        Sor();
    }

    /// <summary>Bu bilgisayarın ses ayarları: tanıma motoru, "Hey Mivodor", sesli yanıt ve yerel
    /// ses modeli.</summary>
    private UIElement SesAyarlari(AiBaglamServisi bs)
    {
        var motor = new ComboBox { Width = 360, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        motor.Items.Add(new Secenek("bulut", "Bulut MIVODOR AI (daha doğru; firma onayı ve çevrimiçi giriş gerekir)"));
        motor.Items.Add(new Secenek("yerel", "Bu bilgisayarda (yerel model; ses hiçbir yere gönderilmez)"));
        // Any stored value other than "yerel" selects the cloud entry.
        motor.SelectedIndex = _sa.Motor == "yerel" ? 1 : 0;
        motor.SelectionChanged += (_, _) =>
        {
            // Falls back to "bulut" if the selected item's value is not a string; the change is
            // saved at once.
            _sa.Motor = ((Secenek)motor.SelectedItem).Deger as string ?? "bulut";
            _sa.Yaz();
        };
        // Shown checked only when the local model is ready, and changeable only when both the
        // model and a microphone exist.
        var uy = new CheckBox
        {
            Content = "\"Hey Mivodor\" deyince dinlemeye başla (yerel model gerekir; mikrofon bu bilgisayarda açık kalır, ses gönderilmez)",
            IsChecked = _sa.Uyandirma && YerelSes.Hazir,
            IsEnabled = YerelSes.Hazir && Mikrofon.Var,
        };
        uy.Click += (_, _) => Ui.Guvenli(() =>
        {
            _sa.Uyandirma = uy.IsChecked == true;
            _sa.Yaz();
            // Applies the choice immediately by starting or stopping the listener, then refreshes
            // the status line.
            if (_sa.Uyandirma) Uyandirma.Baslat(); else Uyandirma.Durdur();
            MikDurumYaz();
        });
        var sy = new CheckBox
        {
            Content = "Sesle sorduğumda yanıtı sesli oku",
            IsChecked = _sa.SesliYanit,
            IsEnabled = SesliYanit.TurkceSesVar,
        };
        sy.Click += (_, _) => { _sa.SesliYanit = sy.IsChecked == true; _sa.Yaz(); };
        var model = Ui.Metin(YerelSes.Hazir
            ? "Yerel Türkçe ses modeli kurulu (Vosk küçük Türkçe model, Apache 2.0). Doğruluğu bulut tanımadan düşüktür."
            : "Yerel ses modeli kurulu değil.", 11.5);
        Button dugme;
        // Without a local model the button downloads one, and with a model it removes it; both
        // paths end with Kur so the whole page reflects the new state.
        if (!YerelSes.Hazir)
        {
            dugme = Ui.Dugme("Yerel ses modelini indir…", () => Ui.GuvenliAsync(async () =>
            {
                var m = await U.Merkez.SesModeli();
                if (m is null) { Bildirim.Goster("Yerel ses modeli henüz yayınlanmadı.", BildirimTuru.Uyari); return; }
                // Example: a size of 52428800 bytes is shown as 50 MB.
                if (!Ui.Onayla("Yerel ses modeli", $"{m.Ad} ({m.Boyut / 1048576.0:0.#} MB, {m.Lisans}) bulut-merkez.example'dan indirilecek ve bu bilgisayarda açılacak (açılınca yaklaşık iki katı yer kaplar). İndirme imza ve SHA-256 ile doğrulanır. Devam edilsin mi?", "İndir"))
                    return;
                // The progress fraction is written as a percentage into the model text, so 0.42
                // shows %42.
                var p = new Progress<double>(x => model.Text = $"İndiriliyor… %{x * 100:0}");
                await YerelSes.IndirAsync(m, p, CancellationToken.None);
                Bildirim.Goster("Yerel ses modeli kuruldu.", BildirimTuru.Olumlu);
                Kur();
            }), "HayaletDugme");
        }
        else
        {
            dugme = Ui.Dugme("Yerel modeli kaldır", () => Ui.Guvenli(() =>
            {
                if (!Ui.Onayla("Yerel ses modeli", "Model bu bilgisayardan silinsin mi? \"Hey Mivodor\" kapanır.", "Kaldır", tehlike: true))
                    return;
                // The wake setting is turned off and saved before deletion, since the wake option
                // is enabled only with a ready model.
                _sa.Uyandirma = false;
                _sa.Yaz();
                YerelSes.Kaldir();
                Kur();
            }), "HayaletDugme");
        }

        var panel = new StackPanel();
        panel.Children.Add(Ui.Stil("Ses ayarları (bu bilgisayar)", "BolumBaslik"));
        panel.Children.Add(Ui.Metin("Konuşma tanıma", 12, "Metin2"));
        panel.Children.Add(motor);
        panel.Children.Add(Ui.Bosluk(4));
        panel.Children.Add(uy);
        panel.Children.Add(sy);
        panel.Children.Add(model);
        panel.Children.Add(dugme);
        // The consent note is appended only while the context service does not report permission.
        panel.Children.Add(Ui.Metin("Gizlilik: mikrofon yalnız siz 🎤 Konuş'a basınca ya da \"Hey Mivodor\"yı açtıysanız açılır; durumu bu sayfada görünür. Bulut tanımada yalnız bastıktan sonraki kısa kayıt (en çok 30 sn) bulut-merkez.example üzerinden tanıma sağlayıcısına gönderilir, saklanmaz ve firmanızın MIVODOR AI bütçesinden düşer. \"Hey Mivodor\" beklerken hiçbir ses gönderilmez." + (bs.Izinli ? "" : " Bulut tanıma için firmanızın MIVODOR AI onayı gerekir."), 11.5));
        return panel;
    }

    /// <summary>Yerel muhasebe asistanının yanıtı — gerçek kayıt / eylem; seçenek düğmeleri ve
    /// onayla/vazgeç ile sayfa kapanmadan netleştirilir.</summary>
    private void YerelEkle(string soru, AsistanYanit y)
    {
        // Masaüstü işlemleri uygulanır; yanıt metni sonuçlardan oluşur.
        if (y.Masaustu is { Count: > 0 } islemler)
        {
            // Desktop actions run first, and their result strings, joined by spaces, replace the
            // reply text.
            var o = MasaustuDenetim.Uygula(islemler);
            y = y with { Metin = string.Join(" ", o) };
        }
        var butonlar = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // For a pending confirmation, confirming with an id calls Motor.Onayla directly and shows
        // that result as a new card; cancelling always sends "hayır" back through Sor.
        if (y.OnayBekliyor)
        {
            if (y.OnayKimligi is string okid)
                butonlar.Children.Add(Ui.Dugme("Onaylıyorum", () => YerelEkle("Onaylıyorum", Motor.Onayla(okid)), "BirincilDugme"));
            else
                // Onay kimliği yoksa "evet" yazılarak onaylanır.
                butonlar.Children.Add(Ui.Dugme("Onaylıyorum", () => { _soru.Text = "evet"; Sor(); }, "BirincilDugme"));
            butonlar.Children.Add(Ui.Dugme("Vazgeç", () => { _soru.Text = "hayır"; Sor(); }, "HayaletDugme"));
        }
        else if (y.Secenekler is { Count: > 0 } sec)
        {
            // Example: with three options, the second button sends "2"; a single option, or any
            // option of gunluk.ozet, sends its own text.
            foreach (var (o, i) in sec.Select((x, i) => (x, i)))
            {
                var no = (i + 1).ToString();
                // Birden çok seçenekte (günlük özet dışında) sıra numarası gönderilir.
                butonlar.Children.Add(Ui.Dugme(o, () => { _soru.Text = sec.Count > 1 && y.Arac != "gunluk.ozet" ? no : o; Sor(); }, "HayaletDugme"));
            }
        }
        // The open-screen button appears only when a main window exists and reports that screen as
        // openable.
        if (y.Ekran is { } ekran && AnaPencere.Mevcut?.EkranAcik(ekran) == true)
            butonlar.Children.Add(Ui.Dugme("Ekranı aç", () => AnaPencere.Git(ekran, y.KayitId), "HayaletDugme"));
        var alt = Ui.Metin((y.Kaynak != "" ? "Kaynak: " + y.Kaynak : "Program içi asistan"), 11.5);
        var kart = Ui.Kart(Ui.Dikey(
            Ui.Metin(soru, 12.5, "Metin2", System.Windows.FontWeights.SemiBold),
            Ui.Bosluk(6),
            Ui.Metin(y.Metin, 13.5, y.OnayBekliyor ? "Uyari" : "Metin"),
            alt, butonlar), 14);
        kart.Margin = new Thickness(0, 0, 0, 10);
        // Cards are inserted at index 0, so the newest answer is on top.
        _gecmis.Children.Insert(0, kart);
        _durum.Text = "";
        // Uses the same read-aloud rule as the cloud path, then resets the speech flag.
        if (_sesli || (_sesleSoruldu && _sa.SesliYanit)) SesliYanit.Oku(y.Metin);
        _sesleSoruldu = false;
    }

    /// <summary>
    /// Builds the card for a cloud answer with a line listing the report data used and the data
    /// withheld for lack of permission; a failed reply is styled as a warning.
    /// </summary>
    private void Ekle(string soru, string yanit, bool ok, AiBaglam b)
    {
        var baglamSatiri = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        baglamSatiri.Children.Add(Ui.Metin(b.Kullanilan.Count > 0 ? "Kullanılan veri: " + string.Join(", ", b.Kullanilan) : "Kullanılan veri: yok", 11.5));
        if (b.Yetkisiz.Count > 0) baglamSatiri.Children.Add(Ui.Metin("  · Yetkiniz olmadığı için gönderilmedi: " + string.Join(", ", b.Yetkisiz), 11.5, "Uyari"));
        var butonlar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Bağlamda kullanılan raporlar dışa aktarılabilir ya da belge olarak üretilebilir.
        if (O.Var("disa.aktar"))
            foreach (var (anahtar, filtre) in b.Raporlar)
            {
                // Buttons exist only for users with disa.aktar; for a document request each report
                // is produced as pdf, otherwise as xlsx.
                var ad = RaporServisi.Tanimlar.First(t => t.Anahtar == anahtar).Ad;
                butonlar.Children.Add(Ui.Dugme((b.BelgeIstegi ? "Belge: " : "Dışa aktar: ") + ad + "…",
                    () => Kaydet(new RaporServisi(Db, O).Olustur(anahtar, filtre), b.BelgeIstegi ? "pdf" : "xlsx"),
                    b.BelgeIstegi ? "BirincilDugme" : "HayaletDugme"));
            }
        var kart = Ui.Kart(Ui.Dikey(
            Ui.Metin("Soru: " + soru, 12.5, "Metin2", System.Windows.FontWeights.SemiBold),
            Ui.Bosluk(6),
            Ui.Metin(yanit, 13.5, ok ? "Metin" : "Uyari"),
            baglamSatiri, butonlar), 14);
        kart.Margin = new Thickness(0, 0, 0, 10);
        _gecmis.Children.Insert(0, kart);
    }
}
