/*
 * Builds the shared accommodation screens: a reservation form with a live nightly price preview, a
 * folio panel of charges, payments and deposit movements, and smaller forms for extras, payments,
 * deposits, early/late fees, room changes and export of payments to pre-accounting. Each form's
 * save callback calls a service method, then Yenile() and FolyoAc(id), so the folio panel is
 * rebuilt from freshly loaded data after every change. K and KO create a new service object on
 * every access instead of holding one. Permission and licence checks only decide which fields and
 * buttons appear.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Konaklama sayfalarının ortak tabanı: rezervasyon formu, folyo (ek hizmet, tahsilat, depozito)
/// ve tahsilatların ön muhasebeye aktarımı.
/// </summary>
public abstract class KonaklamaSayfa : Arayuz.Sayfa
{
    protected KonaklamaSayfa(string baslik, string alt) : base(baslik, alt) { }
    /// <summary>
    /// Each read of K constructs a new KonaklamaServisi, so two K calls in one method use two
    /// separate instances and share no state between them.
    /// </summary>
    protected static KonaklamaServisi K => new(Db, O);
    protected static KonaklamaOperasyonServisi KO => new(Db, O);
    /// <summary>
    /// Evaluated again on every access, so each check reflects the permission at that moment.
    /// </summary>
    protected bool RezYaz => Yazabilir("konaklama", "rezervasyon.yaz");

    /// <summary>
    /// Only active units, ordered by No; ToList runs before Select, so the label is formatted in
    /// memory. Example: No "101", Tip "Suit", Kapasite 2, EkYatak 1 gives "101 · Suit · 2+1 kişi";
    /// an empty Tip drops the " · Suit" part.
    /// </summary>
    protected static List<Secenek> BirimSecenek() =>
        Db.Birimler.AsNoTracking().Where(b => b.Aktif).OrderBy(b => b.No).ToList()
            .Select(b => new Secenek(b.Id, $"{b.No}{(b.Tip != "" ? " · " + b.Tip : "")} · {b.Kapasite}{(b.EkYatak > 0 ? "+" + b.EkYatak : "")} kişi")).ToList();
    /// <summary>
    /// Only the first 3000 guests by name are offered, so a guest beyond that cannot be picked from
    /// the list and must be entered as a new guest instead.
    /// </summary>
    protected static List<Secenek> MisafirSecenek() =>
        Db.Misafirler.AsNoTracking().OrderBy(m => m.AdSoyad).Take(3000).ToList()
            .Select(m => new Secenek(m.Id, $"{m.AdSoyad}{(m.Telefon != "" ? " · " + m.Telefon : "")}{(m.KaraListe ? " · KARA LİSTE" : "")}")).ToList();

    // ==================== rezervasyon formu ====================
    public void RezFormu(Rezervasyon r)
    {
        // Without reservation write permission the method returns silently and shows no form or
        // message.
        if (!RezYaz) return;
        // Controls both whether the price fields are added and whether their values are read on
        // save.
        var fiyatYetki = O.Var("konaklama.fiyat");
        // An Id of 0 is mapped to null so a new reservation opens with nothing preselected; the
        // status choice offers only Onaylı and Opsiyon, and every other status preselects Onaylı.
        var f = new Form()
            .Secim("misafir", "Misafir", MisafirSecenek(), r.MisafirId == 0 ? null : r.MisafirId, false, true,
                   "Kayıtlı değilse aşağıya yeni misafirin adını yazın", true)
            .Metin("yeniAd", "Yeni misafir (ad soyad)", "", ipucu: r.Id == 0 ? "Listeden seçmediyseniz" : "")
            .Metin("yeniTel", "Yeni misafir telefonu")
            .Secim("birim", "Oda / birim", BirimSecenek(), r.BirimId == 0 ? null : r.BirimId, true, true, "", true)
            .Secim("kanal", "Satış kanalı", Metinler(KonaklamaServisi.Kanallar), r.Kanal)
            .Tarih("giris", "Giriş", r.Giris, true)
            .Tarih("cikis", "Çıkış", r.Cikis, true)
            .Sayi("yetiskin", "Yetişkin", r.Yetiskin, true)
            .Sayi("cocuk", "Çocuk", r.Cocuk)
            .Secim("durum", "Durum", new[] { new Secenek(RezervasyonDurumu.Onayli, "Onaylı"), new Secenek(RezervasyonDurumu.Opsiyon, "Opsiyon (kesinleşmedi)") },
                   r.Durum == RezervasyonDurumu.Opsiyon ? RezervasyonDurumu.Opsiyon : RezervasyonDurumu.Onayli);
        if (fiyatYetki)
        {
            // The manual amount is prefilled only when the stored price was manual, and a zero
            // discount is shown as an empty field.
            f.Onay("elle", "Fiyatı elle gir", r.ElleFiyat)
             .Para("tutar", "Konaklama tutarı (elle)", r.ElleFiyat ? r.KonaklamaKurus : null, ipucu: "TL")
             .Para("indirim", "İndirim", r.IndirimKurus == 0 ? null : r.IndirimKurus, ipucu: "TL");
        }
        f.CokSatir("not", "Not", r.Not);
        // After check-in, the arrival date and unit are locked; a unit change then goes through
        // OdaDegistir instead.
        if (r.Durum == RezervasyonDurumu.GirisYapildi) { f.Etkin("giris", false); f.Etkin("birim", false); }

        // Preview text shown under the form; Hesapla rewrites it on every form change.
        var on = Arayuz.Ui.Metin("", 12.5, "Metin2", sar: true);
        on.Margin = new Thickness(0, 4, 0, 8);
        void Hesapla()
        {
            // Any exception from the price or availability calls is shown as preview text instead
            // of escaping the change handler.
            try
            {
                // Here donem holds the arrival and ikon the departure date; all three inputs must
                // be set and departure must be strictly after arrival, otherwise only the hint is
                // shown.
                if (f.SeciliId("birim") is not { } birim || f.Tarih("giris") is not { } donem || f.Tarih("cikis") is not { } ikon || ikon <= donem)
                { on.Text = "Birim ve tarihleri seçin; fiyat dönemlerine göre gece gece hesaplanır."; return; }
                var fh = K.FiyatHesapla(birim, donem, ikon);
                // Nights sharing the same source and price are merged. Example: 5 nights, 3 with
                // key (A, 100000) and 2 with (B, 120000), become two parts joined by " + " before
                // the total.
                var kaynaklar = fh.Geceler.GroupBy(x => (x.Kaynak, x.Kurus))
                    .Select(x => $"{x.Count()} gece × {Para.Yaz(x.Key.Kurus)} ({x.Key.Kaynak})");
                // && binds tighter than ||: the unit counts as free if it appears in the free list
                // for one person, or if it is this saved reservation's own unit, which the
                // reservation itself already occupies.
                var bosMu = K.BosBirimler(donem, ikon, 1).Any(x => x.Id == birim) || r.BirimId == birim && r.Id > 0;
                on.Text = $"{fh.Geceler.Count} gece · {string.Join(" + ", kaynaklar)} = {Para.Yaz(fh.Toplam)}" +
                          (fh.MinGece > 1 ? $" · en az {fh.MinGece} gece ({fh.MinGeceDonem})" : "") +
                          (bosMu ? "" : " · ⚠ seçilen birim bu tarihlerde dolu");
            }
            catch (Exception ex) { on.Text = ex.Message; }
        }
        // Subscribed first, then called once so the preview is filled before the user changes
        // anything.
        f.Degisti += Hesapla;
        Hesapla();

        FormPaneli(r.Id == 0 ? "Yeni rezervasyon" : "Rezervasyon " + r.No, f, () =>
        {
            var secili = f.SeciliId("misafir");
            // With no guest selected, a new guest is created from the typed name; names shorter
            // than two characters are rejected, while the phone may stay empty.
            if (secili is null)
            {
                var ad = f.Metin("yeniAd");
                if (ad.Length < 2) throw new IsKuraliHatasi("Listeden misafir seçin ya da yeni misafirin adını yazın.");
                secili = K.MisafirKaydet(new Misafir { AdSoyad = ad, Telefon = f.Metin("yeniTel") }).Id;
            }
            // Without price permission, the price is never manual on save, and the discount keeps
            // the value already stored on the reservation.
            var elle = fiyatYetki && f.Onay("elle");
            // Empty adult and child fields default to 1 and 0.
            var kaydedilen = K.RezervasyonKaydet(new Rezervasyon
            {
                Id = r.Id, MisafirId = secili.Value, BirimId = f.SeciliId("birim")!.Value, Kanal = f.SeciliMetin("kanal"),
                Giris = f.TarihZorunlu("giris"), Cikis = f.TarihZorunlu("cikis"),
                Yetiskin = f.Sayi("yetiskin") ?? 1, Cocuk = f.Sayi("cocuk") ?? 0, Durum = f.Secili<RezervasyonDurumu>("durum"),
                ElleFiyat = elle, KonaklamaKurus = elle ? f.Para("tutar") : 0,
                IndirimKurus = fiyatYetki ? f.Para("indirim") : r.IndirimKurus, Not = f.Metin("not")
            });
            // The amount shown is the saved record's net price, stay amount minus discount.
            Bildirim.Goster($"{kaydedilen.No} kaydedildi · {kaydedilen.Gece} gece · {Para.Yaz(kaydedilen.KonaklamaKurus - kaydedilen.IndirimKurus)}", BildirimTuru.Olumlu);
            Yenile();
            // Opens the folio of the record the service returned, so a new reservation goes
            // straight to its own folio.
            FolyoAc(kaydedilen.Id);
            return false;
        }, alt: on);
    }

    // ==================== folyo ====================
    public void FolyoAc(int id)
    {
        // A single load supplies the reservation, guest, unit, totals and the extra and payment
        // lists used below.
        var fo = K.FolyoGetir(id);
        var r = fo.Rez;
        var ic = new StackPanel();
        // Badge style by status: checked in is positive, option is a warning, cancelled or no-show
        // is an error, and anything else is an accent.
        ic.Children.Add(Arayuz.Ui.Yatay(
            Arayuz.Ui.Rozet(KonaklamaServisi.DurumAd(r.Durum), r.Durum switch { RezervasyonDurumu.GirisYapildi => "olumlu", RezervasyonDurumu.Opsiyon => "uyari", RezervasyonDurumu.Iptal or RezervasyonDurumu.Gelmedi => "hata", _ => "vurgu" }),
            Arayuz.Ui.Metin("  " + r.Kanal, 12, "Metin3")));
        ic.Children.Add(Arayuz.Ui.Bosluk(8));
        var misafir = new Form()
            .SaltOkunur("Misafir", fo.Misafir.AdSoyad + (fo.Misafir.Telefon != "" ? " · " + fo.Misafir.Telefon : "") + (fo.Misafir.KaraListe ? " · KARA LİSTE" : ""))
            .SaltOkunur("Birim", $"{fo.Birim.No} {fo.Birim.Tip} ({KonaklamaServisi.BirimDurumAd(fo.Birim.Durum)})")
            .SaltOkunur("Giriş – çıkış", $"{Tarih.Yaz(r.Giris)} – {Tarih.Yaz(r.Cikis)} · {r.Gece} gece")
            .SaltOkunur("Kişi", $"{r.Yetiskin} yetişkin" + (r.Cocuk > 0 ? $", {r.Cocuk} çocuk" : ""));
        if (r.GirisZamani is { } gz) misafir.SaltOkunur("Giriş yapıldı", Tarih.Yaz(gz));
        if (r.CikisZamani is { } cz) misafir.SaltOkunur("Çıkış yapıldı", Tarih.Yaz(cz));
        if (r.IptalNedeni != "") misafir.SaltOkunur("İptal nedeni", r.IptalNedeni, genis: true);
        if (r.Not != "") misafir.SaltOkunur("Not", r.Not, genis: true);
        ic.Children.Add(misafir.Ciz(2));

        var muhasebeAcik = O.ModulAcik("muhasebe");
        var tahsilatYetki = Var("konaklama.tahsilat");
        // Writing needs the accommodation module open, a writable licence and payment permission.
        // It gates the per-row cancel buttons and the extra, payment and deposit buttons.
        var yazilir = O.ModulAcik("konaklama") && O.Lisans.Yazilabilir && tahsilatYetki;
        var folyo = new Form()
            .SaltOkunur("Konaklama" + (r.ElleFiyat ? " (elle)" : ""), Para.Yaz(fo.Konaklama));
        if (fo.Indirim > 0) folyo.SaltOkunur("İndirim", "− " + Para.Yaz(fo.Indirim));
        folyo.SaltOkunur("Ek hizmetler", Para.Yaz(fo.Ekstra))
            .SaltOkunur("Toplam", Para.Yaz(fo.Toplam))
            .SaltOkunur("Ödenen", Para.Yaz(fo.Odenen))
            .SaltOkunur("Bakiye", fo.Bakiye == 0 ? "Kapandı" : fo.Bakiye > 0 ? Para.Yaz(fo.Bakiye) + " (misafirden)" : Para.Yaz(-fo.Bakiye) + " fazla tahsil edildi");
        ic.Children.Add(Arayuz.Ui.Bosluk(6));
        ic.Children.Add(Arayuz.Ui.Metin("FOLYO", 11.5, "Metin3", FontWeights.SemiBold));
        ic.Children.Add(Arayuz.Ui.Kart(folyo.Ciz(2), 12));

        // Adds a titled list of rows and adds nothing when the list is empty. Each row whose Iptal
        // flag is false gets a cancel button when writing is allowed; cancelled rows are struck
        // through and suffixed.
        void Bolum(string baslik, IEnumerable<(string Metin, bool Iptal, Action? Eylem)> l)
        {
            var liste = l.ToList();
            if (liste.Count == 0) return;
            ic.Children.Add(Arayuz.Ui.Bosluk(8));
            ic.Children.Add(Arayuz.Ui.Metin(baslik, 11.5, "Metin3", FontWeights.SemiBold));
            foreach (var (Metin, Iptal, Eylem) in liste)
            {
                var satir = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                // Eylem is dereferenced with !; each of the three calls below passes a non-null
                // lambda, cast to Action? so the tuple matches the parameter type.
                if (!Iptal && yazilir) { var b = Arayuz.Ui.Dugme("İptal", Eylem!, "HayaletDugme"); DockPanel.SetDock(b, Dock.Right); satir.Children.Add(b); }
                var m = Arayuz.Ui.Metin(Metin + (Iptal ? "  (iptal)" : ""), 12.5, Iptal ? "Metin3" : "Metin", sar: true);
                if (Iptal) m.TextDecorations = TextDecorations.Strikethrough;
                satir.Children.Add(m);
                ic.Children.Add(satir);
            }
        }
        Bolum("EK HİZMETLER",
            fo.Ekstralar.Select(x => ($"{Tarih.Yaz(x.Tarih)} · {x.Aciklama} · {Para.Yaz(x.TutarKurus)}",
                x.Iptal, (Action?)(() => { K.EkstraIptal(x.Id); Yenile(); FolyoAc(id); }))));
        // A null answer from the prompt (dialog dismissed) leaves the payment untouched; otherwise
        // it is cancelled with the given reason and the panel is reopened.
        Bolum("TAHSİLATLAR", fo.Tahsilatlar.Select(x => ($"{Tarih.Yaz(x.Tarih)} · {KonaklamaServisi.YontemAd(x.Yontem)} · {Para.Yaz(x.TutarKurus)}{(x.Aciklama != "" ? " · " + x.Aciklama : "")}{(x.Iptal ? " · " + x.IptalNedeni : "")}",
            x.Iptal, (Action?)(() => { var n = Arayuz.Ui.Sor("Tahsilatı iptal et", "İptal nedeni:"); if (n is not null) { K.TahsilatIptal(x.Id, n); Yenile(); FolyoAc(id); } }))));

        // Deposit movements are loaded separately from the folio. A return flagged as offset reads
        // "folyoya mahsup", other returns read "iade", and non-returns read "alındı". Cancelling a
        // deposit row reopens the folio without calling Yenile.
        var dep = KO.Depozito(id);
        if (dep.Hareketler.Count > 0)
            Bolum("DEPOZİTO · elde " + Para.Yaz(dep.Kalan), dep.Hareketler.Select(x => ($"{Tarih.Yaz(x.Tarih)} · {(x.Iade ? x.Mahsup ? "folyoya mahsup" : "iade" : "alındı")} · {KonaklamaServisi.YontemAd(x.Yontem)} · {Para.Yaz(x.TutarKurus)}{(x.Aciklama != "" ? " · " + x.Aciklama : "")}",
                x.Iptal, (Action?)(() => { var n = Arayuz.Ui.Sor("Depozito kaydını iptal et", "İptal nedeni:"); if (n is not null) { KO.DepozitoIptal(x.Id, n); FolyoAc(id); } }))));

        // grup rezervasyonuna bağlı mı?
        var grup = Db.RezervasyonGrupUyeleri.AsNoTracking().Where(x => x.RezervasyonId == id).Select(x => x.GrupId).FirstOrDefault();
        // grup is 0 when no membership row exists, because FirstOrDefault on an int projection
        // yields the default value.
        if (grup > 0)
        {
            // The group row is checked for null separately, so a membership without its group
            // shows nothing.
            var g = Db.RezervasyonGruplari.AsNoTracking().FirstOrDefault(x => x.Id == grup);
            if (g is not null) { ic.Children.Add(Arayuz.Ui.Bosluk(6)); ic.Children.Add(Arayuz.Ui.Metin($"Grup rezervasyonu: {g.No} · {g.Ad}", 12, "Metin3", sar: true)); }
        }

        // ön muhasebeye aktarım
        if (muhasebeAcik && fo.Tahsilatlar.Any(x => !x.Iptal))
        {
            // Counts payments that are not cancelled and not yet exported; KO.Aktarildi is queried
            // once per payment.
            var bekleyen = fo.Tahsilatlar.Count(x => !x.Iptal && !KO.Aktarildi(x.Id));
            ic.Children.Add(Arayuz.Ui.Bosluk(6));
            ic.Children.Add(Arayuz.Ui.Metin(bekleyen == 0 ? "Tahsilatların hepsi ön muhasebeye (kasa / banka) aktarıldı." : $"{bekleyen} tahsilat ön muhasebeye aktarılmadı.", 12, bekleyen == 0 ? "Olumlu" : "Metin3", sar: true));
            // Needs accounting write permission as well; the id list is rebuilt when the button is
            // clicked, not when the panel is drawn.
            if (bekleyen > 0 && yazilir && Var("muhasebe.yaz"))
                ic.Children.Add(Arayuz.Ui.Dugme("Ön muhasebeye aktar…", () => MuhasebeAktar(id, fo.Tahsilatlar.Where(x => !x.Iptal && !KO.Aktarildi(x.Id)).Select(x => x.Id).ToList()), "HayaletDugme"));
        }

        var alt = new List<Button>();
        if (RezYaz)
        {
            // Check-in, cancel and no-show exist only for option or confirmed reservations;
            // check-in and no-show also require the arrival date to be today or earlier.
            if (r.Durum is RezervasyonDurumu.Opsiyon or RezervasyonDurumu.Onayli)
            {
                if (r.Giris <= Bugun) alt.Add(Arayuz.Ui.Dugme("Giriş yap", () =>
                {
                    // The first attempt runs without override; only a rule error whose message
                    // contains "henüz temizlenmedi" leads to a confirmation and a retry with true.
                    // Other errors are not caught here, and the match depends on that exact
                    // wording.
                    try { K.GirisYap(id, false); }
                    catch (IsKuraliHatasi ex) when (ex.Message.Contains("henüz temizlenmedi"))
                    {
                        if (!Arayuz.Ui.Onayla("Birim temizlenmedi", ex.Message, "Yine de giriş yap")) return;
                        K.GirisYap(id, true);
                    }
                    // Uses the guest and unit loaded when the panel opened; check-in does not
                    // change them.
                    Bildirim.Goster($"{fo.Misafir.AdSoyad} giriş yaptı · {fo.Birim.No}", BildirimTuru.Olumlu);
                    Yenile(); FolyoAc(id);
                }, "BirincilDugme"));
                alt.Add(Arayuz.Ui.Dugme("İptal et", () =>
                {
                    var neden = Arayuz.Ui.Sor("Rezervasyonu iptal et", "İptal nedeni:");
                    if (neden is null) return;
                    // The third argument is false here and true for the no-show button below; both
                    // paths ask for a reason first.
                    K.Iptal(id, neden, false);
                    Bildirim.Goster("Rezervasyon iptal edildi.", BildirimTuru.Olumlu);
                    Yenile(); FolyoAc(id);
                }, "HayaletDugme"));
                if (r.Giris <= Bugun)
                    alt.Add(Arayuz.Ui.Dugme("Gelmedi", () =>
                    {
                        // The prompt is prefilled with a default note, which the user can edit or
                        // accept.
                        var neden = Arayuz.Ui.Sor("Misafir gelmedi", "Not (ör. haber vermedi):", "Haber vermeden gelmedi");
                        if (neden is null) return;
                        K.Iptal(id, neden, true);
                        Yenile(); FolyoAc(id);
                    }, "HayaletDugme"));
            }
            if (r.Durum == RezervasyonDurumu.GirisYapildi)
                alt.Add(Arayuz.Ui.Dugme("Çıkış yap", () =>
                {
                    // The balance is reloaded at click time instead of using the value captured
                    // when the panel was drawn. A positive balance needs confirmation, and the
                    // amount CikisYap returns selects a warning or a positive notification.
                    var bakiye = K.FolyoGetir(id).Bakiye;
                    if (bakiye > 0 && !Arayuz.Ui.Onayla("Açık bakiye", $"Folyoda {Para.Yaz(bakiye)} açık bakiye var. Yine de çıkış yapılsın mı? (Bakiye folyoda kalır.)", "Çıkış yap")) return;
                    var kalan = K.CikisYap(id);
                    Bildirim.Goster(kalan > 0 ? $"Çıkış yapıldı · açık bakiye {Para.Yaz(kalan)}" : "Çıkış yapıldı.",
                        kalan > 0 ? BildirimTuru.Uyari : BildirimTuru.Olumlu);
                    Yenile(); FolyoAc(id);
                }, "BirincilDugme"));
            // Room change and edit are offered for statuses in KonaklamaServisi.Etkin; edit
            // reloads the reservation so the form gets current data rather than the captured r.
            if (KonaklamaServisi.Etkin.Contains(r.Durum))
            {
                alt.Add(Arayuz.Ui.Dugme("Oda değiştir", () => OdaDegistir(r)));
                alt.Add(Arayuz.Ui.Dugme("Düzenle", () => RezFormu(K.FolyoGetir(id).Rez)));
            }
        }
        // Charges and payments cannot be added to cancelled or no-show reservations. After
        // check-out the payment button turns primary while a balance is open, new deposits and
        // early/late fees are hidden, and deposit return is offered only while some deposit
        // remains.
        if (yazilir && r.Durum is not (RezervasyonDurumu.Iptal or RezervasyonDurumu.Gelmedi))
        {
            alt.Add(Arayuz.Ui.Dugme("+ Ek hizmet", () => EkstraFormu(id)));
            alt.Add(Arayuz.Ui.Dugme("+ Tahsilat", () => TahsilatFormu(id, fo.Bakiye),
                r.Durum == RezervasyonDurumu.CikisYapildi && fo.Bakiye > 0 ? "BirincilDugme" : ""));
            if (r.Durum != RezervasyonDurumu.CikisYapildi)
            {
                alt.Add(Arayuz.Ui.Dugme("+ Depozito", () => DepozitoFormu(id, false, 0)));
                alt.Add(Arayuz.Ui.Dugme("Erken giriş / geç çıkış", () => ErkenGecFormu(id)));
            }
            if (dep.Kalan > 0) alt.Add(Arayuz.Ui.Dugme("Depozito iade / mahsup", () => DepozitoFormu(id, true, dep.Kalan),
                r.Durum == RezervasyonDurumu.CikisYapildi ? "BirincilDugme" : ""));
        }
        if (Var("disa.aktar"))
        {
            alt.Add(Arayuz.Ui.Dugme("Rezervasyon formu…", () => BelgeAktar(() => new CiktiServisi(Db, O).RezervasyonFormu(r.Id), "Rezervasyon " + r.No, "pdf")));
        }

        PanelAc(r.No + " · " + fo.Misafir.AdSoyad, ic, alt.ToArray());
    }

    private void OdaDegistir(Rezervasyon r)
    {
        // For a guest already checked in past the arrival date, availability is searched from
        // today. Example: arrival on the 1st, today the 3rd, checked in, gives a search from the
        // 3rd to departure.
        var donem = r.Durum == RezervasyonDurumu.GirisYapildi && Bugun > r.Giris ? Bugun : r.Giris;
        // The capacity asked for is adults plus children, and the current unit is removed from the
        // choices.
        var bosBirimler = K.BosBirimler(donem, r.Cikis, r.Yetiskin + r.Cocuk)
            .Where(x => x.Id != r.BirimId).Select(b => new Secenek(b.Id, $"{b.No} · {b.Tip} · {KonaklamaServisi.BirimDurumAd(b.Durum)}")).ToList();
        // With no free unit only a warning is shown and no form opens.
        if (bosBirimler.Count == 0) { Bildirim.Goster("Bu tarihler için uygun boş birim yok.", BildirimTuru.Uyari); return; }
        var f = new Form()
            .Secim("birim", "Yeni birim", bosBirimler, null, true, true)
            .Metin("neden", "Neden", "", true);
        FormPaneli(r.No + " · oda değiştir", f, () =>
        {
            K.OdaDegistir(r.Id, f.SeciliId("birim")!.Value, f.Metin("neden"));
            Bildirim.Goster("Oda değiştirildi.", BildirimTuru.Olumlu);
            Yenile(); FolyoAc(r.Id);
            return false;
        });
    }

    private void EkstraFormu(int id)
    {
        var f = new Form()
            .Tarih("tarih", "Tarih", Bugun, true)
            .Secim("hazir", "Hazır", Metinler(new[] { "Kahvaltı", "Akşam yemeği", "Minibar", "Çamaşır", "Transfer", "Ek yatak", "Geç çıkış", "Hasar / eksik", "Diğer" }), "Diğer")
            .Metin("aciklama", "Açıklama", "", ipucu: "Boşsa hazır seçim yazılır")
            .Para("tutar", "Tutar", null, true);
        FormPaneli("Ek hizmet", f, () =>
        {
            var aciklama = f.Metin("aciklama");
            // An empty description falls back to the selected preset text.
            if (aciklama == "") aciklama = f.SeciliMetin("hazir");
            K.EkstraEkle(id, f.TarihZorunlu("tarih"), aciklama, f.Para("tutar"));
            Bildirim.Goster("Ek hizmet folyoya eklendi.", BildirimTuru.Olumlu);
            Yenile(); FolyoAc(id);
            return false;
        });
    }

    private void DepozitoFormu(int id, bool iade, long kalan)
    {
        // In return mode the amount is prefilled with the remaining deposit, and the form asks for
        // refund or offset instead of a payment method.
        var f = new Form().Para("tutar", "Tutar", iade ? kalan : null, true);
        if (iade) f.Secim("tur", "İşlem", new[] { new Secenek("iade", "Misafire iade et"), new Secenek("mahsup", "Folyo borcuna mahsup et (tahsilata çevir)") }, "iade");
        else f.Secim("yontem", "Yöntem", EnumSec<TahsilatYontemi>(KonaklamaServisi.YontemAd), TahsilatYontemi.Nakit);
        f.Metin("aciklama", "Açıklama");
        FormPaneli(iade ? "Depozito iade / mahsup" : "Depozito al", f, () =>
        {
            // Offset is chosen when the selected operation key is "mahsup"; any other choice is a
            // plain refund.
            if (iade) KO.DepozitoIade(id, f.Para("tutar"), f.SeciliMetin("tur") == "mahsup", f.Metin("aciklama"));
            else KO.DepozitoAl(id, f.Para("tutar"), f.Secili<TahsilatYontemi>("yontem"), f.Metin("aciklama"));
            Bildirim.Goster("Depozito kaydedildi.", BildirimTuru.Olumlu);
            Yenile(); FolyoAc(id);
            return false;
        }, alt: Arayuz.Ui.Metin("Depozito folyo bakiyesine katılmaz; ayrı izlenir. İade edilen tutar elde kalan depozitoyu aşamaz.", 12, "Metin3", sar: true));
    }

    private void ErkenGecFormu(int id)
    {
        var f = new Form()
            .Secim("tur", "Ücret", new[] { new Secenek("erken", "Erken giriş"), new Secenek("gec", "Geç çıkış") }, "gec")
            .Metin("saat", "Saat (isteğe bağlı)", ipucu: "ör. 09:00 / 16:00")
            .Para("tutar", "Tutar", null, true);
        FormPaneli("Erken giriş / geç çıkış ücreti", f, () =>
        {
            // The first flag is true only for the "erken" choice; the time text is optional and
            // passed as typed.
            KO.ErkenGecUcret(id, f.SeciliMetin("tur") == "erken", f.Para("tutar"), f.Metin("saat"));
            Bildirim.Goster("Ücret folyoya ek hizmet olarak yazıldı (gece sayısı değişmedi).", BildirimTuru.Olumlu);
            Yenile(); FolyoAc(id);
            return false;
        });
    }

    private void MuhasebeAktar(int id, List<int> tahsilatlar)
    {
        var hesaplar = Db.Hesaplar.AsNoTracking().Where(h => h.Aktif).OrderBy(h => h.Ad).ToList();
        // Throws when no active cash or bank account exists; otherwise the first account by name
        // is preselected.
        if (hesaplar.Count == 0) throw new IsKuraliHatasi("Önce Ön Muhasebe › Kasa ve banka ekranında bir hesap açın.");
        var f = new Form().Secim("hesap", "Kasa / banka hesabı", hesaplar.Select(h => new Secenek(h.Id, h.Ad)), hesaplar[0].Id, true);
        FormPaneli("Ön muhasebeye aktar", f, () =>
        {
            // Each payment is exported by its own call, and the selected account is read again on
            // each iteration.
            foreach (var tid in tahsilatlar) KO.MuhasebeyeAktar(tid, f.SeciliId("hesap")!.Value);
            Bildirim.Goster($"{tahsilatlar.Count} tahsilat \"Konaklama misafirleri\" carisi üzerinden kasa / banka hareketi olarak yazıldı.", BildirimTuru.Olumlu);
            // Only the folio is reopened here; Yenile is not called after export.
            FolyoAc(id);
            return false;
        }, alt: Arayuz.Ui.Metin("Her tahsilat seçilen hesaba ayrı tahsilat hareketi olarak yazılır ve bir daha aktarılmaz. Hareket iptal edilmek istenirse Tahsilat ve ödemeler ekranından iptal edilir.", 12, "Metin3", sar: true));
    }

    private void TahsilatFormu(int id, long bakiye)
    {
        var f = new Form()
            .Tarih("tarih", "Tarih", Bugun, true)
            .Para("tutar", "Tutar", bakiye > 0 ? bakiye : null, true)
            .Secim("yontem", "Yöntem", EnumSec<TahsilatYontemi>(KonaklamaServisi.YontemAd), TahsilatYontemi.Nakit)
            .Metin("aciklama", "Açıklama", ipucu: "ör. kapora, slip no");
        FormPaneli("Tahsilat", f, () =>
        {
            K.TahsilatEkle(id, f.TarihZorunlu("tarih"), f.Para("tutar"), f.Secili<TahsilatYontemi>("yontem"), f.Metin("aciklama"));
            Bildirim.Goster("Tahsilat kaydedildi.", BildirimTuru.Olumlu);
            Yenile(); FolyoAc(id);
            return false;
        });
    }
}
