using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Talep × portföy eşleştirme sonucu: portföy, talep, puan ve uymayan kriterler.</summary>
public sealed record Eslesme(Portfoy Portfoy, EmlakTalep Talep, int Puan, List<string> Uymayan);
