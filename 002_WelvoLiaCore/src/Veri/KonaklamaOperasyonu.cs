/*
 * Two lodging operation records. BakimAriza tracks a fault on a unit, referenced by BirimId, from
 * Acilis to a nullable Kapanis, including its cost and solution. GunSonu, marked Silinemez, holds
 * one day's frozen counts and money totals.
 */
using System;

namespace WelvoLia.Core.Veri
{
    /// <summary>Bakım/Onarım — oda/daire arıza takibi.</summary>
    [Denetlenir]
    public sealed class BakimAriza : Varlik
    {
        public int BirimId { get; set; }
        public string Baslik { get; set; } = "";
        public string Aciklama { get; set; } = "";
        /// <summary>
        /// Oncelik is a plain int rather than an enum, with a default of 2.
        /// </summary>
        public int Oncelik { get; set; } = 2;     // 1 Acil | 2 Normal | 3 Düşük
        public ArizaDurumu Durum { get; set; }
        public string Bildiren { get; set; } = "";
        /// <summary>
        /// BirimKapatildi is a separate flag, independent of BirimDurumu on the unit.
        /// </summary>
        public bool BirimKapatildi { get; set; }
        public DateTime Acilis { get; set; }
        public DateTime? Kapanis { get; set; }
        public long MaliyetKurus { get; set; }
        public string Cozum { get; set; } = "";
    }

    /// <summary>Gün Sonu — bir tarih itibarıyla giriş/çıkış/boş birim/tahsilat toplamları dondurulur.</summary>
    [Denetlenir]
    [Silinemez]
    public sealed class GunSonu : Varlik
    {
        /// <summary>
        /// Tarih is a DateOnly, while Zaman is a full timestamp, so the two can fall on different
        /// days.
        /// </summary>
        public DateOnly Tarih { get; set; }
        public DateTime Zaman { get; set; }
        public int Giris { get; set; }
        public int Cikis { get; set; }
        public int Konaklayan { get; set; }
        public int BosBirim { get; set; }
        public int Gelmedi { get; set; }
        public long TahsilatKurus { get; set; }
        public long DepozitoKurus { get; set; }
        /// <summary>O gün itibarıyla açık rezervasyonların toplam borcu − ödemesi.</summary>
        public long AcikBakiyeKurus { get; set; }
        public string Kapatan { get; set; } = "";
        public string Not { get; set; } = "";
    }
}
