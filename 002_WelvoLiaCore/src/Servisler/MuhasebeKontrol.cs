using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Bir firma veritabanının konsolidasyon girdisi.</summary>
public sealed record KonsGirdi(string FirmaId, string Ad, FirmaDb Db, Oturum O,
    string ParaBirimi = "TRY", decimal OrtalamaKur = 1m, decimal KapanisKur = 1m);

/// <summary>Bir firmanın konsolidasyon toplamları ve firmalar arası tutarları.</summary>
public sealed record KonsSirket(string FirmaId, string Ad, string ParaBirimi,
    long Gelir, long Gider, long Alacak, long Borc,
    Dictionary<string, long> IcSatis, Dictionary<string, long> IcAlis,
    Dictionary<string, long> IcAlacak, Dictionary<string, long> IcBorc, string? Hata);

/// <summary>A ile B arasındaki karşılıklı değer farkı.</summary>
public sealed record KonsFark(string A, string B, string Kalem, long ATarafi, long BTarafi, long Fark);
