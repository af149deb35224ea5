using System.IO.Compression;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.IhaleSistemi;

// ── Poz Kütüphanesi — içe aktarma ──────────────────────────────────────────

/// <summary>İçe aktarma sonucu — sihirbaz özeti gösterir.</summary>
public sealed record PozIceAktarSonuc(int Eklenen, int Guncellenen, int Atlanan, List<string> Uyarilar)
{
    /// <summary>
    /// Set with init only, so it stays null unless the importer fills it.
    /// </summary>
    public PozKaynak? Kaynak { get; init; }
}

/// <summary>Eşleme önizleme sonucu.</summary>
public sealed record EslesmeSonuc(int Eslesen, List<IhaleKalem> Eslesmeyen);

/// <summary>Fark raporu — iki pozlistesi karşılaştırmasının tek bir pozu.</summary>
public sealed record PozFark(Poz? Eski, Poz? Yeni, decimal? OranYuzde);

/// <summary>Fark raporu toplamı — eklenen/kaldırılan/değişen/aynı sayıları.</summary>
public sealed record PozKarsilastirma(
    List<Poz> Eklenen,
    List<Poz> Kaldirilan,
    List<PozFark> Degisen,
    int Ayni);
