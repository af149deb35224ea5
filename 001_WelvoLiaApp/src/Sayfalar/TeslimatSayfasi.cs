/*
 * Lists delivery and field-report records in a table, opens a detail panel with actions that
 * depend on each record's state, and provides forms to create, edit and close records. Yenile
 * first loads a customer id-to-name map into _cari and then fills the table from SahaServisi, so
 * the Cari column and the panel header show names only after a refresh. Saves and state changes
 * all go through S; after a state change the panel is closed and Yenile reloads the list. Photo
 * paths live in one newline-separated string: FotoSec appends to it, the table counts its lines
 * and Ac splits it to show images.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Teslimat ve saha tutanakları. Sahada gerçekleşenler için fotoğraflı teslim kaydı: teslim
/// alan adı + fotoğraf ya da gerekçe — tartışmayı kapatan kanıt.
/// </summary>
public sealed class TeslimatSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly CheckBox _kapali = new() { Content = "Kapananları da göster" };
    /// <summary>
    /// Filled only by Yenile; until then every customer name resolves to an empty string.
    /// </summary>
    private Dictionary<int, string> _cari = [];

    public TeslimatSayfasi()
        : base("Teslimat ve saha tutanakları", "Planlanan teslimatlar, yoldakiler, fotoğraflı teslim ve saha tespit tutanakları. "
                                                + "Teslimde teslim alan adı ve fotoğraf (ya da gerekçe) zorunludur.")
    {
    }

    /// <summary>
    /// A new service object is built from Db and O on each access, so no state is kept between
    /// calls through S.
    /// </summary>
    private SahaServisi S => new(Db, O);

    protected override void Kur()
    {
        // Toggling the box reloads at once, and its checked state decides whether Teslimatlar
        // includes closed records.
        _kapali.Click += (_, _) => Ui.Guvenli(Yenile);
        _t
            .Kolon<TeslimatKaydi>("No", x => x.No)
            .Kolon<TeslimatKaydi>("Tür", x => x.SahaTutanagi ? "Saha tutanağı" : "Teslimat")
            .Kolon<TeslimatKaydi>("Durum", x => SahaServisi.DurumAd(x.Durum), KolonTuru.Rozet, renk:
                x => x.Durum == TeslimatDurumu.Sorunlu ? "#33EF5F57"
                    : x.Durum == TeslimatDurumu.TeslimEdildi ? "#223FBF7F"
                    : x.Durum == TeslimatDurumu.Yolda ? "#33FFC83D" : null)
            .Kolon<TeslimatKaydi>("Plan", x => x.PlanTarihi, KolonTuru.Tarih)
            .Kolon<TeslimatKaydi>("Cari", x => x.CariId is { } c ? _cari.GetValueOrDefault(c, "") : "", genislik: 1.4)
            .Kolon<TeslimatKaydi>("İçerik", x => x.Icerik.Split('\n')[0], genislik: 2)
            .Kolon<TeslimatKaydi>("Teslim alan", x => x.TeslimAlan)
            .Kolon<TeslimatKaydi>("Foto", x => x.FotoYollari == "" ? 0 : x.FotoYollari.Split('\n').Length, KolonTuru.Sayi, .5);
        // The opened row arrives as object and is cast back to the record type before the detail
        // panel is built.
        _t.Acildi += o => Ac((TeslimatKaydi)o);

        Eylem("+ Teslimat", () => Formu(new TeslimatKaydi()), "BirincilDugme", "Yeni teslimat (Ctrl+N)");
        // The SahaTutanagi flag picks the content label, the form title and the draft key in
        // Formu.
        Eylem("+ Saha tutanağı", () => Formu(new TeslimatKaydi { SahaTutanagi = true }));
        Icerik(Ui.Dikey(_kapali, Ui.Bosluk(8), _t.Grid));
    }

    public override void Yeni() => Formu(new TeslimatKaydi());

    public override void Yenile()
    {
        _cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        _t.Doldur(S.Teslimatlar(_kapali.IsChecked == true));
    }

    /// <summary>Birkaç fotoğraf seç — dosya yolları teslim kaydının alanına eklenir.</summary>
    private static string FotoSec(string mevcut)
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Görsel|*.jpg;*.jpeg;*.png;*.webp;*.heic",
            Multiselect = true
        };
        // A cancelled dialog returns the text unchanged; otherwise blank lines are dropped and the
        // new paths appended, so "a.jpg\n" plus b.png and c.png becomes "a.jpg\nb.png\nc.png".
        return d.ShowDialog() != true
            ? mevcut
            : string.Join("\n", mevcut.Split('\n', StringSplitOptions.RemoveEmptyEntries).Concat(d.FileNames));
    }

    private void Formu(TeslimatKaydi t)
    {
        // Each option query drops inactive or finished items unless the record already points to
        // them, so editing an older record still shows its current choice, for example a delivered
        // order whose Id equals t.SiparisId.
        var f = new Form()
            .Secim("cari", "Cari", Secenekler(Db.Cariler.AsNoTracking().Where(x => x.Aktif || x.Id == t.CariId).OrderBy(x => x.Ad),
                x => new Secenek(x.Id, x.Ad)), t.CariId, zorunlu: false, aranabilir: true)
            .Secim("siparis", "Sipariş", Secenekler(Db.Siparisler.AsNoTracking()
                .Where(x => x.Durum != SiparisDurumu.TeslimEdildi
                            || x.Id == t.SiparisId),
                x => new Secenek(x.Id, x.No)), t.SiparisId, aranabilir: false)
            .Secim("isemri", "İş emri", Secenekler(Db.IsEmirleri.AsNoTracking()
                .Where(x => x.Durum != IsEmriDurumu.TeslimEdildi && x.Durum != IsEmriDurumu.Iptal
                            || x.Id == t.IsEmriId),
                x => new Secenek(x.Id, x.No + " " + x.Aciklama)), t.IsEmriId, aranabilir: false)
            .Secim("santiye", "Şantiye", Secenekler(Db.Santiyeler.AsNoTracking()
                .Where(x => x.Durum == SantiyeDurumu.Aktif || x.Id == t.SantiyeId),
                x => new Secenek(x.Id, x.Ad)), t.SantiyeId, aranabilir: false)
            .Tarih("plan", "Plan tarihi", t.PlanTarihi)
            .Metin("adres", "Adres", t.Adres, false, "", true)
            .Secim("arac", "Araç", Secenekler(Db.Makineler.AsNoTracking().Where(x => x.Aktif || x.Id == t.AracId),
                x => new Secenek(x.Id, x.Ad + (x.SeriNo != "" ? " " + x.SeriNo : ""))), t.AracId, aranabilir: false)
            .Metin("sofor", "Şoför / sorumlu", t.Sofor)
            .CokSatir("icerik", t.SahaTutanagi ? "Yapılan iş / tespitler" : "Teslim edilecekler", t.Icerik)
            .CokSatir("not", "Not", t.Not)
            .CokSatir("foto", "Fotoğraflar (satır başına bir dosya)", t.FotoYollari);

        // A new record gets a type-based title, while an existing one is titled by its No.
        FormPaneli(t.Id == 0 ? t.SahaTutanagi ? "Yeni saha tutanağı" : "Yeni teslimat" : t.No, f, () =>
        {
            // A fresh object is built from the form, copying only Id and SahaTutanagi from t;
            // status and receiver fields are not passed here and are set through the separate
            // actions in Ac.
            var kayit = S.TeslimatKaydet(new TeslimatKaydi
            {
                Id = t.Id, SahaTutanagi = t.SahaTutanagi,
                CariId = f.SeciliId("cari"), SiparisId = f.SeciliId("siparis"),
                IsEmriId = f.SeciliId("isemri"), SantiyeId = f.SeciliId("santiye"),
                PlanTarihi = f.Tarih("plan"), Adres = f.Metin("adres"), AracId = f.SeciliId("arac"),
                Sofor = f.Metin("sofor"), Icerik = f.Metin("icerik"), Not = f.Metin("not"), FotoYollari = f.Metin("foto")
            });
            Bildirim.Goster(kayit.No + " kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, ek: Ui.Dugme("Fotoğraf ekle…", () => f.MetinYaz("foto", FotoSec(f.Metin("foto"))), "HayaletDugme"));
        // Drafts apply only to unsaved records, and the two record types use separate draft keys.
        if (t.Id == 0)
        {
            TaslakKullan(f, t.SahaTutanagi ? "sahatutanagi" : "teslimat");
        }
    }

    private void Ac(TeslimatKaydi t)
    {
        var icerik = new StackPanel();
        // The header joins status, the customer name from _cari and the address.
        icerik.Children.Add(Ui.Metin($"{SahaServisi.DurumAd(t.Durum)} · {(t.CariId is { } c ? _cari.GetValueOrDefault(c, "") : "")} · {t.Adres}",
            13, "Metin", FontWeights.SemiBold, true));
        if (t.SorunAciklama != "")
        {
            icerik.Children.Add(Ui.Uyari("Sorun: " + t.SorunAciklama, "hata"));
        }

        icerik.Children.Add(Ui.Metin(t.Icerik, 12.5, "Metin2", null, true));
        if (t.Not != "")
        {
            icerik.Children.Add(Ui.Metin(t.Not, 12, "Metin3", null, true));
        }

        if (t.TeslimAlan != "")
        {
            icerik.Children.Add(Ui.Metin($"Teslim alan: {t.TeslimAlan} {t.TeslimAlanUnvan} · {t.TeslimZamani:dd.MM.yyyy HH:mm}",
                12.5, "Metin2", null, true));
        }

        var foto = new WrapPanel();
        // Paths are trimmed, blank lines skipped, and only files that exist on disk are shown,
        // each 110 high.
        foreach (var yol in t.FotoYollari.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(File.Exists))
        {
            // A file that fails to load is skipped, so the remaining photos and the panel still
            // open.
            try
            {
                foto.Children.Add(new Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(yol)),
                    Height = 110, Margin = new Thickness(0, 0, 8, 8)
                });
            }
            catch
            {
            }
        }

        if (t.FotografsizGerekce != "")
        {
            icerik.Children.Add(Ui.Metin("Fotoğrafsız teslim — gerekçe: " + t.FotografsizGerekce, 12, "Metin3", null, true));
        }

        icerik.Children.Add(foto);

        var dugmeler = new List<Button>();
        // Delivered and cancelled records get no state actions, only the PDF and task buttons
        // added below.
        if (t.Durum is not (TeslimatDurumu.TeslimEdildi or TeslimatDurumu.Iptal))
        {
            // Departure is offered only while the record is being prepared, and rescheduling only
            // when it is marked as a problem.
            if (t.Durum == TeslimatDurumu.Hazirlaniyor)
            {
                dugmeler.Add(Ui.Dugme("Yola çıktı", () =>
                {
                    S.Yola(t.Id);
                    PanelKapat();
                    Yenile();
                }));
            }

            if (t.Durum == TeslimatDurumu.Sorunlu)
            {
                dugmeler.Add(Ui.Dugme("Yeniden planla", () =>
                {
                    // Passes null as the second argument, leaving any new date up to the service.
                    S.YenidenPlanla(t.Id, null);
                    PanelKapat();
                    Yenile();
                }));
            }

            dugmeler.Add(Ui.Dugme(t.SahaTutanagi ? "Tutanağı kapat" : "Teslim edildi", () =>
            {
                // The receiver name field is marked required; photos and the reason field are both
                // optional in the form itself.
                var form = new Form()
                    .Metin("alan", "Teslim alan (ad soyad)", "", true)
                    .Metin("unvan", "Unvanı")
                    .CokSatir("foto", "Fotoğraflar")
                    .Metin("gerekce", "Fotoğraf yoksa gerekçe", "", false, "", true)
                    .CokSatir("not", "Not");
                var extra = Ui.Dugme("Fotoğraf ekle…", () => form.MetinYaz("foto", FotoSec(form.Metin("foto"))), "HayaletDugme");
                FormPaneli(t.No + " · teslim", form, () =>
                {
                    // The photo text and reason are passed exactly as typed, and the record is
                    // closed through TeslimEt instead of TeslimatKaydet.
                    S.TeslimEt(t.Id, form.Metin("alan"), form.Metin("unvan"), form.Metin("foto"), form.Metin("gerekce"), form.Metin("not"));
                    Bildirim.Goster("Teslim kaydedildi.", BildirimTuru.Olumlu);
                    return true;
                }, "Teslim edildi", ek: extra);
            }, "BirincilDugme"));
            dugmeler.Add(Ui.Dugme("Sorun bildir", () =>
            {
                // Sor returns null when cancelled; in that case nothing is recorded and the panel
                // stays open.
                var s = Ui.Sor("Sorun", "Ne oldu? (adres yanlış, müşteri yok, hasar …)");
                if (s != null)
                {
                    S.Sorun(t.Id, s);
                    PanelKapat();
                    Yenile();
                }
            }));
            // Editing reuses Formu with the loaded record, so its Id makes the save an update and
            // no draft is used.
            dugmeler.Add(Ui.Dugme("Düzenle", () => Formu(t)));
            dugmeler.Add(Ui.Dugme("İptal", () =>
            {
                var s = Ui.Sor("İptal", "İptal nedeni:");
                if (s != null)
                {
                    S.Iptal(t.Id, s);
                    PanelKapat();
                    Yenile();
                }
            }));
        }

        // The PDF bytes come from S.Tutanak and are exported under the record's No.
        dugmeler.Add(Ui.Dugme("Tutanak (PDF)", () => BelgeAktar(() => S.Tutanak(t.Id), t.No, "pdf")));
        // The new task is linked by the "teslimat" key and the record Id, with its title prefixed
        // by the No.
        dugmeler.Add(Ui.Dugme("Görev ekle", () => GorevlerSayfasi.BagliGorev("teslimat", t.Id, t.No + ": ")));

        // Set before PanelAc so the wider panel fits the photo strip.
        PanelGenislik = 760;
        PanelAc($"{t.No} · {(t.SahaTutanagi ? "Saha tutanağı" : "Teslimat")}", icerik, dugmeler.ToArray());
    }

    /// <summary>
    /// AsEnumerable brings the rows into memory before the projection, so string building such as
    /// No + " " + Aciklama runs in C# and is not translated to SQL.
    /// </summary>
    internal static List<Secenek> Secenekler<T>(IQueryable<T> q, Func<T, Secenek> f) => q.AsEnumerable().Select(f).ToList();
}
