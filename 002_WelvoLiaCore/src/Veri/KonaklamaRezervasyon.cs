using System;

namespace WelvoLia.Core.Veri
{
    /// <summary>Rezervasyon — oda + misafir + tarih aralığı.</summary>
    [Denetlenir]
    [Silinemez]
    public sealed class Rezervasyon : Varlik
    {
        public string No { get; set; } = "";
        public int BirimId { get; set; }
        public int MisafirId { get; set; }
        public DateOnly Giris { get; set; }
        public DateOnly Cikis { get; set; }
        public int Yetiskin { get; set; } = 1;
        public int Cocuk { get; set; }
        /// <summary>
        /// Computed and not stored; Giris on the 1st and Cikis on the 4th give 3 nights, and a
        /// same-day stay gives 0.
        /// </summary>
        public int Gece => Cikis.DayNumber - Giris.DayNumber;
        public long KonaklamaKurus { get; set; }
        /// <summary>
        /// When true, KonaklamaKurus was typed by hand and not worked out from the rate periods.
        /// </summary>
        public bool ElleFiyat { get; set; }
        public long IndirimKurus { get; set; }
        public RezervasyonDurumu Durum { get; set; } = RezervasyonDurumu.Onayli;
        public string Kanal { get; set; } = "Doğrudan";
        public string Not { get; set; } = "";
        public string IptalNedeni { get; set; } = "";
        public DateTime Olusturma { get; set; }
        // Check-in/out zaman damgası. Null = henüz yapılmadı.
        public DateTime? GirisZamani { get; set; }
        public DateTime? CikisZamani { get; set; }
    }

    /// <summary>Ekstra harcama — minibar, yemek, taksi...</summary>
    [Denetlenir]
    public sealed class RezervasyonEkstra : Varlik
    {
        public int RezervasyonId { get; set; }
        public DateOnly Tarih { get; set; }
        public string Aciklama { get; set; } = "";
        public long TutarKurus { get; set; }
        /// <summary>
        /// Cancellation is a flag, so the charge row stays in the history.
        /// </summary>
        public bool Iptal { get; set; }
    }

    /// <summary>Tahsilat — nakit/kart/havale; iptal için ayrı alan tutulur (veri silinmez).</summary>
    [Denetlenir]
    [Silinemez]
    public sealed class KonaklamaTahsilat : Varlik
    {
        /// <summary>
        /// The row is never deleted (Silinemez); a cancellation sets Iptal and records IptalNedeni.
        /// </summary>
        public int RezervasyonId { get; set; }
        public DateOnly Tarih { get; set; }
        public long TutarKurus { get; set; }
        public TahsilatYontemi Yontem { get; set; }
        public string Aciklama { get; set; } = "";
        public bool Iptal { get; set; }
        public string IptalNedeni { get; set; } = "";
    }

    /// <summary>Günlük işletme gideri — temizlik sarfı, bakım/onarım, market/mutfak sarfı.</summary>
    [Denetlenir]
    [Silinemez]
    public sealed class KonaklamaGider : Varlik
    {
        public DateOnly Tarih { get; set; }
        /// <summary>Temizlik | Bakım | Mutfak | Diger.</summary>
        public string Kategori { get; set; } = "";
        public long TutarKurus { get; set; }
        public string Aciklama { get; set; } = "";
        public bool Iptal { get; set; }
    }

    /// <summary>Depozito (ön ödeme) kaydı.</summary>
    [Denetlenir]
    [Silinemez]
    public sealed class KonaklamaDepozito : Varlik
    {
        public int RezervasyonId { get; set; }
        public DateOnly Tarih { get; set; }
        public long TutarKurus { get; set; }
        public TahsilatYontemi Yontem { get; set; }
        public string Aciklama { get; set; } = "";
        public string Kaydeden { get; set; } = "";
        /// <summary>İade edilen depozito.</summary>
        public bool Iade { get; set; }
        /// <summary>Mahsup edilen depozito.</summary>
        public bool Mahsup { get; set; }
        public bool Iptal { get; set; }
    }

    /// <summary>Grup kaydı — sorumlu misafir altında birden fazla rezervasyon.</summary>
    [Denetlenir]
    public sealed class RezervasyonGrup : Varlik
    {
        public string No { get; set; } = "";
        public int MisafirId { get; set; }                // sorumlu kişi
        public string Ad { get; set; } = "";              // etkinlik adı / grup adı, serbest
        public string Not { get; set; } = "";
        public DateTime Olusturma { get; set; }
    }

    /// <summary>Grup üyesi rezervasyon.</summary>
    public sealed class RezervasyonGrupUye : Varlik
    {
        public int GrupId { get; set; }
        /// <summary>
        /// Join row between a group and a reservation; the model does not prevent the same pair
        /// being added twice.
        /// </summary>
        public int RezervasyonId { get; set; }
    }

    /// <summary>Konaklama ile muhasebe arasındaki köprü: bir Tahsilat'ın karşılığı olan
    /// muhasebe Hareket'i.</summary>
    public sealed class KonaklamaMuhasebeBag : Varlik
    {
        public int TahsilatId { get; set; }
        /// <summary>
        /// Links one payment to one accounting transaction.
        /// </summary>
        public int HareketId { get; set; }
    }
}
