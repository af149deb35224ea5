/*
 * Lists contracts from HakedisServisi in a table and opens a side panel per contract. That panel
 * edits the contract terms and lists its progress payments. A second panel per payment shows item
 * quantities, computed totals and the draft, approval, revision, price-difference and export
 * actions. After every change the code rebuilds the affected panel by calling Ac or HakedisAc
 * again, instead of updating controls in place. Permission checks (Yazabilir, O.Var, Var) decide
 * which columns, editors and buttons exist at all.
 */
namespace WelvoLia.App.Sayfalar;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using static WelvoLia.App.Arayuz.Ui;

/// <summary>Hakedişler: sözleşme, dönem hakedişleri, revizyon ve fiyat farkı.</summary>
public sealed class HakedislerSayfasi : Sayfa
{
    /// <summary>
    /// Contract list table; Kur defines its columns once and Yenile refills it, and double-clicking
    /// a row opens that contract's panel.
    /// </summary>
    private readonly Tablo _t = new();
    public HakedislerSayfasi() : base("Hakedişler",
        "Sözleşme, dönem hakedişleri, revizyon ve fiyat farkı. Onaylanan hakediş değiştirilemez; düzeltme revizyonla yapılır.") { }

    /// <summary>
    /// Each access builds a new HakedisServisi from Db and O, so nothing is cached between calls
    /// and each read goes back to the service.
    /// </summary>
    private HakedisServisi H => new(Db, O);

