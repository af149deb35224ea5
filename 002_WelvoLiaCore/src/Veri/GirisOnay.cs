using System;

namespace WelvoLia.Core.Veri
{
    /// <summary>Kritik onay talebi.</summary>
    [Denetlenir]
    public sealed class KritikOnayTalebi : Varlik
    {
        public int TalepEdenId { get; set; }
        public string Islem { get; set; } = "";
        public string Aciklama { get; set; } = "";
        /// <summary>
        /// Payload of the requested action as JSON text, applied when the request is approved.
        /// </summary>
        public string Veri { get; set; } = "";      // JSON
        public DateTime TalepZamani { get; set; }
        public KritikOnayDurumu Durum { get; set; }
        public int? KararVerenId { get; set; }
        public DateTime? KararZamani { get; set; }
        /// <summary>
        /// Names are copied at request time, so later renames do not change the history shown.
        /// </summary>
        public string TalepEden { get; set; } = "";   // ad — JOIN gerektirmeden listeleme için
        public string KararVeren { get; set; } = "";  // ad
        public string Not { get; set; } = "";
    }

    #region OnayTablosu

    /// <summary>Bir işlem adının (Islem — ör. "FaturaSil") hangi onay zinciriyle çözüleceği.</summary>
    [Denetlenir]
    public sealed class OnayZinciri : Varlik
    {
        public string Ad { get; set; } = "";
        public string Islem { get; set; } = "";
        /// <summary>0 = her zaman uygula. >0 = işlemin tutarı bu eşiğe ulaşıyorsa uygulanır.</summary>
        public long EnAzTutar { get; set; }
        public bool Aktif { get; set; } = true;
    }

    /// <summary>Bir onay zincirinin sıralı bir adımı.</summary>
    [Denetlenir]
    public sealed class OnayZinciriAdimi : Varlik
    {
        public int ZincirId { get; set; }
        /// <summary>
        /// Steps run in ascending Sira order.
        /// </summary>
        public int Sira { get; set; }
        public string Ad { get; set; } = "";     // ör. "Yardımcı Müdür", "Patron"
        public int? RolId { get; set; }
        public int? KullaniciId { get; set; }
        /// <summary>
        /// Shared value that groups steps together.
        /// </summary>
        public int Grup { get; set; }
    }

    /// <summary>Bir onay talebinin zincirden türetilip yürütülen adımı.</summary>
    [Denetlenir]
    public sealed class OnayTalepAdimi : Varlik
    {
        /// <summary>
        /// Copied from OnayZinciriAdimi when the request is made, so later edits to the chain do
        /// not reach requests already in progress.
        /// </summary>
        public int TalepId { get; set; }
        public int Sira { get; set; }
        public string Ad { get; set; } = "";
        public int? RolId { get; set; }
        public int? KullaniciId { get; set; }
        public int Grup { get; set; }
        public OnayAdimDurumu Durum { get; set; }
        public int? KararVerenId { get; set; }
        public DateTime? KararZamani { get; set; }
        public string KararVeren { get; set; } = "";   // isim — JOIN gerektirmeden (KritikOnayTalebi ile aynı desen)
        public string Not { get; set; } = "";
    }

    /// <summary>Bir kullanıcının onay yetkisini belirli bir süre için başka birine devretmesi.</summary>
    [Denetlenir]
    public sealed class OnayVekaleti : Varlik
    {
        public int VerenId { get; set; }     // vekaleti devreden kişi
        public int VekilId { get; set; }     // geçici olarak hükmeden kişi
        public DateTime Baslangic { get; set; }
        /// <summary>
        /// A delegation covers the span from Baslangic to Bitis; Iptal ends it early without
        /// deleting the row.
        /// </summary>
        public DateTime Bitis { get; set; }
        public bool Iptal { get; set; } = false;
        public string Not { get; set; } = "";
    }

    /// <summary>Bir onay zincirinde saat sınırı geçildiğinde devreye giren yükseltme hedefi.</summary>
    [Denetlenir]
    public sealed class OnayYukseltme : Varlik
    {
        public int ZincirId { get; set; }
        /// <summary>
        /// Hours after which the request is escalated to RolId or KullaniciId.
        /// </summary>
        public int Saat { get; set; }
        public int? RolId { get; set; }
        public int? KullaniciId { get; set; }
    }

    /// <summary>Bir onay talebine özgü yükseltme hedefi.</summary>
    [Denetlenir]
    public sealed class OnayTalepYukseltme : Varlik
    {
        /// <summary>
        /// Request-level copy of the escalation targets, taken from OnayYukseltme.
        /// </summary>
        public int TalepId { get; set; }
        public int Saat { get; set; }
        public int? RolId { get; set; }
        public int? KullaniciId { get; set; }
    }
    #endregion
}
