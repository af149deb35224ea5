/*
 * Builds two sections of the settings page: the customer portal and the integrations log. The
 * portal section lists sharing records and recent support requests from the local database. Its
 * buttons, and the forms for shares and replies, each get a fresh portal service from MP() for one
 * action, so every action rechecks that a firm is open and a login token exists. Handlers that
 * change local data call Tekrar() afterwards so the tables are rebuilt. The integrations section
 * only switches the stored mode and shows the latest log entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Entegrasyon;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar
{

    public sealed partial class AyarlarSayfasi : Sayfa
    {
        // ---------------- Müşteri portalı ----------------

        private static Core.Servisler.MusteriPortalServisi MP()
        {
            // Both checks run before any service is built, so each portal button fails with a rule
            // error when no firm is open or no token is stored for it.
            var fid = U.Firma?.FirmaId;
            if (fid is null) throw new IsKuraliHatasi("Önce bir firma açın.");
            if (U.Depo.JetonOku(fid) is null) throw new IsKuraliHatasi("Müşteri portalı için bu firmaya internete bağlıyken (MIVODOR hesabıyla) giriş yapılmış olmalı.");
            return new Core.Servisler.MusteriPortalServisi(Db, U.O,
                new Core.Altyapi.MerkezMusteri(U.Merkez!.Taban, () => U.Depo.JetonOku(fid), U.Depo.CihazId()));
        }

        private UIElement MusteriPortali()
        {
            var b = new StackPanel { MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
            b.Children.Add(Ui.Stil("Müşteri portalı", "BolumBaslik"));
            b.Children.Add(Ui.Metin("Müşterileriniz kendi teklif, sipariş, proje ve faturalarının ÖZETİNİ web'den görür ve destek talebi açar. Yalnız sizin seçtiğiniz müşteri ve türler, yalnız siz “Yayınla” dediğinizde MIVODOR sunucusuna gönderilir. Maliyet, kâr, iç not, taslak belge ve personel bilgisi hiçbir zaman gönderilmez. Yayın ve hesap açma yalnız firma sahibinin hesabıyla yapılabilir.", 12, "Metin3", sar: true));
            // Maps customer id to name for the share table, the preview and the request table; a
            // missing id shows as an empty string, and ToDictionary throws if two customers share
            // an id.
            var kad = Db.Cariler.ToDictionary(x => x.Id, x => x.Ad);

            var paylasimlar = Db.PortalPaylasimlari.OrderBy(x => x.CariId).ToList();
            var liste = new Arayuz.Tablo()
                .Kolon<PortalPaylasim>("Müşteri", x => kad.GetValueOrDefault(x.CariId, ""), KolonTuru.Metin, 1.5)
                .Kolon<PortalPaylasim>("E-posta", x => x.Eposta, KolonTuru.Metin, 1.4)
                .Kolon<PortalPaylasim>("Paylaşılan", x => MusteriPortalServisi.Turler(x), KolonTuru.Metin, 1.8)
                .Kolon<PortalPaylasim>("Durum", x => x.Aktif ? "Açık" : "Kapalı", KolonTuru.Rozet);
            liste.Doldur(paylasimlar);
            liste.Grid.MaxHeight = 260;
            // Opening a row edits that existing share in the same form used for new ones.
            liste.Acildi += o => PaylasimFormu((PortalPaylasim)o);
            b.Children.Add(liste.Grid);

            // Stays empty until "Sunucu durumu" is pressed.
            var durum = Ui.Metin("", 12, "Metin2", sar: true);
            // A new share starts with Id 0, which gives it the new-share form title and no
            // preselected customer, and with invoices and balance already ticked.
            b.Children.Add(Ui.Yatay(Ui.Dugme("+ Müşteri paylaşımı", () => PaylasimFormu(new PortalPaylasim { Belge = true, Bakiye = true }), "HayaletDugme"),
                Ui.Dugme("Önizle", () => Ui.Guvenli(() =>
                {
                    // Hazirla prepares what would be published without sending it, so this is a
                    // read-only preview.
                    var h = MP().Hazirla();
                    // For a customer with 3 items and a balance, the line reads "name: 3 kayıt,
                    // bakiye amount"; a null balance drops the balance part.
                    Ui.Onayla("Yayın önizlemesi", h.Count == 0 ? "Paylaşılacak müşteri yok." :
                        string.Join("\n", h.Select(c => $"{kad.GetValueOrDefault(c.Cari, "")}: {c.Ogeler.Count} kayıt{(c.Bakiye is { } y ? ", bakiye " + Para.Yaz(y) : "")}")), "Tamam", false);
                }), "HayaletDugme"),
                Ui.Dugme("Yayınla…", () => Ui.Guvenli(() =>
                {
                    // Publishing only runs after this explicit confirmation; cancelling returns
                    // before MP() is called, so nothing is built or sent.
                    if (!Ui.Onayla("Müşteri portalına yayınla", "Seçtiğiniz müşterilerin seçtiğiniz kayıtlarının özeti MIVODOR sunucusuna gönderilecek ve o müşteriler kendi kayıtlarını web'den görebilecek. Onaylıyor musunuz?",
                        "Onaylıyorum, yayınla", false)) return;
                    var o = MP().Yayinla(true);
                    // The returned customer and record counts are shown as they come back from the
                    // service.
                    Bildirim.Goster($"Yayınlandı: {o.Cari} müşteri, {o.Kayit} kayıt.", BildirimTuru.Olumlu);
                }), "BirincilDugme"),
                Ui.Dugme("Talepleri al", () => Ui.Guvenli(() =>
                {
                    var n = MP().TalepleriAl();
                    Bildirim.Goster(n == 0 ? "Yeni talep yok." : $"{n} yeni destek talebi.", BildirimTuru.Olumlu);
                    // Redraws the page so newly fetched requests appear in the request table
                    // below.
                    Tekrar();
                }), "HayaletDugme"),
                Ui.Dugme("Portalı kapat…", () => Ui.Guvenli(() =>
                {
                    if (Ui.Onayla("Portalı kapat", "Yayın sunucudan silinir, müşteri oturumları kapanır. Hesaplar ve talepler kalır; yeniden yayınlayabilirsiniz.", "Kapat", true))
                    { MP().Kapat(); Bildirim.Goster("Müşteri portalı kapatıldı.", BildirimTuru.Olumlu); }
                }), "TehlikeDugme")));
            b.Children.Add(Ui.Dugme("Sunucu durumu", () => Ui.Guvenli(() =>
            {
                var d = MP().Durum();
                // YayinAt is Unix milliseconds; zero or less omits the last-publish part. For
                // example, a publish time becomes " · son yayın 05.03.2024 14:30" in local time.
                durum.Text = (d.Acik ? "Açık" : "Kapalı") + (d.YayinAt <= 0 ? "" : $" · son yayın {DateTimeOffset.FromUnixTimeMilliseconds(d.YayinAt).LocalDateTime:dd.MM.yyyy HH:mm}")
                    + $" · {d.Hesap} hesap · {d.AcikTalep} açık talep · adres: {d.Adres}";
            }), "HayaletDugme"));
            b.Children.Add(durum);

            // Only the 50 newest requests are shown, and the whole section is skipped when there
            // are none.
            var talepler = Db.PortalTalepleri.OrderByDescending(x => x.Zaman).Take(50).ToList();
            if (talepler.Count > 0)
            {
                b.Children.Add(Ui.Bosluk(10));
                b.Children.Add(Ui.Stil("Destek talepleri", "BolumBaslik"));
                var t = new Arayuz.Tablo()
                    .Kolon<PortalTalebi>("No", x => x.PortalId, KolonTuru.Sayi, 0.4)
                    .Kolon<PortalTalebi>("Müşteri", x => kad.GetValueOrDefault(x.CariId, ""), KolonTuru.Metin, 1.3)
                    .Kolon<PortalTalebi>("Konu", x => x.Konu, KolonTuru.Metin, 1.6)
                    .Kolon<PortalTalebi>("Zaman", x => x.Zaman, KolonTuru.TarihSaat)
                    .Kolon<PortalTalebi>("Durum", x => x.Durum == "acik" ? "Açık" : x.Durum == "yanitlandi" ? "Yanıtlandı" : "Kapandı", KolonTuru.Rozet);
                t.Doldur(talepler);
                t.Grid.MaxHeight = 260;
                t.Acildi += o =>
                {
                    var r = (PortalTalebi)o;
                    // An empty related record shows a dash, and the close box starts ticked when
                    // the request is already closed.
                    var f = new Form().SaltOkunur("Konu", r.Konu, false).SaltOkunur("Talep", r.Metin, false)
                        .SaltOkunur("İlgili kayıt", r.Ilgili == "" ? "—" : r.Ilgili, false)
                        .CokSatir("yanit", "Yanıt (müşteri görür)", r.Yanit).Onay("kapat", "Talebi kapat", r.Durum == "kapandi");
                    FormPaneli($"Talep #{r.PortalId}", f, () =>
                    {
                        // The local record id is sent, not the portal number shown in the title;
                        // the reply text and close flag go together in one call.
                        MP().Yanitla(r.Id, f.Metin("yanit"), f.Onay("kapat"));
                        Bildirim.Goster("Yanıt gönderildi.", BildirimTuru.Olumlu);
                        Tekrar();
                        return true;
                    }, "Yanıtı gönder");
                };
                b.Children.Add(t.Grid);
            }
            return b;
        }

        private void PaylasimFormu(PortalPaylasim p)
        {
            // A customer id of 0 is turned into null so a new share opens with no customer
            // selected.
            var f = new Form()
                .Secim("cari", "Müşteri", Cariler(true), p.CariId == 0 ? null : p.CariId, true, true, aranabilir: true)
                .Metin("eposta", "Müşterinin portal e-postası", p.Eposta, true, "", false)
                .Onay("teklif", "Teklifler", p.Teklif).Onay("siparis", "Siparişler", p.Siparis).Onay("proje", "Projeler (şantiye)", p.Proje)
                .Onay("belge", "Kesin satış belgeleri (fatura)", p.Belge).Onay("bakiye", "Cari bakiye", p.Bakiye)
                .Onay("pdf", "Teklif / fatura PDF'i de gönder", p.Pdf)
                .Onay("talep", "Destek talebi açabilsin", p.TalepAcabilir)
                .Onay("aktif", "Açık", p.Aktif)
                .Onay("davet", "Yeni davet bağlantısı üret (eski bağlantı geçersiz olur)", false);
            FormPaneli(p.Id == 0 ? "Müşteri paylaşımı" : "Paylaşımı düzenle", f, () =>
            {
                // The share is rebuilt from the form fields only; the invite flag is passed
                // separately and decides whether a new link comes back.
                var davet = MP().PaylasimKaydet(new PortalPaylasim
                {
                    CariId = f.SeciliId("cari") ?? 0, Eposta = f.Metin("eposta"), Teklif = f.Onay("teklif"), Siparis = f.Onay("siparis"),
                    Proje = f.Onay("proje"), Belge = f.Onay("belge"), Bakiye = f.Onay("bakiye"), Pdf = f.Onay("pdf"),
                    TalepAcabilir = f.Onay("talep"), Aktif = f.Onay("aktif"),
                }, f.Onay("davet"));
                // A non-null result is the new invite link, which is shown only here.
                if (davet is not null)
                {
                    // A clipboard failure is ignored so the dialog still shows the link for manual
                    // copying.
                    try { System.Windows.Clipboard.SetText(davet); } catch { }
                    Ui.Onayla("Davet bağlantısı", "Bu bağlantı tek kullanımlıktır ve 7 gün geçerlidir; yalnız şimdi gösterilir (panoya kopyalandı). Müşterinize güvenli bir yoldan iletin:\n\n" + davet, "Tamam", false);
                }
                else Bildirim.Goster("Paylaşım kaydedildi. Müşterinin görmesi için yeniden yayınlayın.", BildirimTuru.Olumlu);
                // Reloads the page so the share table reflects the saved record.
                Tekrar();
                return true;
            }, "Kaydet");
        }

        // ---------------- Entegrasyonlar (e-Fatura / banka / WhatsApp) ----------------

        private UIElement Entegrasyonlar()
        {
            // One service instance serves both the mode box and the log table for this render.
            var s = new EntegrasyonServisi(Db, O);
            var b = new StackPanel { MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
            b.Children.Add(Ui.Stil("e-Fatura, banka ve WhatsApp", "BolumBaslik"));
            b.Children.Add(Ui.Metin("Bu sürümde gerçek GİB özel entegratörü, banka ya da WhatsApp Business bağlantısı YOK; bunlar sağlayıcı sözleşmesi ve size ait kimlik bilgisi gerektirir. Test modunda iş kuralları (VKN denetimi, toplam tutarlılığı, mükerrer gönderim, banka hareketi taslağı, ileti izni) denenebilir; hiçbir veri bilgisayardan çıkmaz ve kayıtlar “TEST” işaretlenir.",
                12, "Metin3", sar: true));
            // Only a stored mode of "test" selects the second item; any other value shows as off.
            var mod = new ComboBox { Width = 320, ItemsSource = new[] { "Kapalı", "Test bağdaştırıcıları (veri dışarı gitmez)" }, SelectedIndex = s.Mod == "test" ? 1 : 0 };
            // Each change is saved at once, with no separate save button, and selecting off writes
            // "kapali".
            mod.SelectionChanged += (_, _) => Ui.Guvenli(() => { s.ModYaz(mod.SelectedIndex == 1 ? "test" : "kapali"); Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu); });
            b.Children.Add(Ui.Yatay(Ui.Metin("Mod: ", 13), mod));
            // Shows at most the first 50 entries in the order Kayitlar returns them; the table is
            // skipped when there are none.
            var kayitlar = s.Kayitlar().Take(50).ToList();
            if (kayitlar.Count > 0)
            {
                var t = new Arayuz.Tablo()
                    .Kolon<EntegrasyonKaydi>("Zaman", x => x.Zaman, KolonTuru.TarihSaat).Kolon<EntegrasyonKaydi>("Tür", x => x.Tur).Kolon<EntegrasyonKaydi>("Ref", x => x.Ref, KolonTuru.Metin, 1.3)
                    .Kolon<EntegrasyonKaydi>("Sonuç", x => x.Durum + (x.Test ? " · TEST" : ""), KolonTuru.Rozet).Kolon<EntegrasyonKaydi>("Kullanıcı", x => x.Kullanici);
                t.Doldur(kayitlar);
                t.Grid.MaxHeight = 300;
                b.Children.Add(t.Grid);
            }
            return b;
        }
    }
}
