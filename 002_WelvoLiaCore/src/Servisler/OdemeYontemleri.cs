using System;
using System.Collections.Generic;

namespace WelvoLia.Core.Servisler;

/// <summary>Ödeme yöntemlerinin grubu; formda hangi alanların görüneceğini belirler.</summary>
public enum OdemeGrup { Nakit, Havale, Kredi, CekSenet, Vadeli, Diger }

/// <summary>Tek ödeme yöntemi tanımı.</summary>
/// <param name="Kod">Yöntem anahtarı.</param>
/// <param name="Ad">Listede gösterilen metin.</param>
/// <param name="Grup">Yöntemin ait olduğu ödeme grubu.</param>
public sealed record OdemeYontemTanim(string Kod, string Ad, OdemeGrup Grup);

/// <summary>Kısmi ödeme girdisi.</summary>
public sealed class ParcaliOdemeGirdisi
{
    public int BelgeId { get; set; }
    public DateOnly Tarih { get; set; }
    /// <summary>Ödeme grubu anahtarı.</summary>
    public string Grup { get; set; } = "";
    /// <summary>
    /// Starts empty rather than null, so callers can add parts or loop without a null check.
    /// </summary>
    public List<OdemeParcasi> Parcalar { get; set; } = [];
}

/// <summary>
/// One part of a split payment; a payment is split across several of these, each with its own
/// method, amount and document details.
/// </summary>
public sealed class OdemeParcasi
{
    /// <summary>Firma hesabı.</summary>
    public int? HesapId { get; set; }
    /// <summary>
    /// Amounts are whole kuruş in a long, so sums stay exact without floating-point rounding.
    /// </summary>
    public long TutarKurus { get; set; }
    /// <summary>Taksit sayısı.</summary>
    public int Taksit { get; set; }
    /// <summary>
    /// Commission is kept in kuruş too, separate from the part amount.
    /// </summary>
    public long KomisyonKurus { get; set; }
    public string Yontem { get; set; } = "";
    public string KartBanka { get; set; } = "";
    public string Referans { get; set; } = "";
    public string KarsiIban { get; set; } = "";
    /// <summary>Evrak no.</summary>
    public string EvrakNo { get; set; } = "";
    /// <summary>Senet/Çek alacaklı/borçlusu.</summary>
    public string IlgiliKisi { get; set; } = "";
    public string Aciklama { get; set; } = "";
    /// <summary>Evrakın ödeme tarihi.</summary>
    public DateOnly? EvrakVade { get; set; }
}
