/*
 * Runs the "smart operations" page, which has three views picked from a combo box: a record audit,
 * automation suggestions, and import of e-invoice XML files. The page builds its content again on
 * each selection change. Receipt, invoice and PDF reading goes through BelgeOku, then BelgeIncele,
 * then TaslakOlustur. The file's bytes become text from the PDF text layer or from Windows OCR,
 * that text is parsed into fields, and the fields are shown for correction before a draft purchase
 * document is opened. XmlSec imports one or more UBL XML files through the service and sums up
 * each result in a side panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

public sealed class AkilliIslemSayfasi : Sayfa
{
    /// <summary>
    /// View selector; its SelectedIndex drives the switch in Yenile, where 0 is the audit, 1 is the
    /// suggestions and any other value is the import view.
    /// </summary>
    readonly ComboBox _gor;
    /// <summary>
    /// Host whose Content is swapped for a freshly built panel on every Yenile call.
    /// </summary>
    readonly ContentControl _ic = new();

    public AkilliIslemSayfasi() : base("Akıllı işlemler", "e-Fatura / e-Arşiv XML'inden taslak belge, kayıtlardaki eksik ve şüpheli alanlar, sık olan işler için otomasyon önerileri. Hiçbiri kendiliğinden kesin kayıt yapmaz.")
    {
        _gor = new ComboBox { Width = 260, ItemsSource = new[] { "Kayıt denetimi", "Otomasyon önerileri", "e-Fatura içe al" }, SelectedIndex = 0 };
    }
    /// <summary>
    /// Each access constructs a new service over the current Db and O, so no service state carries
    /// over between calls.
    /// </summary>
    AkilliIslemServisi S => new(Db, O);

    protected override void Kur()
    {
        // Wiring happens in Kur rather than in the constructor, so changing the view triggers a
        // rebuild through Ui.Guvenli.
        _gor.SelectionChanged += (_, _) => Ui.Guvenli(Yenile);
        Ui.AutomationAdi(_gor, "Görünüm");
        // Both header actions need the same write permission on "muhasebe"; without it neither
        // button is added.
        if (Yazabilir("muhasebe", "muhasebe.yaz"))
        {
            Eylem("e-Fatura XML seç…", XmlSec, "BirincilDugme", "GİB e-Fatura / e-Arşiv UBL XML dosyasından taslak belge");
        }
        if (Yazabilir("muhasebe", "muhasebe.yaz"))
        {
            Eylem("Fiş / fatura / PDF oku…", () => Ui.GuvenliAsync(BelgeOku), "", "Fotoğraf, taranmış belge ya da PDF'ten alanları okur; siz kontrol edip onaylayınca TASLAK alış belgesi açılır (bu bilgisayarda okunur, hiçbir yere gönderilmez)");
        }
        Icerik(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Ui.Dikey(_gor, Ui.Bosluk(10), _ic) });
    }

    public override void Yenile()
    {
        var panel = new StackPanel();
        switch (_gor.SelectedIndex)
        {
            case 0:
                // Audit findings; an empty list shows a positive notice above an empty table.
                var bulgular = S.KayitDenetimi();
                if (bulgular.Count == 0)
                {
                    panel.Children.Add(Ui.Uyari("Eksik ya da şüpheli alan bulunmadı.", "olumlu"));
                }
                var dt = new Tablo()
                    .Kolon<DenetimBulgusu>("Alan", x => x.Alan, KolonTuru.Metin, genislik: 0.7)
                    .Kolon<DenetimBulgusu>("Önem", x => x.Seviye == "kritik" ? "Kritik" : x.Seviye == "uyari" ? "Uyarı" : "Bilgi", KolonTuru.Rozet, genislik: 0.6, renk: x => x.Seviye == "kritik" ? "#33EF5F57" : x.Seviye == "uyari" ? "#33FFC83D" : null)
                    .Kolon<DenetimBulgusu>("Bulgu", x => x.Metin, KolonTuru.Metin, genislik: 4);
                dt.Doldur(bulgular);
                // Double-clicking a finding navigates to the screen and record id it carries.
                dt.Acildi += o => { var b = (DenetimBulgusu)o; AnaPencere.Git(b.Ekran, b.KayitId); };
                panel.Children.Add(Ui.Metin("Çift tıklayınca ilgili kayıt açılır. Vergi numaraları Gelir İdaresi kontrol hanesiyle denetlenir.", 11.5, "Metin3"));
                panel.Children.Add(dt.Grid);
                break;
            case 1:
                var oneriler = S.OtomasyonOner();
                if (oneriler.Count == 0)
                {
                    panel.Children.Add(Ui.Uyari("Şu an öneri yok (son 60 günde 3'ten fazla tekrarlanan, kuralı olmayan olay yok).", "bilgi"));
                }
                foreach (var o in oneriler)
                {
                    // Each suggestion wraps a ready-made rule, which the button saves as it is.
                    var k = o.Kural;
                    var satir = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
                    satir.Children.Add(Ui.Metin($"{k.Ad} — {OlayServisi.TurAd(k.OlayTuru)}. {o.Gerekce}  "));
                    // The add button appears only with the "ayar.yonet" right; otherwise an empty
                    // Border takes its place in the row.
                    satir.Children.Add(O.Var("ayar.yonet")
                        ? Ui.Dugme("Kuralı ekle", () =>
                        {
                            new OlayServisi(Db, O).KuralKaydet(k);
                            Bildirim.Eylemli("Kural eklendi.", "Kurallara git", () => AnaPencere.Git("otomasyon"));
                            // Rebuilds the list after the rule is saved.
                            Yenile();
                        })
                        : new Border());
                    panel.Children.Add(satir);
                }
                break;
            default:
                panel.Children.Add(Ui.Metin("GİB e-Fatura / e-Arşiv faturasının UBL XML dosyasını seçin (portal ya da entegratörden indirilen .xml). Program faturayı okur, alış mı satış mı olduğunu " +
                                            "firmanızın vergi numarasından anlar, cariyi vergi numarasıyla bulur ve toplamlar tutuyorsa TASLAK belge açar. " +
                                            "Fiş fotoğrafı ya da PDF için üstteki \"Fiş / fatura / PDF oku\" (okunan alanlar onayınıza sunulur)."));
                if (Yazabilir("muhasebe", "muhasebe.yaz"))
                {
                    panel.Children.Add(Ui.Dugme("XML seç…", XmlSec, "BirincilDugme"));
                }
                break;
        }
        _ic.Content = panel;
    }

    async System.Threading.Tasks.Task BelgeOku()
    {
        // The filter limits the dialog to PDF and common image extensions, but the real type check
        // is BelgeCozucu.Tur on the bytes.
        var fi_ = new Microsoft.Win32.OpenFileDialog { Filter = "Fiş / fatura|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff" };
        if (fi_.ShowDialog() != true)
        {
            return;
        }
        var fi = new FileInfo(fi_.FileName);
        // Files over 15 × 1024 × 1024 = 15,728,640 bytes are rejected before they are read.
        if (fi.Length > 15 * 1024 * 1024)
        {
            Bildirim.Goster("Dosya 15 MB'tan büyük.", BildirimTuru.Uyari);
            return;
        }
        var veri = await File.ReadAllBytesAsync(fi.FullName);
        // A null result means the content is neither a PDF nor a supported image.
        var tur = BelgeCozucu.Tur(veri);
        if (tur is null)
        {
            Bildirim.Goster("Dosya PDF ya da görüntü (JPG, PNG, BMP, TIFF) değil.", BildirimTuru.Uyari);
            return;
        }
        Bildirim.Goster("Belge okunuyor (bu bilgisayarda)…", BildirimTuru.Bilgi);
        string metin;
        var kaynak = "";
        if (tur == "pdf")
        {
            // PDF text extraction runs on a worker thread so the UI stays responsive.
            metin = await System.Threading.Tasks.Task.Run(() => BelgeCozucu.PdfMetni(veri));
            kaynak = "PDF metni";
            // A PDF with fewer than 20 letters or digits in its text layer is treated as scanned;
            // 19 would fall back to OCR, 20 would not.
            if (metin.Count(char.IsLetterOrDigit) < 20)
            {
                // Taranmış (görüntü) PDF: sayfaları görüntüye çevirip aynı Windows OCR'ından geçir.
                if (!Hizmetler.BelgeOcr.Var)
                {
                    Bildirim.Goster("PDF metin içermiyor (taranmış) ve bu bilgisayarda Windows metin tanıma yok.", BildirimTuru.Uyari);
                    return;
                }
                metin = await Hizmetler.BelgeOcr.PdfGoruntuMetni(fi.FullName);
                kaynak = "taranmış PDF · Windows OCR";
            }
        }
        else
        {
            if (!Hizmetler.BelgeOcr.Var)
            {
                Bildirim.Goster("Bu bilgisayarda Windows metin tanıma (OCR) kullanılamıyor; PDF deneyin ya da elle girin.", BildirimTuru.Uyari);
                return;
            }
            metin = await Hizmetler.BelgeOcr.GoruntuMetni(fi.FullName);
            // The source label warns when OCR lacks Turkish support, because Turkish letters may
            // then be misread.
            kaynak = "görüntü · Windows OCR" + (Hizmetler.BelgeOcr.Turkce ? "" : " (Türkçe dil paketi yok; Türkçe harfler eksik olabilir)");
        }
        // A final check applies to every path: fewer than 8 letters or digits means nothing usable
        // was read.
        if (metin.Count(char.IsLetterOrDigit) < 8)
        {
            Bildirim.Goster("Belgede okunabilir metin bulunamadı (bulanık / karanlık olabilir).", BildirimTuru.Uyari);
            return;
        }
        BelgeIncele(BelgeCozucu.Coz(metin), fi.Name, kaynak);
    }

    /// <summary>Okunan alanlar; her birini düzelt, sonra cariyi (bulunamadıysa) ve taslağı birlikte aç.</summary>
    void BelgeIncele(BelgeOkuma r, string dosyaAd, string kaynak)
    {
        // The supplier is looked up by the tax number read from the document; if no number was
        // read, the lookup is skipped and the field stays empty.
        var ts = new BelgeTanimaServisi(Db, O);
        var cari = r.Vkn != null ? ts.CariBul(r.Vkn.Deger) : null;
        var f = new Form()
            .Secim("cari", "Tedarikçi (cari)", Cariler(true), cari?.Id, true, true, r.Vkn == null ? "VKN okunamadı" : cari == null ? "VKN " + r.Vkn.Deger + " carilerde yok" : "VKN ile bulundu", true)
            .Tarih("tarih", "Belge tarihi", r.TarihDeger ?? Bugun, true)
            .Metin("no", "Belge no", r.No?.Deger ?? "", false, AlanAciklama(r.No))
            .Para("toplam", "Toplam (KDV dahil)", r.ToplamKurus, true, AlanAciklama(r.Toplam))
            .Secim("kdv", "KDV oranı", new List<Secenek> { new(20, "%20"), new(10, "%10"), new(1, "%1"), new(0, "%0") },
                int.TryParse(r.KdvOran?.Deger, out var kdvO) && kdvO is 0 or 1 or 10 or 20 ? kdvO : 20, true, false)
            .Metin("aciklama", "Açıklama", "", false, "ör. Malzeme alımı")
            .SaltOkunur("Okunan KDV", AlanAciklama(r.Kdv)).SaltOkunur("Satıcı", AlanAciklama(r.Satici)).SaltOkunur("ETTN", r.Ettn?.Deger ?? "—");
        // The per-rate breakdown and the "separate line per rate" option appear only when at least
        // two rates were read.
        if (r.KdvDokum.Count >= 2)
        {
            f.SaltOkunur("KDV dökümü", string.Join(" · ", r.KdvDokum.Select(x => $"%{x.oran}: {Para.Yaz(x.tutar)}"))).Onay("cok", "Her KDV oranı için ayrı kalem oluştur (KDV oranı seçimi yok sayılır)", true);
        }
        var uyari = Ui.Dikey(Ui.Uyari("Okunan alanlar (" + kaynak + "). Her alanı belgeyle karşılaştırıp düzeltin; onaylayınca TASLAK alış belgesi açılır, kesinleştirmeden muhasebeye girmez.", "bilgi"),
            r.Uyarilar.Count > 0 ? Ui.Uyari(string.Join(" ", r.Uyarilar), "uyari") : new Border());
        var metinDok = new Expander { Header = "Okunan metin", Content = new TextBox { Text = r.Metin, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        var yanEylemler = new List<Button>();
        // The create-supplier shortcut is offered only when a tax number was read, no account
        // matched it, and the user has write rights.
        if (cari is null && r.Vkn != null && Yazabilir("muhasebe", "muhasebe.yaz"))
        {
            yanEylemler.Add(Ui.Dugme("Tedarikçi aç (" + r.Vkn.Deger + ")", () => Ui.Guvenli(() =>
            {
                var ad = Ui.Sor("Yeni tedarikçi", "Tedarikçi adı:", r.Satici?.Deger ?? "");
                if (string.IsNullOrWhiteSpace(ad))
                {
                    return;
                }
                // The new supplier takes the read tax number and the name the user entered,
                // trimmed; an empty or blank name cancels the step.
                new MuhasebeServisi(Db, O).CariKaydet(new Cari { Ad = ad.Trim(), VergiNo = r.Vkn!.Deger, Tur = CariTuru.Tedarikci });
                BelgeIncele(r, dosyaAd, kaynak); // paneli cari seçili halde yeniden kur
            })));
        }

        // Builds the draft from the form's current values, so any corrections the user made are
        // used instead of the raw readings.
        bool TaslakOlustur(bool mukerrer)
        {
            // With no supplier selected, 0 is passed as the account id. The breakdown is passed
            // only when it exists and the user ticked the option.
            var girdi = new BelgeTanimaServisi.Girdi(f.SeciliId("cari") ?? 0, f.TarihZorunlu("tarih"), f.Metin("no"), f.Para("toplam"), f.Secili<int>("kdv"), f.Metin("aciklama"), r.Ettn?.Deger ?? "", dosyaAd,
                r.KdvDokum.Count >= 2 && f.Onay("cok") ? r.KdvDokum : null);
            try
            {
                var b_ = ts.TaslakAc(girdi, mukerrer);
                Bildirim.Eylemli($"Taslak alış belgesi {b_.No} oluştu ({Para.Yaz(b_.GenelKurus)}).", "Belgeyi aç", () => AnaPencere.Git("muhasebe/belgeler", b_.Id));
                return true;
            }
            catch (IsKuraliHatasi ex) when (!mukerrer && ex.Message.Contains("daha önce girilmiş"))
            {
                return Ui.Onayla("Mükerrer olabilir", ex.Message, "Yine de taslak oluştur", true) && TaslakOlustur(true);
            }
        }

        // Sets the width before the panel opens.
        PanelGenislik = 720;
        FormPaneli(
            "Belgeden okunanlar — kontrol edin",
            f,
            () => TaslakOlustur(false),
            "Taslak alış belgesi oluştur",
            uyari, metinDok, yanEylemler.ToArray());
    }

    /// <summary>
    /// Gives a field's status text: "okunamadı" for null, otherwise the value, a confidence label
    /// and the source snippet it was read from.
    /// </summary>
    static string AlanAciklama(TaninanAlan? a) => a is null ? "okunamadı" : $"okunan: {a.Deger} · güven {BelgeOkuma.GuvenAd(a.Guven)} · \"{a.Kaynak}\"";

    void XmlSec()
    {
        // Several files may be chosen; each one is imported on its own.
        var d = new Microsoft.Win32.OpenFileDialog { Filter = "e-Fatura XML|*.xml", Multiselect = true };
        if (d.ShowDialog() != true)
        {
            return;
        }
        var sonuclar = new List<string>();
        int? ilkTaslak = default;
        Cari? oneri = null;
        string? oneriDosya = null;
        foreach (var yol in d.FileNames)
        {
            // Only IsKuraliHatasi is caught per file, so a rule failure in one file is recorded
            // and the loop moves on to the next.
            try
            {
                using var s = File.OpenRead(yol);
                var r = S.EFaturaIceAl(s, taslakAc: true);
                sonuclar.Add($"{Path.GetFileName(yol)}: {r.Fatura.No} · {r.Fatura.SaticiAd} → "
                             + (r.Taslak is not null ? $"taslak {r.Taslak.No} ({Para.Yaz(r.Taslak.GenelKurus)})" : "taslak açılmadı")
                             + (r.Uyarilar.Count > 0 ? "\n   • " + string.Join("\n   • ", r.Uyarilar) : ""));
                if (r.Taslak is not null)
                {
                    // Overwritten on each file that produced a draft, so after the loop it holds
                    // the id of the last draft created.
                    ilkTaslak = r.Taslak.Id;
                }
                // Only the first account suggestion is kept, together with the file it came from,
                // so one button can act on it.
                if (r.CariOnerisi is not null && oneri is null)
                {
                    oneri = r.CariOnerisi;
                    oneriDosya = yol;
                }
            }
            catch (IsKuraliHatasi ex)
            {
                sonuclar.Add(Path.GetFileName(yol) + ": " + ex.Message);
            }
        }
        var eylemler = new List<System.Windows.Controls.Button>();
        if (ilkTaslak is int bid)
        {
            eylemler.Add(Ui.Dugme("Son taslağı aç", () => AnaPencere.Git("muhasebe/belgeler", bid), "BirincilDugme"));
        }
        if (oneri is not null && oneriDosya is not null && Yazabilir("muhasebe", "muhasebe.yaz"))
        {
            eylemler.Add(Ui.Dugme($"\"{oneri.Ad}\" carisini aç ve tekrar oku", () =>
            {
                // Creates the suggested account, then reads the same file again so the import can
                // match it and open the draft.
                new MuhasebeServisi(Db, O).CariKaydet(new Cari { Ad = oneri.Ad, VergiNo = oneri.VergiNo, Tur = oneri.Tur });
                using var s = File.OpenRead(oneriDosya);
                var r = S.EFaturaIceAl(s, taslakAc: true);
                // If no draft is opened this time, the notice shows the service's warnings.
                Bildirim.Goster(r.Taslak is not null ? $"Cari açıldı; taslak {r.Taslak.No} oluştu." : "Cari açıldı; " + string.Join(" ", r.Uyarilar), BildirimTuru.Olumlu);
                PanelKapat();
            }));
        }
        PanelGenislik = 760;
        // Results are joined with blank lines into a read-only text box, one block per file, with
        // warnings as indented bullets.
        PanelAc("e-Fatura içe alma sonucu",
            new TextBox { Text = string.Join("\n\n", sonuclar), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = null },
            eylemler.ToArray());
    }
}
