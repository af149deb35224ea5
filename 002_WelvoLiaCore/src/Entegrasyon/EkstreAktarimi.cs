using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Entegrasyon;

/// <summary>Ekstre aktarımı SONUCU: kaç satır okundu, kaçı eklendi, kaçı tekrar,
/// kaçında eşleşme önerisi çıktı; ayrıca uyarılar.</summary>
public sealed record EkstreAktarimSonucu(int Satir, int Eklenen, int Tekrar, int EslesmeOnerisi, List<string> Uyarilar);

/// <summary>Banka hareket taslağı ile eşleşebilecek bir defter hareketi ve aradaki gün farkı.</summary>
public sealed record BankaEslesmeOnerisi(BankaHareketTaslagi Taslak, Hareket Hareket, int GunFarki);

/// <summary>Bir banka için o anki durum: programdaki bakiye, varsa ekstre bakiyesi ve fark,
/// bekleyen taslakların adedi ve toplamı.</summary>
public sealed record BankaMutabakat(DateOnly Tarih, long ProgramBakiye, long? EkstreBakiye, long? Fark, int BekleyenAdet, long BekleyenToplam);
