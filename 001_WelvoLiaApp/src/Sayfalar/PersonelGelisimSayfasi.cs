/*
 * Builds a page with six personnel views picked from a combo box: competency matrix, expiring
 * certificates, trainings, weekly shift plan, onboarding and exit checklists, and pending leave
 * requests. Kur sets the starting week, the export action and a scroll container holding the
 * selector above `_ic`. Yenile rebuilds the whole content of `_ic` for the selected view, reading
 * through Db and a PersonelIcServisi from S. Edit buttons and double-click handlers are attached
 * only when Yaz is true. Their forms open through FormPaneli, and the save callbacks write through
 * the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

public sealed class PersonelGelisimSayfasi : Sayfa
{
    /// <summary>
    /// Indexes 0 to 4 map to the explicit cases in Yenile; index 5, the leave-request view, falls
    /// through to the default branch.
    /// </summary>
    readonly ComboBox _gor = new()
    {
        Width = 260,
        ItemsSource = new[]
        {
            "Yetkinlik matrisi", "Sertifikalar (60 gün)", "Eğitimler", "Vardiya planı",
            "İşe giriş / ayrılış", "İzin talepleri",
        },
        SelectedIndex = 0,
    };
    /// <summary>
    /// Host whose Content is replaced by a fresh StackPanel on every Yenile.
    /// </summary>
    readonly ContentControl _ic = new();
    /// <summary>
    /// Monday of the week shown in the shift view; the week buttons move it by seven days at a
    /// time.
    /// </summary>
    DateOnly _hafta;

    /// <summary>
    /// Each access constructs a new service over Db; Yenile reads it once into a local, while form
    /// callbacks read it again when they run.
    /// </summary>
    private PersonelIcServisi S => new(Db, O);

    /// <summary>
    /// Gates every add button, double-click editor and checklist checkbox on this page.
    /// </summary>
    private bool Yaz => Yazabilir("personel", "personel.yaz");

    public PersonelGelisimSayfasi()
        : base("Personel gelişimi ve süreçler", "Yetkinlik matrisi, sertifikalar, eğitimler, vardiya planı, işe giriş / ayrılış listeleri ve izin talepleri.") { }

    protected override void Kur()
    {
        // Steps back to Monday: (DayOfWeek + 6) % 7 counts the days since Monday. Wednesday (3)
        // gives 9 % 7 = 2, so two days back. Sunday (0) gives 6, so back to the Monday before.
        _hafta = Bugun.AddDays(-(((int)Bugun.DayOfWeek + 6) % 7));
        // Any view change re-renders the content through Ui.Guvenli.
        _gor.SelectionChanged += (_, _) => Ui.Guvenli(Yenile);
        Ui.AutomationAdi(_gor, "Görünüm");
        // The export action always uses the matrix report, whichever view is selected.
        DisaAktarEylemleri(() => S.MatrisRaporu());
        var ku = new ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        ku.Content = Ui.Dikey(_gor, Ui.Bosluk(10), _ic);
        Icerik(ku);
    }

    /// <summary>
    /// Choice list of staff not marked Ayrildi, sorted by name; used wherever a current person is
    /// picked.
    /// </summary>
    List<Secenek> Kisiler() => [.. Db.Personeller.AsNoTracking().Where(x => x.Durum != PersonelDurumu.Ayrildi).OrderBy(x => x.AdSoyad)
        .Select(x => new Secenek(x.Id, x.AdSoyad))];
    public override void Yenile()
    {
        var s = S;
        var kok = new StackPanel();
        switch (_gor.SelectedIndex)
        {
            case 0:
            {
                // `yet` is the competency list and drives the dynamic columns; `satirlar` holds
                // one row per person with a competency-to-level map.
                var (yet, satirlar) = s.Matris();
                var t = new Tablo()
                    .Kolon<MatrisSatir>("Personel", x => x.Personel, KolonTuru.Metin, 1.6)
                    .Kolon<MatrisSatir>("Departman", x => x.Departman, KolonTuru.Metin, 1);
                foreach (var y in yet)
                {
                    // Each column's lambdas read their own competency id when cells are drawn.
                    var id = y.Id;
                    // A competency missing from a row reads as level 0. Level 0 gets no tint, 1 or
                    // 2 gets the yellow tint and 3 or more gets the green one. For example, level
                    // 2 gives "#22FFC83D" and level 4 gives "#223FBF7F".
                    t.Kolon<MatrisSatir>(y.Ad, x => x.Seviyeler.GetValueOrDefault(id), KolonTuru.Sayi, 0.8,
                        x => x.Seviyeler.GetValueOrDefault(id) < 3 ? (x.Seviyeler.GetValueOrDefault(id) != 0 ? "#22FFC83D" : null)
                            : "#223FBF7F");
                }
                t.Doldur(satirlar);
                // A double-click opens the level editor for that row's person, passing the same
                // competency list used to build the columns.
                if (Yaz) { t.Acildi += o => SeviyeFormu(((MatrisSatir)o).PersonelId, yet); kok.Children.Add(new WrapPanel().Ogeler(Ui.Dugme("+ Yetkinlik", () =>
                {
                    var f = new Form().Metin("ad", "Yetkinlik", zorunlu: true).Metin("kat", "Kategori").CokSatir("aciklama", "Açıklama");
                    FormPaneli("Yetkinlik", f, () => { S.YetkinlikKaydet(new Yetkinlik { Ad = f.Metin("ad"), Kategori = f.Metin("kat"), Aciklama = f.Metin("aciklama") }); return true; }, kaydetMetni: "Kaydet");
                }, "BirincilDugme"))); }
                // One warning per tuple from Riskler. A `sev` of 0 prints "kimse yok"; otherwise
                // the first entry of `eksik` is named.
                foreach (var (ad, sev, eksik) in s.Riskler())
                    kok.Children.Add(Ui.Uyari($"{ad}: bağımsız yapabilen {(sev == 0 ? "kimse yok" : "yalnız " + eksik[0])} — tek kişiye bağımlılık riski.", "uyari"));
                kok.Children.Add(Ui.Metin("0 yok · 1 eğitimde · 2 gözetimle · 3 bağımsız · 4 öğretebilir. Satıra çift tıklayıp seviye girin.", 11.5, "Metin3"));
                kok.Children.Add(t.Grid);
                break;
            }
            case 1:
            {
                var t = new Tablo()
                    .Kolon<SertifikaUyari>("Personel", x => x.Personel, KolonTuru.Metin, 1.5)
                    .Kolon<SertifikaUyari>("Sertifika", x => x.Sertifika, KolonTuru.Metin, 1.8)
                    .Kolon<SertifikaUyari>("Bitiş", x => x.Bitis, KolonTuru.Tarih)
                    .Kolon<SertifikaUyari>("Kalan gün", x => x.KalanGun, KolonTuru.Sayi, 1, x => x.KalanGun < 0 ? "#33EF5F57" : "#33FFC83D");
                // Feeds the grid with certificates whose end falls within 60 days, including
                // already expired ones; negative remaining days get the red tint.
                t.Doldur(s.BitecekSertifikalar(60));
                if (Yaz) kok.Children.Add(Ui.Dugme("+ Sertifika", () =>
                {
                    var f = new Form().Secim("p", "Personel", Kisiler(), null, true, true, "", true).Metin("ad", "Sertifika", zorunlu: true)
                        .Metin("kurum", "Veren kurum").Metin("no", "Belge no").Tarih("alis", "Alış", null, false).Tarih("bitis", "Geçerlilik bitişi", null, false).Metin("dosya", "Belge dosyası (yol)", "", false, "", true);
                    FormPaneli("Sertifika", f, () =>
                    {
                        S.SertifikaKaydet(new Sertifika { PersonelId = f.SeciliId("p")!.Value, Ad = f.Metin("ad"), VerenKurum = f.Metin("kurum"),
                            BelgeNo = f.Metin("no"), Alis = f.Tarih("alis"), Bitis = f.Tarih("bitis"), DosyaYolu = f.Metin("dosya") });
                        return true;
                    }, kaydetMetni: "Kaydet");
                }, "BirincilDugme"));
                kok.Children.Add(Ui.Metin("60 gün içinde süresi dolacak ya da dolmuş sertifikalar (yenilenmiş olanlar listelenmez).", 11.5, "Metin3"));
                kok.Children.Add(t.Grid);
                break;
            }
            case 2:
            {
                // Only the 200 most recent trainings by date are listed.
                var liste = Db.Egitimler.AsNoTracking().OrderByDescending(x => x.Tarih).Take(200).ToList();
                // Loads all participation rows into memory and groups them by training. A training
                // with 5 rows, 3 of them Katildi, shows "3/5"; a training with no rows shows
                // "0/0".
                var kat = Db.EgitimKatilimlari.AsNoTracking().ToList().GroupBy(x => x.EgitimId)
                    .ToDictionary(x => x.Key, x => (Toplam: x.Count(), Geldi: x.Count(y => y.Katildi)));
                var t = new Tablo()
                    .Kolon<Egitim>("Tarih", x => x.Tarih, KolonTuru.Tarih)
                    .Kolon<Egitim>("Eğitim", x => x.Ad, KolonTuru.Metin, 2)
                    .Kolon<Egitim>("Saat", x => x.Saat, KolonTuru.Miktar)
                    .Kolon<Egitim>("Eğitmen", x => x.Egitmen, KolonTuru.Metin)
                    .Kolon<Egitim>("Katılım", x => kat.TryGetValue(x.Id, out var k) ? $"{k.Geldi}/{k.Toplam}" : "0/0", KolonTuru.Metin);
                t.Doldur(liste);
                if (Yaz)
                {
                    t.Acildi += o => KatilimFormu((Egitim)o);
                    kok.Children.Add(Ui.Dugme("+ Eğitim", () =>
                    {
                        // Default value for the duration field.
                        int j = 1;
                        var f = new Form().Metin("ad", "Eğitim", zorunlu: true).Tarih("tarih", "Tarih", Bugun, true).Miktar("saat", "Süre (saat)", j, false).Metin("egitmen", "Eğitmen")
                            .Secim("yet", "Kazandırdığı yetkinlik", Db.Yetkinlikler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).Select(x => new Secenek(x.Id, x.Ad)).ToList(), null, false, true)
                            .CokluSecim("kat", "Katılımcılar", Kisiler());
                        FormPaneli("Eğitim", f, () =>
                        {
                            S.EgitimKaydet(new Egitim { Ad = f.Metin("ad"), Tarih = f.TarihZorunlu("tarih"), Saat = f.Miktar("saat"), Egitmen = f.Metin("egitmen"), YetkinlikId = f.SeciliId("yet") },
                                f.CokluSecili("kat").Select(x => (int)x));
                            return true;
                        }, kaydetMetni: "Kaydet");
                    }, "BirincilDugme"));
                }
                kok.Children.Add(t.Grid);
                break;
            }
            case 3:
            {
                // Active shift definitions are read once per render and reused by the double-click
                // form below.
                var tanim = Db.VardiyaTanimlari.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Baslangic).ToList();
                // Plan entries for the seven days from Monday to Sunday.
                var plan = s.VardiyaPlani(_hafta, _hafta.AddDays(6));
                // Builds seven cells per non-departed person. Each cell holds the first plan entry
                // for that person and date, with " (İZİN!)" appended when it clashes with leave,
                // or an empty string when there is none.
                var satirlar = Db.Personeller.AsNoTracking().Where(x => x.Durum != PersonelDurumu.Ayrildi).OrderBy(x => x.AdSoyad).ToList()
                    .Select(x => new VardiyaSatir(x.Id, x.AdSoyad,
                        Enumerable.Range(0, 7).Select(i => plan.FirstOrDefault(v => v.PersonelId == x.Id && v.Tarih == _hafta.AddDays(i))
                            is { } g ? g.Vardiya + (g.IzinCakisiyor ? " (İZİN!)" : "") : "").ToArray())).ToList();
                var t = new Tablo().Kolon<VardiyaSatir>("Personel", x => x.Personel, KolonTuru.Metin, 1.6);
                // `g` copies the loop counter. A `for` variable is shared across iterations, so
                // without the copy every column would read index 7 when drawn and fall outside
                // `Gunler`.
                for (int i = 0; i < 7; i++) { var g = i; t.Kolon<VardiyaSatir>($"{_hafta.AddDays(g):dd.MM ddd}", x => x.Gunler[g], KolonTuru.Metin); }
                t.Doldur(satirlar);
                // Both buttons shift `_hafta` by a week and call Yenile directly to redraw.
                kok.Children.Add(new WrapPanel().Ogeler(Ui.Dugme("◀ Önceki hafta", () => { _hafta = _hafta.AddDays(-7); Yenile(); }),
                    Ui.Metin($"  {Tarih.Yaz(_hafta)} – {Tarih.Yaz(_hafta.AddDays(6))}  ", 13, "Metin", System.Windows.FontWeights.SemiBold),
                    Ui.Dugme("Sonraki hafta ▶", () => { _hafta = _hafta.AddDays(7); Yenile(); })));
                if (Yaz)
                {
                    t.Acildi += o =>
                    {
                        var vs = (VardiyaSatir)o;
                        // Day options are offsets 0 to 6 from `_hafta`, defaulting to Monday. The
                        // chosen offset is added back to `_hafta` on save.
                        var f = new Form().Secim("gun", "Gün", Enumerable.Range(0, 7).Select(i => new Secenek(i, $"{_hafta.AddDays(i):dd.MM dddd}")).ToList(), 0)
                            .Secim("v", "Vardiya (boş = kaldır)", tanim.Select(x => new Secenek(x.Id, $"{x.Ad} {x.Baslangic:HH\\:mm}–{x.Bitis:HH\\:mm}")).ToList(), null, false, true);
                        // A null shift id is passed through unchanged; the field label tells the
                        // user an empty choice removes the shift.
                        FormPaneli(vs.Personel + " · vardiya", f, () => { S.VardiyaAta(vs.PersonelId, _hafta.AddDays((int)f.Secili<object>("gun")), f.SeciliId("v")); return true; }, kaydetMetni: "Kaydet");
                    };
                    kok.Children.Add(new WrapPanel().Ogeler(Ui.Dugme("+ Vardiya tanımı", () =>
                    {
                        var f = new Form().Metin("ad", "Ad", zorunlu: true).Saat("bas", "Başlangıç", new TimeOnly(8, 0), true).Saat("bit", "Bitiş", new TimeOnly(17, 0), true);
                        FormPaneli("Vardiya tanımı", f, () =>
                        {
                            S.VardiyaKaydet(new VardiyaTanimi { Ad = f.Metin("ad"), Baslangic = f.Saat("bas")!.Value, Bitis = f.Saat("bit")!.Value, Aktif = true });
                            return true;
                        }, kaydetMetni: "Kaydet");
                    }), Ui.Dugme("Bu haftayı sonraki 4 haftaya kopyala", () =>
                    {
                        // Copying runs only after confirmation. The count returned by
                        // HaftayiKopyala is shown in the notification.
                        if (Ui.Onayla("Kopyala", "Bu haftanın planı sonraki 4 haftaya kopyalanacak (dolu ve izinli günler atlanır).", "Kopyala"))
                        { var n = S.HaftayiKopyala(_hafta, 4); Bildirim.Goster($"{n} vardiya kopyalandı.", BildirimTuru.Olumlu); }
                    })));
                }
                kok.Children.Add(t.Grid);
                kok.Children.Add(Ui.Metin("Satıra çift tıklayıp gün ve vardiya seçin. İzinli güne vardiya atanmaz.", 11.5, "Metin3"));
                break;
            }
            case 4:
            {
                // Each open checklist shows as "`f`/`top`" next to the person and type, with a
                // button that opens its steps.
                foreach (var (per, tur, f, top) in s.AcikSurecler())
                {
                    kok.Children.Add(new WrapPanel().Ogeler(Ui.Metin($"{per.AdSoyad} · {(tur == SurecTuru.IseGiris ? "İşe giriş" : "Ayrılış")} {f}/{top}  ", 13, "Metin2"),
                        Ui.Dugme("Aç", () => SurecAc(per.Id, tur))));
                }
                if (Yaz)
                {
                    kok.Children.Add(Ui.Bosluk(8));
                    kok.Children.Add(new WrapPanel().Ogeler(Ui.Dugme("İşe giriş listesi başlat…", () => SurecSec(SurecTuru.IseGiris), "BirincilDugme"),
                        Ui.Dugme("Ayrılış listesi başlat…", () => SurecSec(SurecTuru.Ayrilis)),
                        Ui.Dugme("Liste şablonlarını düzenle", () =>
                        {
                            // Each template is shown one step per line. On save, the text is split
                            // on '\n' and written back per type.
                            var f = new Form().CokSatir("g", "İşe giriş adımları (satır satır)", string.Join("\n", S.Sablon(SurecTuru.IseGiris)))
                                .CokSatir("a", "Ayrılış adımları (satır satır; zimmet ve erişim adımları kendiliğinden eklenir)", string.Join("\n", S.Sablon(SurecTuru.Ayrilis)));
                            FormPaneli("Kontrol listesi şablonları", f, () =>
                            {
                                S.SablonYaz(SurecTuru.IseGiris, f.Metin("g").Split('\n'));
                                S.SablonYaz(SurecTuru.Ayrilis, f.Metin("a").Split('\n'));
                                return true;
                            }, kaydetMetni: "Kaydet");
                        })));
                }
                kok.Children.Add(Ui.Metin("Ayrılışta \"zimmet iadesi\" açık zimmet kalmayınca, \"erişim kapatıldı\" ise personelin program kullanıcısı pasif yapılarak işaretlenir (kullanıcı yönetimi yetkisi ister).", 11.5, "Metin3"));
                break;
            }
            default:
            {
                var t = new Tablo()
                    .Kolon<(IzinTalebi Ham, string Per)>("Personel", x => x.Per, KolonTuru.Metin, 1.5)
                    .Kolon<(IzinTalebi Ham, string Per)>("Tür", x => x.Ham.Tur, KolonTuru.Metin)
                    .Kolon<(IzinTalebi Ham, string Per)>("Başlangıç", x => x.Ham.Baslangic, KolonTuru.Tarih)
                    .Kolon<(IzinTalebi Ham, string Per)>("Bitiş", x => x.Ham.Bitis, KolonTuru.Tarih)
                    .Kolon<(IzinTalebi Ham, string Per)>("Açıklama", x => x.Ham.Aciklama, KolonTuru.Metin, 2);
                t.Doldur(s.BekleyenTalepler());
                if (Yaz)
                {
                    t.Acildi += o =>
                    {
                        // Unboxes the row tuple the grid was filled with.
                        var (izin, per) = ((IzinTalebi Ham, string Per))o;
                        // Sor returning null means cancel and nothing is changed. A blank or
                        // whitespace-only answer approves; any other text rejects, and that text
                        // is passed as the note.
                        var not = Ui.Sor("İzin talebi", $"{per}: {izin.Tur} {Tarih.Yaz(izin.Baslangic)} – {Tarih.Yaz(izin.Bitis)}\n{izin.Aciklama}\n\nOnaylamak için boş bırakın; reddetmek için nedenini yazın:", "");
                        if (not is null) return;
                        S.TalepKarar(izin.Id, not.Trim() == "", not); Yenile();
                    };
                }
                kok.Children.Add(Ui.Metin("Çift tıklayıp onaylayın ya da reddedin. Onaylanan talep izin kaydı olur ve puantaja işlenir.", 11.5, "Metin3"));
                kok.Children.Add(t.Grid);
                break;
            }
        }
        // Swapping in the new panel discards the previous view's controls and handlers.
        _ic.Content = kok;
    }
    private void SeviyeFormu(int personelId, List<Yetkinlik> y)
    {
        // Current levels keyed by competency id; a competency without a row counts as 0.
        var mev = Db.PersonelYetkinlikleri.AsNoTracking().Where(x => x.PersonelId == personelId).ToDictionary(x => x.YetkinlikId, x => x.Seviye);
        // Five options, 0 to 4, each labelled from SeviyeAd by the same index.
        var secenekler = Enumerable.Range(0, 5).Select(i => new Secenek(i, $"{i} — {PersonelIcServisi.SeviyeAd[i]}")).ToList();
        var f = new Form();
        foreach (var e in y) f.Secim("y" + e.Id, e.Ad, secenekler, mev.GetValueOrDefault(e.Id, 0));
        FormPaneli("Yetkinlik seviyeleri", f, () =>
        {
            // Only levels that differ from the stored value (or from 0 when none is stored) are
            // written.
            foreach (var e in y) { var v = (int)f.Secili<object>("y" + e.Id); if (v != mev.GetValueOrDefault(e.Id, 0)) S.SeviyeYaz(personelId, e.Id, v); }
            return true;
        }, kaydetMetni: "Kaydet");
    }
    private void KatilimFormu(Egitim e)
    {
        // Only people who already have a participation row for this training appear on the form.
        var kat = Db.EgitimKatilimlari.AsNoTracking().Where(x => x.EgitimId == e.Id).ToList();
        // Names come from all personnel, including departed staff. "?" appears only for an id with
        // no personnel row.
        var kisiler = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        var f = new Form();
        foreach (var k in kat) f.Onay("k" + k.PersonelId, kisiler.GetValueOrDefault(k.PersonelId, "?") + " katıldı", k.Katildi);
        FormPaneli(e.Ad + " · katılım", f, () =>
        {
            foreach (var k in kat) S.KatilimYaz(e.Id, k.PersonelId, f.Onay("k" + k.PersonelId));
            return true;
        }, kaydetMetni: "Kaydet");
    }
    private void SurecSec(SurecTuru tur)
    {
        // For exit lists, only non-departed staff are offered. For onboarding, all personnel are
        // offered, newest id first.
        var f = new Form().Secim("p", "Personel", tur == SurecTuru.Ayrilis ? Kisiler()
            : [.. Db.Personeller.AsNoTracking().OrderByDescending(x => x.Id).Select(x => new Secenek(x.Id, x.AdSoyad))], null, true, true, "", true);
        FormPaneli(tur == SurecTuru.IseGiris ? "İşe giriş listesi" : "Ayrılış listesi", f, () =>
        {
            var id = f.SeciliId("p")!.Value;
            S.SurecBaslat(id, tur);
            // Opening the checklist is queued on the dispatcher, so it runs after this save
            // callback has returned rather than inside it.
            Dispatcher.BeginInvoke(() => SurecAc(id, tur));
            return true;
        }, kaydetMetni: "Başlat");
    }
    private void SurecAc(int personelId, SurecTuru tur)
    {
        var kok = new StackPanel();
        foreach (var a in S.Adimlar(personelId, tur))
        {
            // A step is editable only with write access, and only while it is unfinished or has an
            // empty Sistem value. A finished step with a Sistem value cannot be unticked here.
            var cb = new CheckBox { Content = a.Metin + (a.Bitti ? $"  ({a.Yapan}, {a.BitisZamani:dd.MM HH:mm})" : ""), IsChecked = a.Bitti, IsEnabled = Yaz && (!a.Bitti || a.Sistem == ""), Margin = new System.Windows.Thickness(0, 4, 0, 4) };
            var id = a.Id;
            // If the service throws, the tick is reverted so the box matches the stored state. The
            // exception is then rethrown inside Ui.Guvenli so it is handled there.
            cb.Click += (_, _) => { try { S.AdimTamamla(id, cb.IsChecked == true); } catch (Exception ex) { cb.IsChecked = !cb.IsChecked; Ui.Guvenli(() => throw ex); } };
            kok.Children.Add(cb);
        }
        var ad = Db.Personeller.AsNoTracking().Where(x => x.Id == personelId).Select(x => x.AdSoyad).FirstOrDefault() ?? "";
        // Sets the panel width before PanelAc opens it.
        PanelGenislik = 640;
        PanelAc(ad + " · " + (tur == SurecTuru.IseGiris ? "İşe giriş" : "Ayrılış"), kok);
    }

    private Secenek Gun(int i) => new(i, $"{_hafta.AddDays(i):dd.MM dddd}");
}

/// <summary>
/// Lets Yenile build button rows inline as one expression, adding elements in argument order.
/// </summary>
static class PanelUzantisi
{
    /// <summary>Öğeleri panele ekler; zincirleme kullanım için paneli döndürür.</summary>
    public static T Ogeler<T>(this T p, params System.Windows.UIElement[] l) where T : Panel
    { foreach (var x in l) p.Children.Add(x); return p; }
}
