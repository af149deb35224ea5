/*
 * Personnel entities: the staff card, granted leaves, self-service leave requests, attendance
 * codes, daily attendance rows and timed work segments, plus the CalismaDurumu enum. Records point
 * to a person through PersonelId and to an attendance code through KodId. Durations are whole
 * minutes, so 7 h 30 min is stored as 450. The seeding in Kurulum adds seven standard codes.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Personel kartı. Ücret alan bazlı şifreli tutulur; geçmiş "tarih:tür;..." biçiminde.</summary>
[Denetlenir]
public sealed class Personel : Varlik
{
    public string No { get; set; } = "";
    public string AdSoyad { get; set; } = "";
    public string Departman { get; set; } = "";
    public string Gorev { get; set; } = "";
    public DateOnly? GirisTarihi { get; set; }
    /// <summary>
    /// Null while the person has no recorded exit date.
    /// </summary>
    public DateOnly? CikisTarihi { get; set; }
    public PersonelDurumu Durum { get; set; }
    public string Telefon { get; set; } = "";
    public string Eposta { get; set; } = "";
    public string Adres { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public SigortaDurumu SigortaDurumu { get; set; }
    public DateOnly? SgkGirisTarihi { get; set; }
    public string SigortaAciklama { get; set; } = "";
    /// <summary>Ücret girilmemiş kart saatlik ve boş ücretle başlar (PersonelServisi.UcretYaz bunu "ücretsiz" sayar).</summary>
    public UcretTuru UcretTuru { get; set; } = UcretTuru.Saatlik;
    /// <summary>
    /// The card holds the wage only in this encrypted text form; there is no plain wage field.
    /// </summary>
    [GizliAlan] public string UcretSifreli { get; set; } = "";
    public string UcretTurGecmisi { get; set; } = "";
    [GizliAlan] public string UcretGecmisiSifreli { get; set; } = "";
}

/// <summary>Personel izni (izin günleri puantaja izin / rapor koduyla işlenir).</summary>
[Denetlenir]
public sealed class PersonelIzin : Varlik
{
    public int PersonelId { get; set; }
    public string Tur { get; set; } = "";
    public DateOnly Baslangic { get; set; }
    public DateOnly Bitis { get; set; }
    public string Aciklama { get; set; } = "";
}

/// <summary>Çalışanın self-servis izin talebi; onaylanınca PersonelIzin olur.</summary>
[Denetlenir]
public sealed class IzinTalebi : Varlik
{
    public int PersonelId { get; set; }
    public string Tur { get; set; } = "";
    public DateOnly Baslangic { get; set; }
    public DateOnly Bitis { get; set; }
    public string Aciklama { get; set; } = "";
    public DateTime Zaman { get; set; }
    public IzinTalepDurumu Durum { get; set; }
    /// <summary>
    /// Nullable id of the PersonelIzin created on approval; Karar and KararVeren record the
    /// decision.
    /// </summary>
    public int? IzinId { get; set; }
    public string Karar { get; set; } = "";
    public string KararVeren { get; set; } = "";
}

/// <summary>Puantaj kodu (Ç, İ, R, HT…).</summary>
public sealed class PuantajKodu : Varlik
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public PuantajKoduTuru Tur { get; set; }
    /// <summary>
    /// Hex colour that defaults to white; the codes seeded in Kurulum do not set it, so they all
    /// start white.
    /// </summary>
    public string Renk { get; set; } = "#FFFFFF";
    /// <summary>
    /// Seeding sets this true only for Ç and FM, so leave, report, absence and holiday codes do not
    /// count as worked time.
    /// </summary>
    public bool CalismaSayilir { get; set; }
    public bool Aktif { get; set; } = true;
}

/// <summary>Personelin bir günlük puantajı; süreler dakika.</summary>
[Denetlenir]
public sealed class PuantajGun : Varlik
{
    public int PersonelId { get; set; }
    public DateOnly Tarih { get; set; }
    /// <summary>
    /// Nullable, so a day can hold minutes or clock times without a code.
    /// </summary>
    public int? KodId { get; set; }
    public int NormalDk { get; set; }
    public int FazlaDk { get; set; }
    public int MolaDk { get; set; }
    /// <summary>
    /// Optional clock times, kept separately from the minute totals above.
    /// </summary>
    public TimeOnly? Giris { get; set; }
    public TimeOnly? Cikis { get; set; }
    public int? SantiyeId { get; set; }
    public int? AtolyeId { get; set; }
    public string Aciklama { get; set; } = "";
}

/// <summary>Günün şantiye / atölyede saat aralıklı çalışma parçası.</summary>
[Denetlenir]
public sealed class CalismaParcasi : Varlik
{
    public int PersonelId { get; set; }
    public DateOnly Tarih { get; set; }
    public int? SantiyeId { get; set; }
    public int? AtolyeId { get; set; }
    public TimeOnly Baslangic { get; set; }
    public TimeOnly Bitis { get; set; }
    public int MolaDk { get; set; }
    /// <summary>
    /// Segment length in minutes, stored here rather than derived from Baslangic, Bitis and MolaDk.
    /// </summary>
    public int SureDk { get; set; }
    public int FazlaDk { get; set; }
    public string YapilanIs { get; set; } = "";
    public string Aciklama { get; set; } = "";
}

/// <summary>Çalışma kaydında günün durumu (CalismaKaydiServisi).</summary>
public enum CalismaDurumu { Calisti, UcretliIzin, UcretsizIzin, Rapor, Devamsiz, ResmiTatil, HaftaTatili }
