namespace WelvoLia.Core.IhaleSistemi;

public enum PozUyariSeviyesi { Bilgi, Uyari, Hata }

/// <summary>Önizleme uyarısı; Satir 0 dosyanın tümüne ait uyarıdır.</summary>
public sealed record PozDosyaUyari(PozUyariSeviyesi Seviye, int Satir, string PozNo, string Metin);

/// <summary>Dosyadan okunan liste künyesi tahmini (kurum, ad, yıl, dönem).</summary>
public sealed record PozTahmin(string Kurum, string Ad, int? Yil, string Donem);

/// <summary>Dosyadan okunan bir poz satırı; denetim alınıp alınmayacağını ve notlarını yazar.</summary>
public sealed class PozAday
{
    public int Satir { get; set; }
    /// <summary>Dosyadaki yeri: Excel satırı ya da PDF sayfası.</summary>
    public string Yer { get; set; } = "";
    public string PozNo { get; set; } = "";
    public string Tanim { get; set; } = "";
    public string Birim { get; set; } = "";
    public long? Fiyat { get; set; }                 // kuruş
    public bool Alinir { get; set; } = true;
    public List<string> Notlar { get; } = new();
    public string NotMetni => string.Join("; ", Notlar);
}

/// <summary>Poz listesi dosyasının önizlemesi (kaydedilmemiş).</summary>
public sealed class PozOkuma
{
    public string DosyaAd { get; set; } = "";
    public string Sha { get; set; } = "";           // dosyanın SHA-256'sı (küçük harf hex)
    public string Bicim { get; set; } = "";         // pdf, xlsx, xls, csv
    public int SayfaSayisi { get; set; }
    public PozTahmin Tahmin { get; set; } = new("", "", null, "");
    public List<PozAday> Satirlar { get; } = new();
    public List<PozDosyaUyari> Uyarilar { get; } = new();
    public int Alinacak => Satirlar.Count(x => x.Alinir);
    public int Alinmayan => Satirlar.Count(x => !x.Alinir);
    public int UyariSayisi => Uyarilar.Count(x => x.Seviye == PozUyariSeviyesi.Uyari);
    public int HataSayisi => Uyarilar.Count(x => x.Seviye == PozUyariSeviyesi.Hata);
}
