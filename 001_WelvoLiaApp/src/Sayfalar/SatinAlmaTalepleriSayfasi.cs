/*
 * Lists every unit's material purchase requests in one table, with a detail panel that moves a
 * request through its status workflow. Kur builds the columns, wires the open and checkbox events
 * and adds the actions. Write actions (new request, requests from critical stock, status buttons)
 * appear only with the "stok"/"stok.yaz" permission. Every access to S creates a fresh
 * SatinAlmaServisi over the page's Db and O. After a change, the code calls Yenile to reload the
 * rows from that service.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using static WelvoLia.App.Arayuz.Ui;

namespace WelvoLia.App.Sayfalar;

/// <summary>Satın alma talepleri — bütün birimlerin malzeme talepleri tek listede. Talep stok miktarını değiştirmez.</summary>
public sealed class SatinAlmaTalepleriSayfasi : Sayfa
{
    /// <summary>
    /// Holds TalepSatir rows only, filled by Yenile; the open handler casts to that type.
    /// </summary>
    private readonly Tablo _t = new();
    /// <summary>
    /// Its state is passed to Talepler on each reload; an unset (null) state counts as unchecked.
    /// </summary>
    private readonly CheckBox _hepsi = new() { Content = "Kapananları da göster", VerticalAlignment = VerticalAlignment.Center };

    public SatinAlmaTalepleriSayfasi() : base("Satın alma talepleri",
        "Bütün birimlerin malzeme talepleri tek listede. Talep stok miktarını değiştirmez; stok, alış belgesi ya da stok girişiyle artar.") { }

    /// <summary>
    /// A new service instance per access, so no state carries over between calls such as
    /// KritiktenTalep and Talepler.
    /// </summary>
    private SatinAlmaServisi S => new(Db, O);

    protected override void Kur()
    {
        // In the Durum badge, Onaylandi and SiparisVerildi fall to null in the colour switch and
        // get no tint from it.
        _t.Kolon<TalepSatir>("No", x => x.Talep.No, genislik: .8)
          .Kolon<TalepSatir>("Ürün", x => x.Urun, genislik: 2)
          .Kolon<TalepSatir>("Miktar", x => Miktar.Yaz(x.Talep.Miktar) + " " + x.Birim)
          .Kolon<TalepSatir>("Kaynak", x => x.Talep.Kaynak, genislik: 1.2)
          .Kolon<TalepSatir>("İhtiyaç", x => x.Talep.IhtiyacTarihi, KolonTuru.Tarih)
          .Kolon<TalepSatir>("Tedarikçi", x => x.Tedarikci, genislik: 1.2)
          .Kolon<TalepSatir>("Durum", x => SatinAlmaServisi.DurumAd(x.Talep.Durum), KolonTuru.Rozet, genislik: .9,
                renk: x => x.Talep.Durum switch
                {
                    TalepDurumu.Bekliyor     => "#33E8B339",
                    TalepDurumu.TeslimAlindi => "#223FBF7F",
                    TalepDurumu.Reddedildi or TalepDurumu.Iptal => "#22808080",
                    _                        => null,
                })
          .Kolon<TalepSatir>("Talep eden", x => x.Talep.TalepEden);

        // Opening a row shows its detail panel; the cast relies on the table holding only
        // TalepSatir rows.
        _t.Acildi += o => Ac((TalepSatir)o);
        // Toggling the checkbox reloads at once, so the filter and list never disagree.
        _hepsi.Click += (_, _) => Yenile();

        // Export actions further down are added whatever this check returns.
        if (Yazabilir("stok", "stok.yaz"))
        {
            Eylem("+ Talep", Yeni, "BirincilDugme");
            Eylem("Kritik stoktan talep oluştur", () =>
            {
                // n is the number of requests opened: 0 shows a warning, 3 shows "3 talep açıldı."
                // as a success.
                var n = S.KritiktenTalep();
                Bildirim.Goster(n == 0 ? "Talep gerektiren kritik stok yok (ya da hepsinin açık talebi var)." : $"{n} talep açıldı.",
                    n == 0 ? BildirimTuru.Uyari : BildirimTuru.Olumlu);
                Yenile();
            });
        }
        DisaAktarEylemleri(k => _t.RaporTablosu("Satın alma talepleri", "", k), _t);

        Icerik(ListeDuzeni(_t, _hepsi));
    }

    public override void Yenile() => _t.Doldur(S.Talepler(_hepsi.IsChecked == true));

    public override void Yeni()
    {
        // As a public override, Yeni can be reached other than through the button, so the
        // permission is checked again.
        if (!Yazabilir("stok", "stok.yaz")) return;
        // Only active products, by name; ToList runs the query before the label text is built in
        // memory.
        var ur = Db.Urunler.AsNoTracking().Where(u => u.Aktif).OrderBy(u => u.Ad).ToList()
            .Select(u => new Secenek(u.Id, $"{u.Kod} · {u.Ad} ({u.Birim})")).ToList();
        var dpK = Db.Depolar.AsNoTracking().OrderBy(d => d.Ad).ToList().Select(d => new Secenek(d.Id, d.Ad)).ToList();
        var f = new Form()
            .Secim("urun", "Ürün", ur, null, true, true, "", true, false)
            .Miktar("miktar", "Miktar", zorunlu: true)
            .Secim("depo", "Teslim deposu", dpK, null, false, true, "", false, false)
            .Tarih("ihtiyac", "İhtiyaç tarihi", zorunlu: true)
            .CokSatir("not", "Not");
        FormPaneli("Yeni satın alma talebi", f, () =>
        {
            // The product id is dereferenced with ! while the depot id may stay null, so the form
            // must not submit without a product.
            S.TalepAc(f.SeciliId("urun")!.Value, f.Miktar("miktar"), f.SeciliId("depo"), f.Tarih("ihtiyac"), f.Metin("not"));
            Bildirim.Goster("Talep açıldı; onay bekliyor.", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Ac(TalepSatir x)
    {
        var t = x.Talep;
        var f = new Form()
            .SaltOkunur("Ürün", $"{x.Urun} · {Miktar.Yaz(t.Miktar)} {x.Birim}")
            .SaltOkunur("Kaynak", t.Kaynak)
            .SaltOkunur("Durum", SatinAlmaServisi.DurumAd(t.Durum))
            .SaltOkunur("Talep eden", t.TalepEden + " · " + Tarih.Yaz(t.Zaman))
            .SaltOkunur("Onaylayan", t.Onaylayan == "" ? "—" : t.Onaylayan)
            .SaltOkunur("Not", t.Not, genis: true);

        // Collects the panel's buttons, which depend on the user's rights and the request's
        // current status.
        var d = new List<Button>();
        if (Yazabilir("stok", "stok.yaz"))
        {
            // Each target status gets a button. SiparisVerildi asks for a supplier and
            // TeslimAlindi for an optional purchase document. Any other status is applied at once.
            void durumDugmesi(TalepDurumu y, string ad, string stil = "")
                => d.Add(Dugme(ad, () =>
                {
                    if (y == TalepDurumu.SiparisVerildi)
                    {
                        // Suppliers are active accounts of any type except customer; the request's
                        // current supplier is preselected.
                        var tedK = Db.Cariler.AsNoTracking().Where(c => c.Aktif && c.Tur != CariTuru.Musteri).OrderBy(c => c.Ad).ToList()
                            .Select(c => new Secenek(c.Id, c.Ad)).ToList();
                        var ff = new Form().Secim("ted", "Tedarikçi", tedK, t.TedarikciCariId, true, true, "", true, false);
                        FormPaneli("Sipariş verildi", ff, () => { S.DurumDegistir(t.Id, y, tedarikciId: ff.SeciliId("ted")); Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu); Yenile(); return true; });
                    }
                    else if (y == TalepDurumu.TeslimAlindi)
                    {
                        // Stokun artması alış belgesi ya da stok girişiyle olur.
                        var bk = Db.Belgeler.AsNoTracking()
                            .Where(b => b.Tur == BelgeTuru.Alis && b.Durum == BelgeDurumu.Kesin).OrderByDescending(b => b.Tarih).Take(200).ToList()
                            .Select(b => new Secenek(b.Id, b.No + " · " + Tarih.Yaz(b.Tarih))).ToList();
                        var ff = new Form().Secim("belge", "Alış belgesi (isteğe bağlı)", bk, null, false, true, "", false, false);
                        FormPaneli("Teslim alındı", ff, () =>
                        {
                            S.DurumDegistir(t.Id, y, belgeId: ff.SeciliId("belge"));
                            Bildirim.Goster("Kaydedildi. Stok, alış belgesi ya da stok girişiyle artar.", BildirimTuru.Olumlu);
                            Yenile();
                            return true;
                        }, "Kaydet", Ui.Metin("Malzeme stoğa alış belgesiyle (stoklu kalem) ya da Stok hareketleri › Giriş ile alınır; bu işlem stoğu tek başına değiştirmez.", 12, "Metin3", null, true));
                    }
                    else
                    {
                        // Only reject and cancel ask for a reason. A null answer ends here with no
                        // status change, and approval passes an empty note.
                        var neden = y is TalepDurumu.Reddedildi or TalepDurumu.Iptal ? Ui.Sor(ad, "Neden:") : "";
                        if (neden is null) return;
                        S.DurumDegistir(t.Id, y, not: neden);
                        Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
                        // The open panel shows the old status, so it is closed before the list
                        // reloads.
                        PanelKapat();
                        Yenile();
                    }
                }, stil));

            // Bekliyor can go to approved, rejected or cancelled. Onaylandi can go to ordered or
            // cancelled, and SiparisVerildi to received or cancelled. Other statuses get no status
            // buttons.
            switch (t.Durum)
            {
                case TalepDurumu.Bekliyor:    durumDugmesi(TalepDurumu.Onaylandi, "Onayla", "BirincilDugme"); durumDugmesi(TalepDurumu.Reddedildi, "Reddet", "HayaletDugme"); durumDugmesi(TalepDurumu.Iptal, "İptal", "HayaletDugme"); break;
                case TalepDurumu.Onaylandi:   durumDugmesi(TalepDurumu.SiparisVerildi, "Sipariş verildi", "BirincilDugme"); durumDugmesi(TalepDurumu.Iptal, "İptal", "HayaletDugme"); break;
                case TalepDurumu.SiparisVerildi: durumDugmesi(TalepDurumu.TeslimAlindi, "Teslim alındı", "BirincilDugme"); durumDugmesi(TalepDurumu.Iptal, "İptal", "HayaletDugme"); break;
            }
        }
        // The PDF form button needs only the export right, not write access.
        if (Var("disa.aktar"))
            d.Add(Dugme("Talep formu…", () => BelgeAktar(
                () => new CiktiServisi(Db, O).SatinAlmaFormu(t.Id), "Satın alma talebi " + t.No, "pdf")));
        // The panel title joins the request number and the product, e.g. "T-12 · Vida".
        PanelAc(t.No + " · " + x.Urun, f.Ciz(2), d.ToArray());
    }
}
