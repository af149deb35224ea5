using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Ayarlar sekmelerinin ortak küçük yardımcıları.</summary>
public sealed partial class AyarlarSayfasi
{
    /// <summary>Bölümlerini doğrudan ekleyen sekmelerin gövdesi.</summary>
    private StackPanel Govde { get; } = new();

    /// <summary>Başlıklı kart; açıklama verilirse içeriğin altına küçük yazıyla.</summary>
    private static Border Kart(string baslik, UIElement icerik, string aciklama = "")
    {
        var ic = Ui.Dikey(Ui.Stil(baslik, "BolumBaslik"), icerik);
        if (aciklama != "") ic.Children.Add(Ui.Metin(aciklama, 11.5, "Metin3"));
        var k = Ui.Kart(ic, 18);
        k.Margin = new Thickness(0, 0, 0, 12);
        return k;
    }

    /// <summary>İçerik, ince bir ayraç ve altında düğmeler.</summary>
    private static Yigin AyrimciKatman(UIElement icerik, params UIElement[] alt)
    {
        var p = new Yigin(icerik);
        if (alt.Length == 0) return p;
        p.Children.Add(new Separator { Margin = new Thickness(0, 10, 0, 10) });
        p.Children.Add(Ui.Yatay(alt));
        return p;
    }

    private static Yigin AyrimciKatman(Form f, params UIElement[] alt) => AyrimciKatman(f.Ciz(), alt);

    private static TabloKart<T> Tablo<T>() => new();

    /// <summary>Hatırlanan cihazlar tablosu; satıra çift tıklanınca ac çalışır.</summary>
    private static TabloKart<MerkezHatirlaKayit> HatirlaTablo(Action<object> ac) => new(
        new Sutun<MerkezHatirlaKayit>("Kişi", x => x.Ad + " <" + x.Eposta + ">"),
        new Sutun<MerkezHatirlaKayit>("Bilgisayar", x => x.CihazAd),
        new Sutun<MerkezHatirlaKayit>("Son kullanım", x => DateTimeOffset.FromUnixTimeMilliseconds(x.SonAt).LocalDateTime.ToString("dd.MM.yyyy HH:mm")))
    { Onizle = ac };

    /// <summary>İşlemi çalıştırır; hata olursa iletisi gösterilir ve false döner, olmazsa başarı iletisi gösterilir.</summary>
    private static bool Kaydet(Action islem, string ileti)
    {
        if (!Yap(islem)) return false;
        Bildirim.Goster(ileti, BildirimTuru.Olumlu);
        return true;
    }

    /// <summary>İşlemi Ui.Guvenli içinde çalıştırır; hata yoksa true.</summary>
    private static bool Yap(Action islem)
    {
        var tamam = false;
        Ui.Guvenli(() => { islem(); tamam = true; });
        return tamam;
    }

