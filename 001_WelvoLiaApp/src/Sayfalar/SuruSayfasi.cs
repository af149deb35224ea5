/*
 * A WPF page for the herd. It lists animals with their expected birth and drug-withdrawal dates,
 * opens a detail panel for each animal, and offers forms for animal records, events, milk
 * recording or delivery, feed use and expected births. Yenile rebuilds two id-keyed date
 * dictionaries from the service, then the summary line, then the table rows. The column getters
 * and Ac read those dictionaries, so they show what the last Yenile loaded. Write actions are
 * offered only when HYaz passes, and each save goes through a FormPaneli callback.
 */
namespace WelvoLia.App.Sayfalar;

using System.Windows;
using System.Windows.Controls;
using Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

public sealed class SuruSayfasi : Sayfa
{
    /// <summary>
    /// Flipped by the "Çıkanlar da" action and passed to Liste on each refresh. It starts false.
    /// </summary>
    private bool _hepsi;
    private readonly Tablo _t = new();
    private readonly System.Windows.Controls.TextBlock _ozet = Ui.Metin("", 12, "Metin3", null, true);
    /// <summary>
    /// Maps animal id to the date its withdrawal period ends. It is replaced on every Yenile and
    /// read by the Arınma column, that column's highlight and Ac. Before the first Yenile it is
    /// empty, so the column shows nothing.
    /// </summary>
    private Dictionary<int, System.DateOnly> _arinma = new();
    /// <summary>
    /// Maps animal id to its expected birth date, filled and read the same way as _arinma.
    /// </summary>
    private Dictionary<int, System.DateOnly> _dogum = new();

    public SuruSayfasi() : base("Sürü", "Küpe numaralı hayvan kaydı, olaylar (tohumlama, gebelik, doğum, aşı, tedavi, tartım), beklenen doğum, ilaç arınma süresi, süt kaydı ve teslimi.") { }

    /// <summary>
    /// Builds a new service on every access, so methods that make several calls keep one instance
    /// in a local variable.
    /// </summary>
    private HayvanServisi S => new(Db, O);
    private bool HYaz => Yazabilir("hayvan", "hayvan.yaz");

    protected override void Kur()
    {
        // The getters look the dictionaries up when the table fills. The Arınma column also gets a
        // tinted background for any animal that has an entry.
        _t.Kolon<Hayvan>("Küpe", x => x.KupeNo, KolonTuru.Metin, 1)
            .Kolon<Hayvan>("Ad", x => x.Ad, KolonTuru.Metin, 1)
            .Kolon<Hayvan>("Tür", x => x.Tur, KolonTuru.Metin, .7)
            .Kolon<Hayvan>("Irk", x => x.Irk, KolonTuru.Metin, 1)
            .Kolon<Hayvan>("Cinsiyet", x => x.Disi ? "Dişi" : "Erkek", KolonTuru.Metin, .6)
            .Kolon<Hayvan>("Doğum", x => x.DogumTarihi, KolonTuru.Tarih)
            .Kolon<Hayvan>("Bölme", x => x.Bolme, KolonTuru.Metin, .7)
            .Kolon<Hayvan>("Beklenen doğum", x => _dogum.TryGetValue(x.Id, out var d) ? d : null, KolonTuru.Tarih)
            .Kolon<Hayvan>("Arınma", x => _arinma.TryGetValue(x.Id, out var d) ? d : null, KolonTuru.Tarih, 1, x => _arinma.ContainsKey(x.Id) ? "#33EF5F57" : null)
            .Kolon<Hayvan>("Durum", x => HayvanServisi.DurumAd(x.Durum), KolonTuru.Rozet);
        // The cast holds because the table is only filled from Liste, which yields Hayvan rows.
        _t.Acildi += o => Ac((Hayvan)o);
        // Adding animals and recording milk need write permission. The remaining actions are
        // read-only and always shown.
        if (HYaz)
        {
            Eylem("+ Hayvan", () => Formu(new Hayvan { Tur = "Sığır" }), "BirincilDugme");
            Eylem("Süt", Sut);
        }
        Eylem("Beklenen doğumlar", Dogumlar);
        Eylem("Yem", Yem);
        Eylem("Çıkanlar da", () => { _hepsi = !_hepsi; Yenile(); });
        Icerik(ListeDuzeni(_t, _ozet));
    }

