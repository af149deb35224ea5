namespace WelvoLia.Core.Veri;

/// <summary>Personel hesabının bir hareketi: hak ediş, yardım, avans, ödeme, kesinti, iade, mahsup. Tutar kuruş.</summary>
[Denetlenir, Silinemez]
public sealed class PersonelFinansHareket : Varlik
{
    public string No { get; set; } = "";
    public int PersonelId { get; set; }
    public PfTur Tur { get; set; }
    public DateOnly Tarih { get; set; }
    public long TutarKurus { get; set; }
    public int? DonemYil { get; set; }
    public int? DonemAy { get; set; }
    public int? HesapId { get; set; }
    public string Yontem { get; set; } = "";
    public string Odeyen { get; set; } = "";
    public int? SantiyeId { get; set; }
    public int? SubeId { get; set; }
    public string Proje { get; set; } = "";
    public string Aciklama { get; set; } = "";
    /// <summary>Hak edişin puantajdan hesap dökümü.</summary>
    public string Hesaplama { get; set; } = "";
    /// <summary>Kesintinin yasal dayanağı ya da çalışanın yazılı onayı.</summary>
    public string Dayanak { get; set; } = "";
    public bool AvansaMahsup { get; set; }
    public bool Iptal { get; set; }
    public string IptalNedeni { get; set; } = "";
    public string Olusturan { get; set; } = "";
    public DateTime OlusturmaZamani { get; set; }
}

/// <summary>Personel hareketi / masrafı ile Ön Muhasebe hareketi ve belgesi arasındaki bağ.</summary>
public sealed class PersonelFinansBag : Varlik
{
    /// <summary>Masrafa ait bağda 0.</summary>
    public int FinansId { get; set; }
    public int? MasrafId { get; set; }
    public int? HareketId { get; set; }
    public int? BelgeId { get; set; }
}

/// <summary>Personelin ücret ve masraf borçlarının yazıldığı cari.</summary>
public sealed class PersonelCariBag : Varlik
{
    public int PersonelId { get; set; }
    public int CariId { get; set; }
}

/// <summary>Personel kartı ↔ kullanıcı ("Hesabım" ekranı; kişi kendi özetini görür).</summary>
public sealed class PersonelKullaniciBag : Varlik
{
    public int PersonelId { get; set; }
    public int KullaniciId { get; set; }
}

/// <summary>Personelin yaptığı masraf; onaya tabidir.</summary>
[Denetlenir, Silinemez]
public sealed class PersonelMasraf : Varlik
{
    public string No { get; set; } = "";
    public int PersonelId { get; set; }
    public DateOnly Tarih { get; set; }
    public MasrafKategori Kategori { get; set; }
    public long TutarKurus { get; set; }
    public int KdvOran { get; set; }
    public MasrafKaynak Kaynak { get; set; }
    public int? HesapId { get; set; }
    public string BelgeNo { get; set; } = "";
    public string Satici { get; set; } = "";
    public int? SantiyeId { get; set; }
    public int? SubeId { get; set; }
    public string Proje { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public MasrafDurum Durum { get; set; }
    public string RedNedeni { get; set; } = "";
    public int? GiderBelgeId { get; set; }
    public bool KendiGirdi { get; set; }
    public string Olusturan { get; set; } = "";
    public int OlusturanKullaniciId { get; set; }
    public DateTime OlusturmaZamani { get; set; }
    public string Onaylayan { get; set; } = "";
    public DateTime? OnayZamani { get; set; }
}

/// <summary>Masrafın kanıt dosyası (fiş / fatura); içerik PersonelEkParca'larda.</summary>
public sealed class PersonelMasrafEk : Varlik
{
    public int MasrafId { get; set; }
    public string Ad { get; set; } = "";
    public string Uzanti { get; set; } = "";
    public long Boyut { get; set; }
    public string Sha256 { get; set; } = "";
    public int ParcaSayisi { get; set; }
    public DateTime Yukleme { get; set; }
}

/// <summary>Ek dosyanın Sira sırasıyla birleşen parçası.</summary>
public sealed class PersonelEkParca : Varlik
{
    public int EkId { get; set; }
    public int Sira { get; set; }
    public byte[] Veri { get; set; } = [];
}
