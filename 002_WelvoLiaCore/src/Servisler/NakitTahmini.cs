namespace WelvoLia.Core.Servisler;

/// <summary>Nakit akışı senaryosu; sıra ekrandaki seçim sırasıdır.</summary>
public enum NakitSenaryo { Normal, Iyimser, Kotumser }

/// <summary>Tahmin seçeneği: ufuk (gün), senaryo, ücretler katılsın mı.</summary>
public sealed record NakitSecenek(int Gun, NakitSenaryo Senaryo = NakitSenaryo.Normal, bool Ucretler = false);

/// <summary>Bir dönem (gün ya da hafta): giriş, çıkış, dönem sonu bakiye ve kalemler; Kesin* kayıtlı vadeli kısımdır.</summary>
public sealed record NakitHafta(int No, DateOnly Bas, DateOnly Bit, long Giris, long Cikis, long Bakiye,
    List<string> Kalemler, long KesinGiris, long KesinCikis);

/// <summary>Nakit akışı tahmini; tutarlar kuruş.</summary>
public sealed record NakitTahmini(long Baslangic, List<NakitHafta> Haftalar, List<string> Varsayimlar,
    long VadesiGecenAlacak, int Gun, NakitSenaryo Senaryo, bool Ucretler);

/// <summary>Cari risk durumu: açık alacak + portföydeki çek/senet (+ eklenecek) limitle karşılaştırılır.
/// Limit 0 = limit yok.</summary>
public sealed record RiskDurumu(int CariId, string Cari, long Limit, long AcikAlacak, long Portfoy, long Toplam)
{
    public bool Asti => Limit > 0 && Toplam > Limit;
}
