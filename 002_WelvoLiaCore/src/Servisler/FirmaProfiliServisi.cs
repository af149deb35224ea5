/*
 * Saves and loads the company profile as "profil."-prefixed settings. The weekly holiday is the
 * exception: it shares the calendar key "hafta_tatili". Kaydet validates each coded field against
 * the static option tables, then writes every key and a log entry inside one Db.Islem call. Oku
 * rebuilds the record, and VarsayilanUcret maps the stored pay model to an UcretTuru, or to null
 * for any other model.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Firma profili kök kaydı: kim olduğunu belirler; davranışı bunun üzerinden uyarlanır.</summary>
public sealed record FirmaProfili(string Boyut, int? Calisan, string Ucret, string Tatil, bool Puantaj, string Stok, string Depolama, bool IceAktar, bool Cevaplandi);

public sealed class FirmaProfiliServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Each table pairs the code stored in settings (Item1) with the label used in the log text
    /// (Item2); Kaydet rejects any code not listed.
    /// </summary>
    public static readonly (string, string)[] Boyutlar = [("tek", "Tek kişi"), ("kucuk", "2–9 kişi"), ("orta", "10–49 kişi"), ("buyuk", "50 kişi ve üstü")];
    public static readonly (string, string)[] UcretModelleri = [("gunluk", "Günlük (yevmiye)"), ("aylik", "Aylık maaş"), ("saatlik", "Saatlik"), ("karma", "Karışık"), ("yok", "Personel ücretini programda tutmuyorum")];
    public static readonly (string, string)[] StokModelleri = [("yok", "Stok takibi yok"), ("basit", "Tek depo"), ("depolu", "Birden çok depo / şantiye deposu")];
    public static readonly (string, string)[] DepolamaSecenekleri = [("yerel", "Yalnız bu bilgisayar"), ("esitle", "Birden çok bilgisayar (şifreli eşitleme)")];
    public static readonly string[] Tatiller = ["Pazar", "Cumartesi", "Cumartesi+Pazar"];

    public FirmaProfili Oku()
    {
        // Missing keys read as empty, so an unsaved profile yields empty codes, a null Calisan and
        // Cevaplandi false.
        string K(string k) { return Db.AyarAl("profil." + k, ""); }
        var calisan = K("calisan");
        // Puantaj is true unless "0" was saved, while IceAktar is true only for "1". Cevaplandi
        // turns true once Kaydet has written the date.
        return new FirmaProfili(
            K("boyut"), int.TryParse(calisan, out var c) ? c : null, K("ucret"),
            Db.AyarAl("hafta_tatili", "Pazar"), K("puantaj") != "0", K("stok"), K("depolama"),
            K("iceaktar") == "1", K("tarih") != "");
    }

    /// <summary>Profil kaydı — yapısal alanlar (boyut, ücret, stok düzeyi…) doğrulanıp yazılır.</summary>
    public List<string> Kaydet(FirmaProfili p)
    {
        O.GenelYaz("ayar.yonet");
        if (!Boyutlar.Any(x => x.Item1 == p.Boyut)) throw Hata("İşletme büyüklüğünü seçin.");
        // A null Calisan matches neither bound, so a blank count passes and is stored as an empty
        // string.
        if (p.Calisan is < 0 or > 100000) throw Hata("Çalışan sayısı 0 ile 100.000 arasında olmalı.");
        if (!UcretModelleri.Any(x => x.Item1 == p.Ucret)) throw Hata("Ücret modelini seçin.");
        // Tatil is stored as the text itself, so it must equal one of the Tatiller strings
        // exactly.
        if (!Tatiller.Contains(p.Tatil)) throw Hata("Hafta tatilini seçin.");
        if (!StokModelleri.Any(x => x.Item1 == p.Stok)) throw Hata("Stok düzenini seçin.");
        if (!DepolamaSecenekleri.Any(x => x.Item1 == p.Depolama)) throw Hata("Veri saklama tercihini seçin.");
        var u = new List<string>();
        Db.Islem(() =>
        {
            void Y(string k, string v) { Db.AyarYaz("profil." + k, v); }
            Y("boyut", p.Boyut); Y("calisan", p.Calisan?.ToString() ?? ""); Y("ucret", p.Ucret);
            Y("puantaj", p.Puantaj ? "1" : "0"); Y("stok", p.Stok); Y("depolama", p.Depolama);
            Y("iceaktar", p.IceAktar ? "1" : "0"); Y("tarih", Simdi.ToString("yyyy-MM-dd"));
            // Hafta tatili mevcut takvim ayarı; değiştiyse oraya da yazılır.
            if (Db.AyarAl("hafta_tatili", "Pazar") != p.Tatil) Db.AyarYaz("hafta_tatili", p.Tatil);
            // The First lookups cannot fail because every code was validated above; the log shows
            // labels, e.g. boyut "orta" appears as "10–49 kişi".
            Db.Kaydet("profil", "Ayar", "profil",
                $"İşletme profili: {Boyutlar.First(x => x.Item1 == p.Boyut).Item2}, çalışan {p.Calisan?.ToString() ?? "-"}, ücret {UcretModelleri.First(x => x.Item1 == p.Ucret).Item2}, " +
                $"hafta tatili {p.Tatil}, puantaj {(p.Puantaj ? "var" : "yok")}, stok {StokModelleri.First(x => x.Item1 == p.Stok).Item2}, saklama {DepolamaSecenekleri.First(x => x.Item1 == p.Depolama).Item2}");
        });
        return u;
    }

    /// <summary>Çalışan kartı açarken ücret alanlarının formu önerisi — bilgi, değer her zaman elle.</summary>
    public UcretTuru? VarsayilanUcret() => Db.AyarAl("profil.ucret", "") switch
    {
        "gunluk" => UcretTuru.Gunluk, "aylik" => UcretTuru.Aylik, "saatlik" => UcretTuru.Saatlik, _ => null,
    };
}