    protected override void Kur()
    {
        _t.Kolon<Sozlesme>("No", x => x.No, KolonTuru.Metin, 0.6)
          .Kolon<Sozlesme>("İş", x => x.Ad, KolonTuru.Metin, 2.4)
          .Kolon<Sozlesme>("İdare", x => x.Idare, KolonTuru.Metin, 1.3)
          .Kolon<Sozlesme>("Sözleşme tarihi", x => x.SozlesmeTarihi, KolonTuru.Tarih)
          .Kolon<Sozlesme>("Fiyat farkı", x => x.FiyatFarkiVar ? "Var" : "Yok", KolonTuru.Metin, 0.6);
        // The contract amount column is added only when O.Var("ihale.fiyat") is true, so without
        // it the list shows no money values.
        if (O.Var("ihale.fiyat")) _t.Kolon<Sozlesme>("Sözleşme bedeli", x => x.SozlesmeBedeliKurus, KolonTuru.Para);
        // Rows are Sozlesme objects because Yenile fills the table with H.Sozlesmeler(), so the
        // cast matches.
        _t.Acildi += o => Ac(((Sozlesme)o).Id);
        if (Yazabilir("ihale", "hakedis.yaz"))
            Eylem("İhaleden sözleşme oluştur", Olustur, "BirincilDugme");
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile() => _t.Doldur(H.Sozlesmeler());
    /// <summary>
    /// Without write permission the generic "new" action does nothing.
    /// </summary>
    public override void Yeni() { if (Yazabilir("ihale", "hakedis.yaz")) Olustur(); }

    private void Olustur()
    {
        // The default choice is the first tender whose state is Kazanildi, then the first tender
        // in the list, and null when there are no tenders.
        var S = new IhaleServisi(Db, O);
        var ihaleler = S.Liste();
        var f = new Form().Secim("ihale", "İhale",
            ihaleler.Select(i => new Secenek(i.Id, $"{i.No} · {i.Ad}")), ihaleler.FirstOrDefault(i => i.Durum == IhaleDurumu.Kazanildi)?.Id ?? ihaleler.FirstOrDefault()?.Id);
        FormPaneli("İhaleden sözleşme", f, () =>
        {
            // The callback reads the chosen tender id from the form; it relies on a tender being
            // selected.
            int id = f.SeciliId("ihale")!.Value;
            var senaryolar = S.Senaryolar(id);
            // Uses the scenario marked Asil and falls back to the first scenario when none is
            // marked.
            var asil = senaryolar.FirstOrDefault(x => x.Asil) ?? senaryolar.First();
            var sz = H.IhaledenOlustur(id, asil.Id);
            Bildirim.Goster($"Sözleşme {sz.No} oluşturuldu (asıl senaryo: {asil.Ad}).", BildirimTuru.Olumlu);
            // The contract panel is queued on the dispatcher rather than opened inline, so it
            // opens after this callback has returned true.
            Dispatcher.InvokeAsync(() => Ac(sz.Id));
            return true;
        }, "Oluştur", null, Ui.Metin("Kalemler ve birim fiyatlar ihalenin asıl teklif senaryosundan kopyalanır. Bütün kalemlerin fiyatı girilmiş olmalıdır.", 11.5, "Metin3"));
    }

    internal void Ac(int id)
    {
        // Reloads the full contract list and takes the matching id, so the panel always shows
        // stored values rather than a stale row object.
        var sz = H.Sozlesmeler().First(x => x.Id == id);
        var icerik = new StackPanel();

        // Sözleşme bilgileri
        bool yazar = Yazabilir("ihale", "hakedis.yaz");
        // Coefficients and base indices are stored as serialized text; Katsayilar parses them into
        // key/value pairs and EndeksYaz turns them into the editable "a=0,30; b1=0,20" form.
        var f = new Form()
            .Metin("ad", "İş", sz.Ad, true, "", true)
            .Metin("idare", "İdare", sz.Idare, false, "", false)
            .Tarih("tarih", "Sözleşme tarihi", sz.SozlesmeTarihi)
            .Miktar("kdv", "KDV oranı (%)", sz.KdvOrani)
            .Para("avans", "Avans", sz.AvansKurus)
            .Miktar("avansm", "Avans mahsup oranı (%)", sz.AvansMahsupOrani)
            .Miktar("teminat", "Teminat kesintisi (%)", sz.TeminatKesintiOrani)
            .Miktar("diger", "Diğer kesinti (%)", sz.DigerKesintiOrani, false, "ör. damga / stopaj — sözleşmenize göre")
            .Onay("ff", "Sözleşmede fiyat farkı hükmü var", sz.FiyatFarkiVar)
            .Metin("ffk", "Fiyat farkı katsayıları", IhaleOrtak.EndeksYaz(HakedisServisi.Katsayilar(sz.FfKatsayilar)), false, "ör. a=0,30; b1=0,20; b2=0,30; c=0,20 (toplam 1)", true)
            .Metin("fft", "Temel (o) endeksler", IhaleOrtak.EndeksYaz(HakedisServisi.Katsayilar(sz.FfTemel)), false, "ör. a=100; b1=200; b2=300; c=400", true)
            .Miktar("ffb", "B katsayısı", sz.FfB);
        icerik.Children.Add(IhaleOrtak.Not("Fiyat farkı yalnız sözleşmede hükmü varsa ve katsayılar sözleşme / ihale dokümanından girildiyse hesaplanır. Formül: F = An × B × (Pn − 1); Pn = Σ katsayı × (güncel endeks / temel endeks). Endeksleri TÜİK'ten siz girersiniz; program endeks indirmez."));
        icerik.Children.Add(f.Ciz(2));
        if (yazar)
        {
            var k = Ui.Dugme("Sözleşmeyi kaydet", () =>
            {
                // Every field is copied back from the form, so saving overwrites all contract
                // terms at once.
                sz.Ad = f.Metin("ad")!; sz.Idare = f.Metin("idare")!; sz.SozlesmeTarihi = f.Tarih("tarih"); sz.KdvOrani = f.Miktar("kdv");
                sz.AvansKurus = f.Para("avans"); sz.AvansMahsupOrani = f.Miktar("avansm");
                sz.TeminatKesintiOrani = f.Miktar("teminat"); sz.DigerKesintiOrani = f.Miktar("diger");
                sz.FiyatFarkiVar = f.Onay("ff");
                // Endeksler parses the typed "key=value; …" text and JsonYaz serializes the
                // result, mirroring how the form was filled.
                sz.FfKatsayilar = IhaleOrtak.JsonYaz(IhaleOrtak.Endeksler(f.Metin("ffk")));
                sz.FfTemel = IhaleOrtak.JsonYaz(IhaleOrtak.Endeksler(f.Metin("fft")));
                sz.FfB = f.Miktar("ffb");
                H.Kaydet(sz);
                Bildirim.Goster("Sözleşme kaydedildi.", BildirimTuru.Olumlu);
                // Reopening rebuilds the panel from the service, so what is shown is what was
                // actually saved.
                Ac(id);
            }, "BirincilDugme");
            k.HorizontalAlignment = HorizontalAlignment.Left;
            icerik.Children.Add(k);
        }

        // Hakedişler
        icerik.Children.Add(Ui.Stil("Hakedişler", "BolumBaslik"));
        // Kept in hl because both the table and the "new payment" button use it.
        var hl = H.Hakedisler(id);
        var t = new Tablo()
            .Kolon<Hakedis>("No", x => x.No + (x.Revizyon > 0 ? " / R" + x.Revizyon : ""), KolonTuru.Metin, 0.5)
            .Kolon<Hakedis>("Dönem", x => Tarih.Yaz(x.DonemBas) + " – " + Tarih.Yaz(x.DonemBit), KolonTuru.Metin, 1.4)
            .Kolon<Hakedis>("Durum", x => x.Durum switch { HakedisDurumu.Taslak => "Taslak", HakedisDurumu.Onaylandi => "Onaylandı", _ => "Geçersiz (revize edildi)" }, KolonTuru.Rozet, 1,
                x => x.Durum == HakedisDurumu.Onaylandi ? "#183FBF7F" : x.Durum == HakedisDurumu.Taslak ? "#22F0782F" : null)
            .Kolon<Hakedis>("Fiyat farkı", x => x.FiyatFarkiKurus, KolonTuru.Para);
        t.Doldur(hl);
        t.Acildi += o => HakedisAc((Hakedis)o);
        t.Grid.MaxHeight = 220;
        icerik.Children.Add(t.Grid);

        var alt = new List<Button>();
        if (yazar) alt.Add(Ui.Dugme("+ Yeni hakediş", () =>
        {
            // Only approved payments count here; drafts are ignored when choosing the last period.
            var son = hl.Where(x => x.Durum == HakedisDurumu.Onaylandi).OrderByDescending(x => x.DonemBit).FirstOrDefault();
            // The new period starts the day after the latest approved period's end, else on the
            // contract date, else today.
            var bas = son != null ? son.DonemBit.AddDays(1) : (sz.SozlesmeTarihi ?? Bugun);
            // The period covers one month: a start of 1 April gives 1 May minus one day, which is
            // 30 April.
            var bit = bas.AddMonths(1).AddDays(-1);
            var h = H.Yeni(id, bas, bit);
            Bildirim.Goster($"{h.No} nolu hakediş taslağı açıldı.", BildirimTuru.Olumlu);
            HakedisAc(h);
        }, "BirincilDugme"));
        // The width is set before PanelAc so the panel opens at 820.
        PanelGenislik = 820;
        PanelAc(sz.No + " · " + sz.Ad, icerik, alt.ToArray());
    }

    /// <summary>Bir hakedişin ayrıntısı: bu dönem iş, kesintiler, ödenecek tutar; düzenleme, onay, revizyon, dışa aktarma.</summary>
    private void HakedisAc(Hakedis h)
    {
        // Hesapla returns the contract, the item rows and all totals together; the whole panel is
        // built from this one result.
        var hs = H.Hesapla(h.Id);
        var sz = hs.Sozlesme;
        // yazar needs both draft state and write permission, so approved or revised payments are
        // read-only here.
        bool taslak = h.Durum == HakedisDurumu.Taslak, yazar = taslak && Yazabilir("ihale", "hakedis.yaz");
        var icerik = new StackPanel();

        var t = new Tablo()
            .Kolon<HakedisKalemSatir>("Poz no", x => x.Kalem.PozNo)
            .Kolon<HakedisKalemSatir>("Açıklama", x => x.Kalem.Aciklama, KolonTuru.Metin, 2)
            .Kolon<HakedisKalemSatir>("Birim", x => x.Kalem.Birim, KolonTuru.Metin, 0.4)
            .Kolon<HakedisKalemSatir>("Sözleşme", x => x.Kalem.SozlesmeMiktari, KolonTuru.Miktar)
            .Kolon<HakedisKalemSatir>("Önceki", x => x.Onceki, KolonTuru.Miktar)
            .Kolon<HakedisKalemSatir>("Bu dönem", x => x.BuDonem, KolonTuru.Miktar, 1, x => x.BuDonem > 0 ? "#22F0782F" : null)
            .Kolon<HakedisKalemSatir>("Kümülatif", x => x.Kumulatif, KolonTuru.Miktar, 1, x => x.SozlesmeAsimi ? "#22EF5F57" : null)
            .Kolon<HakedisKalemSatir>("Bu dönem tutar", x => x.BuDonemTutar, KolonTuru.Para);
        t.Doldur(hs.Satirlar);
        t.Grid.MaxHeight = 300;
        // The quantity editor is attached only when yazar is true, so double-clicking a read-only
        // row does nothing.
        if (yazar) t.Acildi += o =>
        {
            var k = (HakedisKalemSatir)o;
            var giris = Ui.Sor("Bu dönem miktarı", $"{k.Kalem.PozNo} {k.Kalem.Aciklama}\nÖnceki: {Miktar.Yaz(k.Onceki)} {k.Kalem.Birim} · sözleşme: {Miktar.Yaz(k.Kalem.SozlesmeMiktari)}", Miktar.Yaz(k.BuDonem));
            if (giris == null) return;
            // Dots are removed as thousands separators and the comma becomes the decimal point
            // before invariant parsing: "1.234,5" becomes "1234.5", which gives 1234.5. Text that
            // does not parse raises IsKuraliHatasi.
            if (!decimal.TryParse(giris.Replace(".", "").Replace(',', '.'), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out decimal m)) throw new IsKuraliHatasi("Miktarı sayı olarak yazın.");
            H.MiktarYaz(h.Id, k.Kalem.Id, m);
            // Recalculates after the write and reopens with the refreshed Hakedis, so every total
            // reflects the new quantity.
            HakedisAc(H.Hesapla(h.Id).Hakedis);
        };
        icerik.Children.Add(Ui.Metin(yazar ? "Bu dönem miktarını girmek için satırı çift tıklayın." : "Onaylanmış hakediş değiştirilemez. Düzeltme için \"Revize et\" kullanın.", 12, "Metin3"));
        icerik.Children.Add(t.Grid);

        // Özet kartlar
        var w = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Local helper that formats an amount with Para.Yaz, fixes the card width at 180 and adds
        // the card to the wrap panel.
        void Kart(string b, long d, string a = "", string ton = "normal")
        {
            var c = KartUret.Sayi(b, Para.Yaz(d), a, ton);
            c.Width = 180; w.Children.Add(c);
        }
        Kart("Bu dönem iş", hs.BuDonemTutar, "önceki " + Para.Yaz(hs.OncekiToplam));
        Kart("Kümülatif", hs.KumulatifTutar);
        Kart("Fiyat farkı", hs.FiyatFarki, sz.FiyatFarkiVar ? "" : "sözleşmede yok");
        Kart("KDV matrahı", hs.KdvMatrah);
        Kart("KDV", hs.Kdv, "%" + sz.KdvOrani);
        // Deductions are passed negated so the cards show them as minus amounts.
        Kart("Avans mahsubu", -hs.AvansMahsup);
        Kart("Teminat kesintisi", -hs.TeminatKesinti);
        Kart("Diğer kesinti", -hs.DigerKesinti);
        // A negative payable amount is shown in the error tone.
        Kart("Ödenecek", hs.Odenecek, "", hs.Odenecek < 0 ? "hata" : "olumlu");
        icerik.Children.Add(w);
        // Notes containing "aşıyor" are shown as warnings and all other notes as information.
        foreach (var a in hs.Aciklamalar) icerik.Children.Add(Ui.Uyari(a, a.Contains("aşıyor") ? "uyari" : "bilgi"));
        if (h.FfAciklama != "")
        {
            icerik.Children.Add(Ui.Stil("Fiyat farkı hesabı", "BolumBaslik"));
            icerik.Children.Add(Ui.Metin(h.FfAciklama, 12, "Metin2"));
        }
        icerik.Children.Add(Ui.Metin("Hesaplar sözleşmede girdiğiniz oranlarla yapılır; resmî hakediş raporu yerine geçmez. Kesinti ve vergi oranlarını sözleşmenize göre kontrol edin.", 11.5, "Metin3"));

        var alt = new List<Button>();
        // Offered only on writable drafts of contracts that have a price-difference clause.
        if (yazar && sz.FiyatFarkiVar) alt.Add(Ui.Dugme("Fiyat farkı hesapla…", () =>
        {
            var mevcut = HakedisServisi.Katsayilar(h.FfEndeksler);
            // Defaults to the indices already stored on this payment, otherwise to the contract's
            // coefficient keys with blank values, such as "a=; b1=".
            var giris = Ui.Sor("Güncel (n) endeksler", "Hakediş dönemine ait güncel endeksleri girin (TÜİK). Biçim: a=110; b1=210; …",
                mevcut.Count > 0 ? IhaleOrtak.EndeksYaz(mevcut) : string.Join("; ", HakedisServisi.Katsayilar(sz.FfKatsayilar).Keys.Select(k => k + "=")));
            if (giris == null) return;
            long f = H.FiyatFarkiHesapla(h.Id, IhaleOrtak.Endeksler(giris));
            Bildirim.Goster("Fiyat farkı: " + Para.Yaz(f), BildirimTuru.Olumlu);
            // Reloads the payment from the service instead of reusing h, so its stored
            // price-difference text appears.
            HakedisAc(H.Hakedisler(sz.Id).First(x => x.Id == h.Id));
        }));
        // Approval needs the separate "hakedis.onay" permission in addition to draft state;
        // afterwards the contract panel is shown so the list updates.
        if (taslak && Yazabilir("ihale", "hakedis.onay")) alt.Add(Ui.Dugme("Onayla", () =>
        {
            if (!Ui.Onayla("Hakediş onayı", "Onaylanan hakediş değiştirilemez; sonraki düzeltmeler revizyonla yapılır. Onaylansın mı?", "Onayla")) return;
            H.Onayla(h.Id);
            Bildirim.Goster("Hakediş onaylandı.", BildirimTuru.Olumlu);
            Ac(sz.Id);
        }, "BirincilDugme"));
        // yazar already implies a draft, and deleting returns to the contract panel.
        if (taslak && yazar) alt.Add(Ui.Dugme("Taslağı sil", () =>
        {
            if (Ui.Onayla("Taslak", "Taslak hakediş silinsin mi?", "Sil", true)) { H.TaslakSil(h.Id); Ac(sz.Id); }
        }));
        // Checks the write permission directly because yazar is false for approved payments;
        // H.Revize returns the new draft, which is opened at once.
        if (h.Durum == HakedisDurumu.Onaylandi && Yazabilir("ihale", "hakedis.yaz")) alt.Add(Ui.Dugme("Revize et", () =>
        {
            if (!Ui.Onayla("Revizyon", "Bu hakedişin revizyon taslağı açılacak. Mevcut onaylı kayıt geçmişte kalır.", "Revize et")) return;
            HakedisAc(H.Revize(h.Id));
        }));
        // Both export buttons build the same report and differ only in the format passed to
        // Kaydet.
        if (Var("disa.aktar"))
        {
            alt.Add(Ui.Dugme("PDF", () => Kaydet(Rapor(hs), "pdf")));
            alt.Add(Ui.Dugme("Excel", () => Kaydet(Rapor(hs), "xlsx")));
        }
        // Rebuilds the contract panel, which also refreshes its payment list.
        alt.Add(Ui.Dugme("← Sözleşme", () => Ac(sz.Id)));
        PanelGenislik = 900;
        PanelAc($"{sz.No} · Hakediş {h.No}{(h.Revizyon > 0 ? " / R" + h.Revizyon : "")}", icerik, alt.ToArray());
    }

    /// <summary>
    /// Builds an export table from the computed result, with the totals and deductions summarised
    /// in Not and only "Bu dönem tutar" marked as summed.
    /// </summary>
    private static RaporTablo Rapor(HakedisHesabi hs)
    {
        var h = hs.Hakedis; var sz = hs.Sozlesme;
        var r = new RaporTablo
        {
            Baslik = $"Hakediş {h.No}" + (h.Revizyon > 0 ? " / R" + h.Revizyon : "") + " — " + sz.Ad,
            AltBaslik = $"{sz.Idare} · dönem {Tarih.Yaz(h.DonemBas)} – {Tarih.Yaz(h.DonemBit)} · {(h.Durum == HakedisDurumu.Onaylandi ? "onaylı" : "TASLAK")}",
            Yatay = true,
            Sutunlar =
            [
                new("Poz no"), new("Açıklama", SutunTuru.Metin, 3), new("Birim"),
                new("Sözleşme", SutunTuru.Miktar), new("Önceki", SutunTuru.Miktar), new("Bu dönem", SutunTuru.Miktar), new("Kümülatif", SutunTuru.Miktar),
                new("B. fiyat", SutunTuru.Para), new("Bu dönem tutar", SutunTuru.Para, Toplanir: true),
            ],
            Not = $"Bu dönem iş {Para.Yaz(hs.BuDonemTutar)} · fiyat farkı {Para.Yaz(hs.FiyatFarki)} · KDV {Para.Yaz(hs.Kdv)} · avans mahsubu {Para.Yaz(hs.AvansMahsup)} · teminat {Para.Yaz(hs.TeminatKesinti)} · diğer {Para.Yaz(hs.DigerKesinti)} · ÖDENECEK {Para.Yaz(hs.Odenecek)}. "
                    + (h.FfAciklama != "" ? "Fiyat farkı: " + h.FfAciklama + " " : "")
                    + "Bilgi amaçlıdır; resmî hakediş raporu yerine geçmez.",
        };
        // Values are added in the same order as Sutunlar, nine per row; changing either list means
        // changing the other.
        foreach (var k in hs.Satirlar) r.Satirlar.Add([k.Kalem.PozNo, k.Kalem.Aciklama, k.Kalem.Birim, k.Kalem.SozlesmeMiktari, k.Onceki, k.BuDonem, k.Kumulatif, k.Kalem.BirimFiyatKurus, k.BuDonemTutar]);
        return r;
    }
}
