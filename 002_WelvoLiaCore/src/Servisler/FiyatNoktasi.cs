/*
 * Immutable value-equality record holding a date, Tedarikci, decimal Miktar, Birim, a whole-number
 * long BirimFiyatKurus and BelgeNo.
 */
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed record FiyatNoktasi(DateOnly Tarih, string Tedarikci, decimal Miktar, string Birim, long BirimFiyatKurus, string BelgeNo);
