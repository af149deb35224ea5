/*
 * Declares two IsKuraliHatasi subclasses: OnayBekliyor carries a TalepId with its message, and
 * OnayKarariHatasi carries only a message. Any handler catching IsKuraliHatasi catches both.
 */
namespace WelvoLia.Core.Servisler;

using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

public sealed class OnayBekliyor : IsKuraliHatasi
{
    public OnayBekliyor(string mesaj, int talepId) : base(mesaj) { TalepId = talepId; }
    public int TalepId { get; }
}

public sealed class OnayKarariHatasi : IsKuraliHatasi
{
    public OnayKarariHatasi(string mesaj) : base(mesaj) { }
}
