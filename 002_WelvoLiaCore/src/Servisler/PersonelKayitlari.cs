using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Organizasyon ağacının düzlenmiş düğümü: birim, derinlik, "Üst › Alt" yolu ve bugün çalışan kişi sayısı.</summary>
public sealed record OrgDugum(OrgBirim Birim, int Derinlik, string Yol, int AktifPersonel);

/// <summary>Atama listesi satırı; Aktif = bugün devam ediyor.</summary>
public sealed record AtamaSatir(PersonelAtama Atama, string Personel, string Birim, string Proje, bool Aktif);

/// <summary>Birimin dönemdeki kesin belge matrahları (kuruş); BirimId null = atanmamış.</summary>
public sealed record BirimMaliyet(int? BirimId, string Birim, long Gelir, long Gider);

/// <summary>
/// Bir personelin bir aylık ücreti: puantajdan canlı hesaplanan (Hesaplanan), kayıtlı hak ediş
/// (Kesinlesen, KesinVar) ve döneme bağlı ödemeler (Odenen). Tutarlar kuruş.
/// </summary>
public sealed record DonemUcret(int PersonelId, string AdSoyad, UcretTuru UcretTuru, int Yil, int Ay,
    long BirimUcret, decimal Gun, int CalisilanDk, long Hesaplanan, long Kesinlesen, bool KesinVar,
    long Odenen, List<string> Dokum, bool UcretTanimli)
{
    /// <summary>Kesinleşmişse kayıtlı tutar, değilse puantajdan hesaplanan.</summary>
    public long HakEdilen => KesinVar ? Kesinlesen : Hesaplanan;
    /// <summary>Kesinleşenden sonra puantajın değiştirdiği tutar; kesinleşmemiş dönemde 0.</summary>
    public long Fark => KesinVar ? Hesaplanan - Kesinlesen : 0;
    public long Kalan => HakEdilen - Odenen;
}

/// <summary>Personel kartındaki ücret bölümü: dönemler, özet, döneme bağlanmamış ödemeler ve kesinleşmemiş hesaplanan tutar.</summary>
public sealed record UcretKarti(int PersonelId, List<DonemUcret> Donemler, PfOzet Ozet, long DonemsizOdeme,
    long BekleyenHesaplanan, long ToplamAlacak);

/// <summary>Puantaja dayalı hak ediş önerisi; KayitVar = dönemin hak edişi zaten kayıtlı.</summary>
public sealed record HakEdisOneri(int PersonelId, int Yil, int Ay, long TutarKurus, List<string> Dokum, bool KayitVar);

/// <summary>Personel hesapları listesinin satırı.</summary>
public sealed record PfHesapSatir(Personel Personel, PfOzet Ozet, long Hesaplanan, long ToplamAlacak);

/// <summary>Aynı dönem ve tutarda kısa süre önce kaydedilmiş ücret ödemesi; kullanıcı onaylarsa tekrarOnay ile yeniden çağrılır.</summary>
public sealed class TekrarOdemeHatasi(string mesaj) : IsKuraliHatasi(mesaj);

/// <summary>Asistanın onay bekleyen puantaj tasarısı: kişi satırları ve adı birden çok kişiye uyan anmalar.</summary>
internal sealed class PuantajTaslak
{
    public DateOnly Tarih;
    public int? SantiyeId;
    public string SantiyeAd = "";
    public bool Duzeltme;
    public string Uyari = "";
    /// <summary>Onaya bağlandığı bekleyen işlemin kimliği.</summary>
    public string? BekleyenKimlik;
    public List<Satir> Satirlar = [];
    public List<Belirsiz> Belirsizler = [];

    public sealed class Satir
    {
        public int PersonelId;
        public string Ad = "";
        public UcretTuru Tur;
        /// <summary>Gün katsayısı (0,5 / 1 / 1,5 / 2).</summary>
        public decimal? Deger;
        public decimal? Saat;
        public CalismaDurumu Durum;
        /// <summary>Düzeltmede mevcut kaydı silinecek.</summary>
        public bool Sil;
        public string Mevcut = "";
        /// <summary>Önizlemenin hatası; "zaten" = değişmeyecek.</summary>
        public string Engel = "";
    }

    public sealed class Belirsiz
    {
        public string Ham = "";
        public List<(int Id, string Ad)> Adaylar = [];
        public decimal? Deger;
        public decimal? Saat;
        public CalismaDurumu? Durum;
    }
}