    public override void Yenile()
    {
        var s = S;
        // ToDictionary throws if the service returns the same animal twice, so each list must hold
        // at most one entry per animal.
        _arinma = s.Arinmadakiler().ToDictionary(x => x.Hayvan.Id, x => x.Bitis);
        _dogum = s.BeklenenDogumlar().ToDictionary(x => x.Hayvan.Id, x => x.Beklenen);
        var o = s.Ozet();
        // With Toplam 12 and TureGore {Sığır: 10, Koyun: 2}, the text starts "12 baş (10 sığır, 2
        // koyun)". The withdrawal part is appended only when ArinmadaOlan is above zero.
        _ozet.Text = $"{o.Toplam} baş ({string.Join(", ", o.TureGore.Select(x => $"{x.Value} {x.Key.ToLowerInvariant()}"))}) · {o.Disi} dişi / {o.Erkek} erkek · {o.Gebe} gebe · {o.Sagmal} sağmal · son 7 gün {Miktar.Yaz(o.Son7GunSut)} lt süt" + (o.ArinmadaOlan > 0 ? $" · {o.ArinmadaOlan} hayvan arınmada" : "");
        // Rows are filled after both dictionaries are reassigned, so their cells read the new
        // dates.
        _t.Doldur(s.Liste(_hepsi));
    }

    public override void Yeni()
    {
        // Opens the same blank form as the "+ Hayvan" action, under the same permission check.
        if (HYaz) Formu(new Hayvan { Tur = "Sığır" });
    }

