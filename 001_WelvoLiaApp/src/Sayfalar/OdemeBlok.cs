/*
 * Adds one payment-method block of fields to a shared Form, each field key starting with a prefix
 * so several blocks can live on one form. The constructor adds every field, subscribes to method
 * changes and runs Guncelle once. Guncelle shows only the fields that fit the chosen method's
 * group and reloads the account list for that method. Gorunur can hide the whole block. Oku turns
 * the current values into an OdemeParcasi, and hidden fields give empty values.
 */
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Tahsilat / ödeme işlemlerinde ortak ödeme-yöntemi + hesap + yönteme özel
/// ayrıntı alanları. Önek sayesinde birden çok bloğu aynı formda kullanırsın.
/// </summary>
public sealed class OdemeBlok
{
    private readonly Form _f;
    private readonly string _p;
    private readonly bool _tahsilat;
    private readonly bool _hesapYok;
    private bool _gorunur = true;
    /// <summary>
    /// Account choices are queried from the current application's database.
    /// </summary>
    private static FirmaDb Db => Uygulama.Mevcut.Db;

    public OdemeBlok(Form f, bool tahsilat, string onek = "o", string? yontem = null,
        bool vadeliDahil = false, bool hesapGoster = true)
    {
        _f = f;
        _p = onek;
        _tahsilat = tahsilat;
        // Deferred (Vadeli) methods are offered only when vadeliDahil is true. The default method
        // is "nakit" for collections and "havale" otherwise.
        var y = FinansGirisServisi.Yontemler
            .Where(y => vadeliDahil || y.Grup != OdemeGrup.Vadeli)
            .Select(y => new Secenek(y.Kod, y.Ad)).ToList();
        // At first the account list holds every active account. Guncelle then narrows it to the
        // types the method allows.
        f.Secim(onek + "yontem", "Ödeme yöntemi", y, yontem ?? (tahsilat ? "nakit" : "havale"),
            zorunlu: true, bos: false)
         .Secim(onek + "hesap", tahsilat ? "Paranın girdiği hesap (kasa / banka / POS)" : "Paranın çıktığı hesap (kasa / banka / kart)",
            HesapSec(null), zorunlu: true)
         .Metin(onek + "banka", "Banka / POS adı", ipucu: "Kart numarası ya da şifre yazmayın")
         .Sayi(onek + "taksit", "Taksit sayısı", ipucu: "Peşin için boş bırakın")
         .Para(onek + "komisyon", "Kart / POS komisyonu (varsa)", ipucu: "TL")
         .Metin(onek + "ref", "İşlem / dekont referansı")
         .Metin(onek + "iban", "Karşı tarafın IBAN'ı (isteğe bağlı)")
         .Metin(onek + "evrak", "Çek / senet numarası")
         .Tarih(onek + "vade", "Vade tarihi")
         .Metin(onek + "ilgili", tahsilat ? "Keşideci / borçlu (kişi ya da firma)" : "Lehtar (kişi ya da firma)");
        ((ComboBox)f.Kontrol(onek + "yontem")).SelectionChanged += (_, _) => Ui.Guvenli(Guncelle);
        // This is set before the first Guncelle, so with hesapGoster false the account field
        // starts hidden.
        if (!hesapGoster) _hesapYok = true;
        Guncelle();
    }

    public string Yontem => _f.SeciliMetin(_p + "yontem");

    /// <summary>
    /// This is null when the selected method is not found by FinansGirisServisi.Yontem.
    /// </summary>
    public OdemeGrup? Grup => FinansGirisServisi.Yontem(Yontem)?.Grup;

    private static List<Secenek> HesapSec(HesapTuru[]? turler)
    {
        // Only active accounts are listed, ordered by type and then by name.
        var tum = Db.Hesaplar.AsNoTracking().Where(h => h.Aktif).OrderBy(h => h.Tur).ThenBy(h => h.Ad).ToList();
        var l = turler == null || turler.Length == 0 ? tum : tum.Where(h => turler.Contains(h.Tur)).ToList();
        // If no account matches the allowed types, every active account is offered instead of an
        // empty list.
        if (l.Count == 0) l = tum;
        // An account "Ana" of type Banka with an IBAN ending "1234" is shown as "Ana · Banka ·
        // IBAN …1234". IBANs shorter than 4 characters get no suffix.
        return l.Select(h => new Secenek(h.Id, $"{h.Ad} · {Tur(h.Tur)}" + (h.Iban.Length >= 4 ? $" · IBAN …{h.Iban[^4..]}" : ""))).ToList();
    }

