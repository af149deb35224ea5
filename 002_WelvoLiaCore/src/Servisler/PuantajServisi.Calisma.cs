/*
 * Immutable records carrying work-entry data: a checked preview of one input with its error text,
 * a per-person save outcome, and a flat row describing one recorded entry.
 */
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed record CalismaOnizleme(CalismaGirdisi Girdi, string Personel, UcretTuru Tur, string Miktar,
    string Mevcut, long? TahminiKurus, string Hata)
{
    /// <summary>
    /// Only an exactly empty error string counts as valid; a whitespace-only message still marks
    /// the preview invalid.
    /// </summary>
    public bool Gecerli => Hata == "";
}

public sealed record CalismaSonucu(int PersonelId, string Personel, bool Basarili, string Mesaj);

public sealed record CalismaKaydiSatir(string Tur, int? ParcaId, int PersonelId, string Personel,
    UcretTuru UcretTuru, DateOnly Tarih, int? SantiyeId, int? AtolyeId, string Miktar, int FazlaDk,
    string YapilanIs, string Aciklama);
