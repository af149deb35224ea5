using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Puantaj kaydı girdisi.</summary>
public sealed record CalismaGirdisi(int PersonelId, DateOnly Tarih, decimal? Saat = null, decimal? Gun = null,
    CalismaDurumu Durum = CalismaDurumu.Calisti, decimal FazlaSaat = 0, int? SantiyeId = null, int? AtolyeId = null,
    string Aciklama = "", bool Degistir = false);
