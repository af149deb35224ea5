using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Ekim bazında maliyet kırılımı (TL).</summary>
public sealed record EkimMaliyet(
    Ekim Ekim,
    string Tarla,
    long Girdi,
    long Iscilik,
    long KiraPayi,
    long Toplam,
    decimal HasatKg,
    decimal? VerimKgDekar,
    long? KgMaliyet);

/// <summary>
/// İlaçlama bekleme süresi sonucu: ilaçlama tarihi ve en erken hasat tarihi.
/// </summary>
public sealed record IlacBekleme(
    Ekim Ekim,
    string Ilac,
    DateOnly Ilaclama,
    DateOnly HasatEnErken);