    private static void Bildir() => Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);

    /// <summary>
    /// Ayarı değiştirmeden önce kullanıcının şifresini sorar ve doğrular; tehlikeli işlemde önce
    /// ayrıca onay ister. Vazgeçilirse ya da şifre doğrulanamazsa false.
    /// </summary>
    private bool Sor(string baslik, out string parola, bool tehlike = false)
    {
        parola = "";
        if (tehlike && !Ui.Onayla(baslik, "Bu işlem yapılsın mı?", "Devam", true)) return false;
        var s = Ui.Sor(baslik, "Şifreniz:", "", true);
        if (s is null) return false;
        try
        {
            if (!YerelKimlik.SifreDogrula(Db, O.Kullanici, s, O.Saat)) { Bildirim.Goster("Şifre hatalı.", BildirimTuru.Hata); return false; }
        }
        catch (IsKuraliHatasi e) { Bildirim.Goster(e.Message, BildirimTuru.Hata); return false; }
        parola = s;
        return true;
    }

    /// <summary>Zincirin onaylayanları sırayla.</summary>
    private string ZincirSira((OnayZinciri Z, List<OnayZinciriAdimi> Adimlar) x)
    {
        var ko = new KritikOnayServisi(Db, O);
        return string.Join(" → ", x.Adimlar.Select(a => ko.AdimMetni(new OnayTalepAdimi { Ad = a.Ad, RolId = a.RolId, KullaniciId = a.KullaniciId })));
    }

    private string TalepDurumu(KritikOnayTalebi x) => x.Durum switch
    {
        KritikOnayDurumu.Bekliyor => AdimDurum(new KritikOnayServisi(Db, O), x),
        KritikOnayDurumu.Uygulandi => "Uygulandı · " + x.KararVeren,
        KritikOnayDurumu.Reddedildi => "Reddedildi · " + x.KararVeren,
        KritikOnayDurumu.Iptal => "Geri çekildi",
        KritikOnayDurumu.SuresiDoldu => "Süresi doldu",
        _ => "Uygulanamadı",
    };

    /// <summary>Kullanıcının rolü ve durumu; k null ise yeni kullanıcı daveti.</summary>
    private void Kullanici(Kullanici? k, List<Rol> roller)
    {
        var s = new KullaniciServisi(Db, O);
        var secenekler = roller.Select(r => new Secenek(r.Id, r.Ad)).ToList();
        if (k is null)
        {
            var d = new Form().Metin("eposta", "E-posta", "", true).Metin("ad", "Ad soyad", "", true)
                .Secim("rol", "Rol", secenekler, roller.LastOrDefault()?.Id, true);
            FormPaneli("Kullanıcı davet et", d, () =>
            {
                // The token is checked first, so without a connection no local account is created.
                // The local account is added before the invitation is sent; a failed send only
                // shows a warning.
                var jeton = (U.Firma is null ? null : U.Depo.JetonOku(U.Firma.FirmaId))
                    ?? throw new IsKuraliHatasi("Davet için internete bağlı olarak giriş yapılmış olmalı. Bağlanıp tekrar deneyin.");
                U.KritikDogrula("Firmaya kullanıcı davet etme");
                var (ep, ad) = (d.Metin("eposta"), d.Metin("ad"));
                s.Ekle(ep, ad, d.SeciliId("rol")!.Value);
                _ = Ui.GuvenliAsync(async () =>
                {
                    var (ok, ileti) = MerkezIstemci.DavetSonucu(await U.Merkez.Davet(jeton, ep, ad), ep);
                    Bildirim.Goster(ileti, ok ? BildirimTuru.Olumlu : BildirimTuru.Uyari);
                });
                return true;
            }, "Davet et", Ui.Uyari("Davet e-postayla gider. Kişi MIVODOR hesabı açıp e-postasını doğruladıktan sonra bu firmaya girebilir. Lisanstaki kullanıcı sınırı uygulanır.", "bilgi"));
            return;
        }
        var f = new Form().SaltOkunur("Kullanıcı", k.AdSoyad + " <" + k.Eposta + ">")
            .Secim("rol", "Rol", secenekler, k.RolId, true)
            .Onay("aktif", "Aktif", k.Aktif);
        FormPaneli("Kullanıcı", f, () =>
        {
            U.KritikDogrula("Kullanıcı rolü / durumu değiştirme");
            s.Guncelle(k.Id, f.SeciliId("rol")!.Value, f.Onay("aktif"));
            return true;
        });
    }

    /// <summary>Rol adı ve yetkileri; r null ise yeni rol.</summary>
    private void Rol(Rol? r)
    {
        r ??= new Rol();
        var f = new Form().Metin("ad", "Rol adı", r.Ad, true)
            .CokluSecim("y", "Yetkiler", Yetki.Liste.Where(x => x.Modul == "" || O.ModulAcik(x.Modul)).Select(x => new Secenek(x.Kod, x.Ad)),
                r.Yetkiler.Split(',', StringSplitOptions.RemoveEmptyEntries));
        PanelGenislik = 620;
        var id = r.Id;
        FormPaneli(id == 0 ? "Yeni rol" : "Rol", f, () =>
        {
            U.KritikDogrula("Rol yetkilerini değiştirme");
            new KullaniciServisi(Db, O).RolKaydet(new Rol { Id = id, Ad = f.Metin("ad"), Yetkiler = string.Join(',', f.CokluSecili("y")) });
            return true;
        });
    }

    /// <summary>Personel kartını program hesabına bağlar; boş hesap bağı kaldırır.</summary>
    private void PersonelBagla()
    {
        var kartlar = Db.Personeller.AsNoTracking().Where(p => p.Durum != PersonelDurumu.Ayrildi).OrderBy(p => p.AdSoyad).ToList();
        var f = new Form().Secim("p", "Personel kartı", kartlar.Select(p => new Secenek(p.Id, p.AdSoyad)), null, true, true, "", true)
            .Secim("k", "Program hesabı (boş = bağı kaldır)", new KullaniciServisi(Db, O).Liste().Select(k => new Secenek(k.Id, $"{k.AdSoyad} <{k.Eposta}>")));
        FormPaneli("Personel ↔ hesap", f, () =>
        {
            new OrganizasyonServisi(Db, O).HesapBagla(f.SeciliId("p")!.Value, f.SeciliId("k"));
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    /// <summary>Seçilen daveti onayla iptal eder.</summary>
    private static void Davetler(DataGrid tablo, TextBlock durum, Func<Task> iptal) =>
        MerkezIslemi(tablo, durum, iptal, "Daveti iptal et", "Bu davet artık kullanılamaz.", "Davet iptal edildi.");

    /// <summary>Seçilen hatırlanan cihazı onayla iptal eder.</summary>
    private static void HatirlananiIptal(DataGrid tablo, TextBlock durum, Func<Task> iptal) =>
        MerkezIslemi(tablo, durum, iptal, "Hatırlanan cihazı iptal et", "Bu bilgisayarda bir sonraki açılışta şifre istenir.", "Cihaz iptal edildi.");

    /// <summary>Sunucu işlemi sürerken tablo kilitlenir; sonuç durum satırına yazılır, sayfa yenilenir.</summary>
    private static void MerkezIslemi(DataGrid tablo, TextBlock durum, Func<Task> islem, string baslik, string soru, string tamam)
    {
        if (!Ui.Onayla(baslik, soru, "İptal et", true)) return;
        tablo.IsEnabled = false;
        _ = Ui.GuvenliAsync(async () =>
        {
            try
            {
                await islem();
                Bildirim.Goster(tamam, BildirimTuru.Olumlu);
                AnaPencere.Mevcut?.AktifSayfa?.Yenile();
            }
            catch (Exception ex) { durum.Text = Kisaltma.Iletisim(Teshis.Anlat(ex, baslik + " yapılamadı.")); }
            finally { tablo.IsEnabled = true; }
        });
    }
}

/// <summary>
/// Başlıklı tablo kartı: kolonlar, isteğe bağlı arama kutusu, altında düğmeler; seçili satır
/// silinebilir, çift tıklanan satır açılır. İlk gösterimde kurulur.
/// </summary>
public sealed class TabloKart<T> : Border
{
    private readonly Tablo _t = new();
    private readonly List<UIElement> _alt = [];
    private List<T> _veri = [];
    private TextBox? _ara;
    private bool _kuruldu;

    public string Baslik { get; set; } = "";
    public string ArananAd { get; set; } = "";
    public Func<T, string>? Aranacak { get; set; }
    public List<Sutun<T>> Sutunlar { get; set; } = [];
    public List<TabloDugmesi> Ekle { get; set; } = [];
    public Action<T>? Sil { get; set; }
    public Action<object>? Onizle { get; set; }

    public TabloKart(params Sutun<T>[] sutunlar)
    {
        Sutunlar = [.. sutunlar];
        _t.Acildi += o => Ui.Guvenli(() => Onizle?.Invoke(o));
        Loaded += (_, _) => Kur();
    }

    public TabloKart<T> Kolon(string baslik, Func<T, object?> deger) { Sutunlar.Add(new(baslik, deger)); return this; }

    /// <summary>Satırın eylem adını gösteren kolon; satıra çift tıklanınca eylem çalışır.</summary>
    public TabloKart<T> Aksiyon(string baslik, Func<T, string> metin, Action<object> tik)
    {
        Sutunlar.Add(new(baslik, x => metin(x)));
        Onizle = tik;
        return this;
    }

    /// <summary>Seçili satır için çalışan düğme.</summary>
    public TabloKart<T> SagDugme(string metin, string ipucu, Action<T> tik)
    {
        _alt.Add(Ui.Dugme(metin, () => { if (_t.Secili is T x) tik(x); }, "", ipucu));
        return this;
    }

    public TabloKart<T> AramaAlanlari(Func<T, IEnumerable<string>> alanlar) { Aranacak = x => string.Join(" ", alanlar(x)); return this; }
    public TabloKart<T> Veri(IEnumerable<T> veri) { VeriDoldur(veri); return this; }
    public TabloKart<T> Veri(IEnumerable<T> veri, Action<object> ac) { Onizle = ac; return Veri(veri); }
    public TabloKart<T> Dugme(string metin, Action tik) { _alt.Add(Ui.Dugme(metin, tik)); return this; }
    public TabloKart<T> Son(Action<DataGrid> ayar) { ayar(_t.Grid); return this; }

    public void VeriDoldur(IEnumerable<T> veri)
    {
        _veri = [.. veri];
        Suz();
    }

    public TabloKart<T> Kur()
    {
        if (_kuruldu) return this;
        _kuruldu = true;
        foreach (var s in Sutunlar) _t.Kolon<T>(s.Baslik, s.Deger, KolonTuru.Metin, s.Genislik, s.Renk);
        var ic = new StackPanel();
        if (Baslik != "") ic.Children.Add(Ui.Stil(Baslik, "BolumBaslik"));
        if (Aranacak is not null)
        {
            _ara = new TextBox();
            _ara.TextChanged += (_, _) => Suz();
            var kutu = Ui.IpucluKutu(_ara, ArananAd + " ara…");
            kutu.Margin = new Thickness(0, 6, 0, 8);
            ic.Children.Add(kutu);
        }
        ic.Children.Add(_t.Grid);
        var dugmeler = Ui.Yatay([.. Ekle.Select(e => Ui.Dugme(e.Metin, e.Tiklandi)), .. _alt]);
        if (Sil is not null) dugmeler.Children.Add(Ui.Dugme("Sil", SeciliSil, "TehlikeDugme"));
        dugmeler.Margin = new Thickness(0, 8, 0, 0);
        ic.Children.Add(dugmeler);
        Child = Baslik == "" ? ic : Ui.Kart(ic, 18);
        if (Baslik != "") Margin = new Thickness(0, 0, 0, 12);
        Suz();
        return this;
    }

    private void Suz()
    {
        if (!_kuruldu) return;
        var a = _ara?.Text.Trim() ?? "";
        _t.Doldur(a == "" || Aranacak is null ? _veri : _veri.Where(x => Aranacak(x).Contains(a, StringComparison.CurrentCultureIgnoreCase)).ToList());
    }

    private void SeciliSil()
    {
        if (_t.Secili is not T x) { Bildirim.Goster("Önce silinecek satırı seçin.", BildirimTuru.Bilgi); return; }
        if (!Ui.Onayla("Sil", $"Seçili {ArananAd} silinsin mi?", "Sil", true)) return;
        Sil!(x);
        _veri.Remove(x);
        Suz();
        Bildirim.Goster("Silindi.", BildirimTuru.Olumlu);
    }
}

/// <summary>Alt alta dizilen öğeler; Altta sona bir öğe daha ekler.</summary>
public sealed class Yigin : StackPanel
{
    public Yigin(params UIElement[] ogeler) { foreach (var o in ogeler) Children.Add(o); }

    public Yigin Altta(UIElement e) { Children.Add(e); return this; }
}

/// <summary>TabloKart kolonu: başlık, hücre değeri, genişlik oranı ve isteğe bağlı hücre rengi.</summary>
public sealed class Sutun<T>
{
    public string Baslik { get; set; } = "";
    public Func<T, object?> Deger { get; set; } = _ => null;
    public double Genislik { get; set; } = 150;
    public Func<T, string?>? Renk { get; set; }

    public Sutun() { }

    public Sutun(string baslik, Func<T, object?> deger, double genislik = 150, Func<T, string?>? renk = null)
    {
        Baslik = baslik; Deger = deger; Genislik = genislik; Renk = renk;
    }
}

/// <summary>TabloKart'ın altındaki ekleme düğmesi.</summary>
public sealed class TabloDugmesi
{
    public string Metin { get; set; } = "";
    public Action Tiklandi { get; set; } = () => { };
}

/// <summary>Hatanın kullanıcıya gösterilecek açıklaması: iş kuralı iletisi olduğu gibi, diğerlerinde varsayılan metin ve ayrıntı.</summary>
internal static class Teshis
{
    public static string Anlat(Exception e, string varsayilan) => e is IsKuraliHatasi ? e.Message : $"{varsayilan} ({e.Message})";
}

/// <summary>Durum satırına sığacak kısa ileti.</summary>
internal static class Kisaltma
{
    public static string Iletisim(string metin) => metin.Length <= 160 ? metin : metin[..159] + "…";
}
