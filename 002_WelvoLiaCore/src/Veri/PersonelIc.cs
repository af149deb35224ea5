/*
 * Internal organisation entities: a unit tree, staff assignments, links between user accounts and
 * staff cards, competencies and their matrix values, certificates, trainings and attendance,
 * onboarding and leaving checklists, announcements with read receipts, knowledge articles, and
 * shift definitions with daily shift assignments. Rows refer to each other only through integer
 * ids such as PersonelId, BirimId, EgitimId and DuyuruId. Open-ended periods use a nullable Bitis
 * date.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Organizasyon birimi (şube / departman / ekip…); UstId ile ağaç.</summary>
[Denetlenir]
public sealed class OrgBirim : Varlik
{
    public OrgTuru Tur { get; set; }
    public string Ad { get; set; } = "";
    public string Kod { get; set; } = "";
    /// <summary>
    /// Null at the root of the tree.
    /// </summary>
    public int? UstId { get; set; }
    public string Adres { get; set; } = "";
    public string Sorumlu { get; set; } = "";
    public string Not { get; set; } = "";
    public bool Aktif { get; set; } = true;
}

/// <summary>Personelin birim ve / veya projeye görev ataması; Bitis null = devam ediyor.</summary>
[Denetlenir]
public sealed class PersonelAtama : Varlik
{
    public int PersonelId { get; set; }
    /// <summary>
    /// Both targets are nullable, so an assignment can name a unit, a project site or both.
    /// </summary>
    public int? BirimId { get; set; }
    public int? SantiyeId { get; set; }
    public string Gorev { get; set; } = "";
    public DateOnly Baslangic { get; set; }
    public DateOnly? Bitis { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>Kullanıcı hesabı ↔ personel kartı (organizasyon; duyuru hedefi, self-servis).</summary>
public sealed class PersonelHesap : Varlik
{
    public int PersonelId { get; set; }
    public int KullaniciId { get; set; }
}

/// <summary>Yetkinlik tanımı (matris sütunu).</summary>
public sealed class Yetkinlik : Varlik
{
    public string Ad { get; set; } = "";
    public string Kategori { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public bool Aktif { get; set; } = true;
}

/// <summary>Personelin yetkinlik seviyesi (0–4, PersonelIcServisi.SeviyeAd).</summary>
public sealed class PersonelYetkinlik : Varlik
{
    public int PersonelId { get; set; }
    public int YetkinlikId { get; set; }
    /// <summary>
    /// A plain int with no range check in this class.
    /// </summary>
    public int Seviye { get; set; }
    public DateOnly Tarih { get; set; }
    public string Degerlendiren { get; set; } = "";
    public string Not { get; set; } = "";
}

/// <summary>
/// A staff member's certificate; both the issue date and the expiry date are optional.
/// </summary>
public sealed class Sertifika : Varlik
{
    public int PersonelId { get; set; }
    public string Ad { get; set; } = "";
    public string VerenKurum { get; set; } = "";
    public string BelgeNo { get; set; } = "";
    public DateOnly? Alis { get; set; }
    public DateOnly? Bitis { get; set; }
    public string DosyaYolu { get; set; } = "";
}

public sealed class Egitim : Varlik
{
    public string Ad { get; set; } = "";
    public DateOnly Tarih { get; set; }
    /// <summary>
    /// Decimal hours, so a 90-minute session is stored as 1.5.
    /// </summary>
    public decimal Saat { get; set; }
    public string Egitmen { get; set; } = "";
    public string Aciklama { get; set; } = "";
    /// <summary>Katılan personelin bu yetkinliği en az 1'e çıkar.</summary>
    public int? YetkinlikId { get; set; }
}

/// <summary>
/// Ties a training to a person; Katildi and Sonuc record attendance and outcome on that row.
/// </summary>
public sealed class EgitimKatilim : Varlik
{
    public int EgitimId { get; set; }
    public int PersonelId { get; set; }
    public bool Katildi { get; set; }
    public string Sonuc { get; set; } = "";
}

/// <summary>İşe giriş / ayrılış kontrol listesinin adımı; Sistem "zimmet" / "erisim" olan adım program denetimlidir.</summary>
public sealed class PersonelSurecAdim : Varlik
{
    public int PersonelId { get; set; }
    public SurecTuru Tur { get; set; }
    /// <summary>
    /// Orders the steps within one person's checklist of a given SurecTuru.
    /// </summary>
    public int Sira { get; set; }
    public string Metin { get; set; } = "";
    public string Sistem { get; set; } = "";
    public bool Bitti { get; set; }
    public DateTime? BitisZamani { get; set; }
    public string Yapan { get; set; } = "";
}

/// <summary>Duyuru; Departman boşsa herkese.</summary>
public sealed class Duyuru : Varlik
{
    public string Baslik { get; set; } = "";
    public string Metin { get; set; } = "";
    public string Departman { get; set; } = "";
    /// <summary>
    /// Works together with DuyuruOkuma rows, which pair the announcement with a user and the time
    /// it was read.
    /// </summary>
    public bool OnayGerekli { get; set; }
    public DateOnly? Bitis { get; set; }
    public bool Aktif { get; set; } = true;
    public DateTime Zaman { get; set; }
    public string Yayinlayan { get; set; } = "";
}

public sealed class DuyuruOkuma : Varlik
{
    public int DuyuruId { get; set; }
    public int KullaniciId { get; set; }
    public DateTime Zaman { get; set; }
}

/// <summary>Bilgi bankası makalesi; her kayıtta Surum bir artar.</summary>
public sealed class BilgiMakale : Varlik
{
    public string Baslik { get; set; } = "";
    public string Kategori { get; set; } = "";
    public string Metin { get; set; } = "";
    public string Etiketler { get; set; } = "";
    public bool Aktif { get; set; } = true;
    /// <summary>
    /// Starts at 0 on a new article.
    /// </summary>
    public int Surum { get; set; }
    public DateTime Guncelleme { get; set; }
    public string Guncelleyen { get; set; } = "";
}

public sealed class VardiyaTanimi : Varlik
{
    public string Ad { get; set; } = "";
    public TimeOnly Baslangic { get; set; }
    /// <summary>
    /// TimeOnly carries no date, so a night shift such as 22:00–06:00 is stored with Bitis earlier
    /// than Baslangic.
    /// </summary>
    public TimeOnly Bitis { get; set; }
    public bool Aktif { get; set; } = true;
}

/// <summary>Bir kişinin bir günkü vardiyası (kişi + gün başına tek).</summary>
public sealed class VardiyaAtama : Varlik
{
    public int PersonelId { get; set; }
    public DateOnly Tarih { get; set; }
    /// <summary>
    /// Refers to a VardiyaTanimi row by id.
    /// </summary>
    public int VardiyaId { get; set; }
}
