namespace WelvoLia.Core.Veri;

/// <summary>Belgenin bağlı olduğu birim (kapsamlı oturumda otomatik yazılır).</summary>
public sealed class BelgeBirim : Varlik
{
    public int BelgeId { get; set; }
    public int BirimId { get; set; }
}

/// <summary>Belgesiz kaynağın (tur: "cari", "hesap", "depo") bağlı olduğu birim.</summary>
public sealed class BirimKaynak : Varlik
{
    public string Tur { get; set; } = "";
    public int KayitId { get; set; }
    public int BirimId { get; set; }
}

/// <summary>Belgenin maliyet merkezi (birim bağından ayrı).</summary>
public sealed class BelgeMaliyetMerkezi : Varlik
{
    public int BelgeId { get; set; }
    public int MaliyetMerkeziId { get; set; }
}

/// <summary>Kullanıcının birim kapsamı; Bitis null ise süresiz.</summary>
[Denetlenir]
public sealed class KurumsalKapsam : Varlik
{
    public int KullaniciId { get; set; }
    public int BirimId { get; set; }
    public bool AltBirimler { get; set; }
    public KapsamRolu Rol { get; set; }
    public DateOnly Baslangic { get; set; }
    public DateOnly? Bitis { get; set; }
    public string Not { get; set; } = "";
    public string Veren { get; set; } = "";
}

/// <summary>Erişim gözden geçirmesi kaydı.</summary>
[Denetlenir]
public sealed class KapsamGozden : Varlik
{
    public DateTime Zaman { get; set; }
    public string Yapan { get; set; } = "";
    public int Onaylanan { get; set; }
    public int Kaldirilan { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>Birim bütçesi: gelir ya da gider, dönem, tutar ve uyarı eşiği (%).</summary>
[Denetlenir]
public sealed class KurumsalButce : Varlik
{
    public int BirimId { get; set; }
    public bool Gelir { get; set; }
    public DateOnly Bas { get; set; }
    public DateOnly Bit { get; set; }
    public long TutarKurus { get; set; }
    public int UyariYuzde { get; set; } = 85;
    public string Not { get; set; } = "";
}

[Denetlenir]
public sealed class KurumsalKadro : Varlik
{
    public int BirimId { get; set; }
    public int PlanSayi { get; set; }
}

/// <summary>Grup şirketinin cari kaydı ↔ MIVODOR firma kimliği.</summary>
[Denetlenir]
public sealed class GrupSirketi : Varlik
{
    public int CariId { get; set; }
    public string GrupFirmaId { get; set; } = "";
    public string Ad { get; set; } = "";
}