    internal static string Tur(HesapTuru t) => t switch
    { HesapTuru.Kasa => "Kasa", HesapTuru.Banka => "Banka", HesapTuru.KrediKarti => "Kredi kartı", HesapTuru.SanalPos => "POS", _ => "Diğer" };

    /// <summary>Bloğu bütünüyle gösterir ya da gizler.</summary>
    public void Gorunur(bool g)
    {
        // The flag is ANDed into every field's visibility, the method field included.
        _gorunur = g;
        Guncelle();
    }

    private void AlanGoster(string k, bool v, bool zorunlu = false) =>
        _f.Gorunur(_p + k, _gorunur && v, zorunlu);

    /// <summary>Seçilen yönteme göre yalnız ilgili alanları göster.</summary>
    private void Guncelle()
    {
        var yt = FinansGirisServisi.Yontem(Yontem);
        var g = yt?.Grup;
        AlanGoster("yontem", true, true);
        // The account field is shown for cash, card, transfer and other methods, but never for
        // cheque/note, deferred or unknown methods, or when the block was built without accounts.
        var hesaplı = g is OdemeGrup.Nakit or OdemeGrup.Kredi or OdemeGrup.Havale or OdemeGrup.Diger
                      && !_hesapYok;
        AlanGoster("hesap", hesaplı, true);
        // The options are reloaded on every method change from the account types
        // FinansGirisServisi.HesapTurleri allows for this method and direction.
        if (hesaplı && yt != null) _f.SecenekleriYenile(_p + "hesap", HesapSec(FinansGirisServisi.HesapTurleri(yt.Kod, _tahsilat)));
        AlanGoster("banka", g is OdemeGrup.Kredi or OdemeGrup.Havale or OdemeGrup.CekSenet);
        AlanGoster("taksit", g == OdemeGrup.Kredi);
        // A commission is asked for only on card collections.
        AlanGoster("komisyon", g == OdemeGrup.Kredi && _tahsilat);
        AlanGoster("ref", g is OdemeGrup.Kredi or OdemeGrup.Havale or OdemeGrup.Diger);
        AlanGoster("iban", g == OdemeGrup.Havale);
        // The document number and due date are required whenever they are visible.
        AlanGoster("evrak", g == OdemeGrup.CekSenet, true);
        AlanGoster("vade", g is OdemeGrup.CekSenet or OdemeGrup.Vadeli, true);
        AlanGoster("ilgili", g == OdemeGrup.CekSenet);
    }

    /// <summary>
    /// This gives null while the account field is hidden, even if an account is still selected.
    /// </summary>
    public int? HesapId => _f.Gizli(_p + "hesap") ? null : _f.SeciliId(_p + "hesap");

    /// <summary>Formdaki alanları tek bir ödeme parçasına dönüştürür.</summary>
    public OdemeParcasi Oku(long tutar = 0)
    {
        // Hidden fields give "", 0 or null, so values typed under an earlier method are dropped.
        // Taksit follows the group and becomes 0 when left blank. The amount is passed in kuruş
        // and defaults to 0.
        var g = Grup;
        return new OdemeParcasi
        {
            Yontem = Yontem,
            HesapId = HesapId,
            TutarKurus = tutar,
            KartBanka = _f.Gizli(_p + "banka") ? "" : _f.Metin(_p + "banka"),
            Taksit = g == OdemeGrup.Kredi ? _f.Sayi(_p + "taksit") ?? 0 : 0,
            KomisyonKurus = _f.Gizli(_p + "komisyon") ? 0 : _f.Para(_p + "komisyon"),
            Referans = _f.Gizli(_p + "ref") ? "" : _f.Metin(_p + "ref"),
            KarsiIban = _f.Gizli(_p + "iban") ? "" : _f.Metin(_p + "iban"),
            EvrakNo = _f.Gizli(_p + "evrak") ? "" : _f.Metin(_p + "evrak"),
            EvrakVade = _f.Gizli(_p + "vade") ? null : _f.Tarih(_p + "vade"),
            IlgiliKisi = _f.Gizli(_p + "ilgili") ? "" : _f.Metin(_p + "ilgili"),
        };
    }
}