    private void Formu(Hayvan h)
    {
        // Mother candidates are the females from S.Liste(), called with its default argument,
        // excluding the animal being edited so it cannot be its own mother.
        var anneler = S.Liste().Where(x => x.Disi && x.Id != h.Id).Select(x => new Secenek(x.Id, (x.KupeNo + " " + x.Ad).Trim())).ToList();
        var f = new Form()
            .Metin("kupe", "Küpe no", h.KupeNo, true)
            .Metin("ad", "Ad", h.Ad)
            .Secim("tur", "Tür", HayvanServisi.Turler.Select(x => new Secenek(x, x)), h.Tur, true)
            .Metin("irk", "Irk", h.Irk)
            .Secim("cins", "Cinsiyet", [new Secenek(true, "Dişi"), new Secenek(false, "Erkek")], h.Disi, true)
            .Tarih("dogum", "Doğum tarihi", h.DogumTarihi)
            .Secim("anne", "Anne", anneler, h.AnneId, false, true, "", true)
            .Metin("bolme", "Bölme / ağıl", h.Bolme)
            .Para("alis", "Alış bedeli", h.AlisKurus == 0 ? null : h.AlisKurus)
            .CokSatir("not", "Not", h.Not);
        // The title is "Yeni hayvan" when Id is 0, otherwise the ear tag. The saved object carries
        // the same Id, so an edit targets the existing record.
        FormPaneli(h.Id == 0 ? "Yeni hayvan" : h.KupeNo, f, () =>
        {
            // The message uses the ear tag of the Hayvan that Kaydet returns, not the form text.
            Bildirim.Goster(S.Kaydet(new Hayvan
            {
                Id = h.Id, KupeNo = f.Metin("kupe"), Ad = f.Metin("ad"), Tur = f.SeciliMetin("tur"), Irk = f.Metin("irk"), Disi = f.Secili<bool>("cins"),
                DogumTarihi = f.Tarih("dogum"), AnneId = f.SeciliId("anne"), Bolme = f.Metin("bolme"), AlisKurus = f.Para("alis"), Not = f.Metin("not")
            }).KupeNo + " kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Ac(Hayvan h)
    {
        var s = S;
        var govde = Ui.Dikey(
            Ui.Metin($"{h.KupeNo} {h.Ad} · {h.Tur} {h.Irk} · {(h.Disi ? "dişi" : "erkek")}", 14, "Metin", FontWeights.SemiBold),
            Ui.Metin(
                (h.DogumTarihi is { } dt ? "Doğum " + Tarih.Yaz(dt) : "Doğum tarihi yok") + (h.Bolme != "" ? " · " + h.Bolme : "") + " · " + HayvanServisi.DurumAd(h.Durum) + (h.CikisTarihi is { } ct ? " (" + Tarih.Yaz(ct) + ")" : ""), 12.5, "Metin2"));
        // The birth and withdrawal lines come from the cached dictionaries, so they reflect the
        // last Yenile rather than a fresh query.
        if (_dogum.TryGetValue(h.Id, out var bd)) govde.Children.Add(Ui.Metin("Beklenen doğum (yaklaşık): " + Tarih.Yaz(bd), 13, "Metin"));
        if (_arinma.TryGetValue(h.Id, out var ar)) govde.Children.Add(Ui.Metin("İlaç arınma süresi " + Tarih.Yaz(ar) + " tarihine kadar: satış / kesim yok, sütü teslime katılmaz.", 13, "Metin"));
        govde.Children.Add(Ui.Metin("OLAYLAR", 11, "Metin3", FontWeights.SemiBold));
        // Each event line appends weight, description, withdrawal days and cost only when they are
        // present or above zero.
        foreach (var l in s.Olaylar(h.Id))
            govde.Children.Add(Ui.Metin(Tarih.Yaz(l.Tarih) + " · " + HayvanServisi.OlayAd(l.Tur) + (l.Deger is { } v ? " · " + Miktar.Yaz(v) + " kg" : "") + (l.Aciklama != "" ? " · " + l.Aciklama : "") + (l.ArinmaGun > 0 ? $" · arınma {l.ArinmaGun} gün" : "") + (l.MaliyetKurus > 0 ? " · " + Para.Yaz(l.MaliyetKurus) : ""), 12, "Metin2"));
        var dugmeler = new List<Button>();
        // Adding events, editing and removing from the herd are offered only for active animals
        // and only with write permission.
        if (HYaz && h.Durum == HayvanDurumu.Aktif)
        {
            dugmeler.Add(Ui.Dugme("+ Olay", () => OlayFormu(h), "BirincilDugme"));
            dugmeler.Add(Ui.Dugme("Düzenle", () => Formu(h)));
            dugmeler.Add(Ui.Dugme("Satış / çıkış", () =>
            {
                // Every status except Aktif is listed as a reason, with Satildi as the default.
                // The VAT field defaults to 1.
                var f = new Form()
                    .Secim("tur", "Neden", Enum.GetValues<HayvanDurumu>().Where(x => x != HayvanDurumu.Aktif).Select(x => new Secenek(x, HayvanServisi.DurumAd(x))), HayvanDurumu.Satildi)
                    .Tarih("t", "Tarih", O.Saat.Bugun, true).Secim("cari", "Alıcı / hedef", HizmetOrtak.Cariler(), null, false, true)
                    .Para("bedel", "Satış bedeli", null, false, "TL").Sayi("kdv", "KDV %", 1, true).Metin("acik", "Açıklama");
                FormPaneli("Sürüden çıkar · " + h.KupeNo, f, () =>
                {
                    // A blank VAT value falls back to 1. The call reuses the service instance
                    // captured when the panel opened.
                    s.Cikar(h.Id, f.Secili<HayvanDurumu>("tur"), f.TarihZorunlu("t"), f.SeciliId("cari"), f.Para("bedel"), f.Sayi("kdv") ?? 1, f.Metin("acik"));
                    Bildirim.Goster(h.KupeNo + " sürüden çıktı.", BildirimTuru.Olumlu);
                    // Closes the detail panel, whose buttons were built while the animal was still
                    // active.
                    PanelKapat();
                    return true;
                });
            }));
        }
        // The width is set before PanelAc opens the panel.
        PanelGenislik = 620;
        // Exporting the animal card depends only on the "disa.aktar" permission, whatever the
        // animal's status.
        if (Var("disa.aktar"))
            dugmeler.Add(Ui.Dugme("Hayvan kartı…", () => BelgeAktar(() => new WelvoLia.Core.Cikti.SektorBelgeleri(Db, O).HayvanKarti(h.Id), "Hayvan kartı " + h.KupeNo, "pdf")));
        PanelAc(h.KupeNo, new System.Windows.Controls.ScrollViewer { Content = govde, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }, dugmeler.ToArray());
    }

    private void OlayFormu(Hayvan h)
    {
        // For a male, every event type up to and including Dogum in enum order is dropped, along
        // with GebelikPozitif; this depends on the female-only events keeping the lowest enum
        // values, so reordering HayvanOlayTuru changes what males are offered.
        var turler = Enum.GetValues<HayvanOlayTuru>().Where(x => h.Disi || !((int)x <= (int)HayvanOlayTuru.Dogum || x == HayvanOlayTuru.GebelikPozitif));
        // The default event is Tohumlama for females and Tartim for males, which stays in the male
        // list.
        var f = new Form()
            .Secim("tur", "Olay", turler.Select(x => new Secenek(x, HayvanServisi.OlayAd(x))), h.Disi ? HayvanOlayTuru.Tohumlama : HayvanOlayTuru.Tartim, true)
            .Tarih("t", "Tarih", O.Saat.Bugun, true)
            .Metin("acik", "Açıklama (aşı / ilaç adı, sperma, veteriner)")
            .Miktar("kg", "Ağırlık kg (tartım)")
            .Sayi("arinma", "İlaç arınma süresi, gün (tedavi)")
            .Para("maliyet", "Maliyet")
            .Metin("ykupe", "Yavru küpe no (doğum)")
            .Secim("ycins", "Yavru cinsiyeti", [new Secenek(true, "Dişi"), new Secenek(false, "Erkek")], true)
            .Miktar("ykg", "Yavru doğum ağırlığı kg");
        FormPaneli("Olay · " + h.KupeNo, f, () =>
        {
            var tur = f.Secili<HayvanOlayTuru>("tur");
            // An offspring record is built only for a Dogum event. For other events, both the
            // offspring and its birth weight are passed as null.
            var y = tur == HayvanOlayTuru.Dogum ? new Hayvan { KupeNo = f.Metin("ykupe"), Disi = f.Secili<bool>("ycins") } : null;
            // A blank withdrawal value is sent as 0 days.
            S.OlayEkle(h.Id, tur, f.TarihZorunlu("t"), f.Metin("acik"), f.MiktarBos("kg"), f.Sayi("arinma") ?? 0, f.Para("maliyet"), y, tur == HayvanOlayTuru.Dogum ? f.MiktarBos("ykg") : null);
            Bildirim.Goster(HayvanServisi.OlayAd(tur) + " kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Yem()
    {
        // The report runs from day 1 of the current month up to today. On the 17th, for example,
        // it covers days 1 to 17.
        var bas = new System.DateOnly(O.Saat.Bugun.Year, O.Saat.Bugun.Month, 1);
        var (satirlar, toplam, sut, lt) = S.YemRaporu(bas, O.Saat.Bugun);
        var t = new Tablo()
            .Kolon<YemOzet>("Bölme", x => x.Bolme, KolonTuru.Metin, 1.1)
            .Kolon<YemOzet>("Yem", x => x.Yem, KolonTuru.Metin, 1.4)
            .Kolon<YemOzet>("Kg", x => x.Kg, KolonTuru.Miktar)
            .Kolon<YemOzet>("Maliyet", x => x.Maliyet, KolonTuru.Para)
            .Kolon<YemOzet>("Ort. baş", x => x.OrtBas, KolonTuru.Sayi, .6)
            .Kolon<YemOzet>("Baş/gün kg", x => x.BasGunlukKg, KolonTuru.Miktar, .7);
        t.Doldur(satirlar);
        t.Grid.MaxHeight = 380;
        // The milk and cost-per-litre part appears only when YemRaporu returns a per-litre value.
        var ozet = $"Bu ay ({Tarih.Yaz(bas)} – {Tarih.Yaz(O.Saat.Bugun)}): yem maliyeti {Para.Yaz(toplam)}" + (lt is { } lp ? $" · süt {sut:N0} L · litre başına yem {Para.Yaz(lp)}" : "");
        PanelGenislik = 860;
        PanelAc("Yem tüketimi", Ui.Dikey(Ui.Metin(ozet, 13, "Metin", FontWeights.SemiBold), Ui.Bosluk(4), Ui.Metin("Stoktan yem seçilirse stoktan düşer, maliyet ortalama maliyettir. Baş sayısı kayıt anındaki aktif hayvan sayısıdır. Rasyon (besin değeri) hesabı yapılmaz.", 12, "Metin3"), Ui.Bosluk(6), t.Grid), HYaz ? [Ui.Dugme("+ Yem verildi", YemFormu, "BirincilDugme")] : []);
    }

    private void YemFormu()
    {
        // The pen list holds the distinct, non-empty pen names of the listed animals, in
        // alphabetical order.
        var bolmeler = S.Liste().Select(x => x.Bolme).Where(x => x != "").Distinct().OrderBy(x => x).Select(x => new Secenek(x, x)).ToList();
        // Stock products are loaded, without tracking, only when the "stok" module is open.
        // Otherwise the list is empty.
        var stokta = O.ModulAcik("stok") ? Db.Urunler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).Select(x => new Secenek(x.Id, x.Ad)).ToList() : [];
        var f = new Form()
            .Tarih("t", "Tarih", O.Saat.Bugun, true)
            .Secim("bolme", "Bölme (boş = bütün sürü)", bolmeler, null, false, true)
            .Miktar("kg", "Kg", null, true);
        if (stokta.Count > 0) f.Secim("urun", "Stoktaki yem", stokta, null, false, true, "seçilirse stoktan düşer", true);
        f.Metin("yem", "Yem adı (stokta değilse)", "", false, "ör. Süt yemi, yonca, silaj")
            .Para("mal", "Maliyet (stokta değilse)")
            .Metin("not", "Not");
        FormPaneli("Yem verildi", f, () =>
        {
            var y = S.YemVer(f.TarihZorunlu("t"), f.SeciliMetin("bolme"), f.Miktar("kg"), stokta.Count > 0 ? f.SeciliId("urun") : null, f.Metin("yem"), f.Para("mal"), f.Metin("not"));
            Bildirim.Goster($"{y.Kg:0.##} kg {y.Yem} · {y.BasSayisi} baş · {Para.Yaz(y.MaliyetKurus)}", BildirimTuru.Olumlu);
            // Queues Yem to reopen the feed panel with fresh figures once this callback has
            // returned.
            Dispatcher.BeginInvoke(Yem);
            return true;
        });
    }

    private void Sut()
    {
        // Only females are offered. An empty choice records the tank total, as the field hint
        // says.
        var hayvanlar = S.Liste().Where(x => x.Disi).Select(x => new Secenek(x.Id, (x.KupeNo + " " + x.Ad).Trim())).ToList();
        var f = new Form()
            .Tarih("t", "Tarih", O.Saat.Bugun, true)
            .Miktar("lt", "Litre", null, true)
            .Secim("hayvan", "Hayvan", hayvanlar, null, false, true, "Boş = tank toplamı", true)
            .Secim("sagim", "Sağım", new[] { "Gün", "Sabah", "Akşam" }.Select(x => new Secenek(x, x)), "Gün", true)
            .Secim("cari", "Teslim edilen (mandıra)", HizmetOrtak.Cariler(), null, false, true, "Seçilirse süt teslimi + satış belgesi", true)
            .Para("fiyat", "Litre fiyatı (KDV hariç, teslimde)")
            .Sayi("kdv", "KDV %", 1, true);
        FormPaneli("Süt kaydı / teslim", f, () =>
        {
            // When a customer is selected the entry is treated as a delivery, and the animal and
            // milking fields are ignored. Otherwise it becomes a plain milk record.
            if (f.SeciliId("cari") is { } cari)
            {
                var t = S.SutTeslimEt(f.TarihZorunlu("t"), cari, f.Miktar("lt"), f.Para("fiyat"), f.Sayi("kdv") ?? 1);
                // A non-empty warning from the service is shown for confirmation, but the delivery
                // is still reported as saved.
                if (t.Uyari != "") Ui.Onayla("Arınma uyarısı", t.Uyari, "Tamam", false);
                Bildirim.Goster(t.No + " teslim kaydedildi.", BildirimTuru.Olumlu);
            }
            else
            {
                // The animal id may be null here, which stands for the tank total.
                S.SutYaz(f.TarihZorunlu("t"), f.Miktar("lt"), f.SeciliId("hayvan"), f.SeciliMetin("sagim"));
                Bildirim.Goster("Süt kaydedildi.", BildirimTuru.Olumlu);
            }
            return true;
        });
    }

    private void Dogumlar()
    {
        var t = new Tablo()
            .Kolon<BeklenenDogum>("Küpe", x => x.Hayvan.KupeNo, KolonTuru.Metin)
            .Kolon<BeklenenDogum>("Ad", x => x.Hayvan.Ad, KolonTuru.Metin)
            .Kolon<BeklenenDogum>("Tohumlama", x => x.Tohumlama, KolonTuru.Tarih)
            .Kolon<BeklenenDogum>("Beklenen (yaklaşık)", x => x.Beklenen, KolonTuru.Tarih)
            .Kolon<BeklenenDogum>("Kalan gün", x => x.KalanGun, KolonTuru.Sayi)
            .Kolon<BeklenenDogum>("Gebelik", x => x.GebelikDogrulandi ? "doğrulandı" : "kontrol yok", KolonTuru.Rozet);
        // Rows come straight from the service, so this list does not depend on the cached _dogum
        // dictionary.
        t.Doldur(S.BeklenenDogumlar());
        PanelGenislik = 760;
        PanelAc("Beklenen doğumlar", t.Grid);
    }
}
