/*
 * Defines kuruş-based records for e-invoice submissions, bank statement lines and message results,
 * plus a test e-invoice provider that checks a submission's totals, stores accepted ones in memory
 * and returns a repeatable ETTN without sending anything.
 */
namespace WelvoLia.Core.Entegrasyon;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public sealed record EfKalem(string Ad, decimal Miktar, string Birim,
    long BirimFiyatKurus, int KdvOran, long MatrahKurus, long KdvKurus);

public sealed record EfGonderim(string BelgeNo, DateOnly Tarih,
    string SaticiVkn, string SaticiUnvan, string AliciVkn, string AliciUnvan, string AliciAdres,
    List<EfKalem> Kalemler, long MatrahKurus, long KdvKurus, long ToplamKurus);

public sealed record EfSonuc(string Ettn, string Durum, string Mesaj);

/// <summary>Banka hesap özeti kaydı. Tutar kuruş.</summary>
public sealed record BankaKaydi(string DisKimlik, DateOnly Tarih, long TutarKurus,
    string Aciklama, string KarsiAd, string KarsiIban);

public sealed record MesajSonuc(string Kimlik, string Durum);

/// <summary>Test/geliştirme: Gönderilen listesinde biriktirir.</summary>
public sealed class TestEFaturaSaglayici : IEFaturaSaglayici
{
    public readonly List<EfGonderim> Gonderilen = [];
    public string Ad => "Test (gerçek gönderim yok)";
    public bool Test => true;
    /// <summary>
    /// A 10-character VKN counts as a taxpayer when its last digit is odd, 11 characters give
    /// false, and any other length gives null.
    /// </summary>
    public bool? MukellefMi(string vkn)
        => vkn.Length == 10 ? (vkn[9] - '0') % 2 == 1 : vkn.Length == 11 ? false : null;

    public EfSonuc Gonder(EfGonderim f)
    {
        if (f.Kalemler.Count == 0) return new("", "TEST_RED", "Kalem yok.");
        // Rejects unless the item bases and item VAT each sum to the header values and base plus
        // VAT equals the total.
        if (f.Kalemler.Sum(k => k.MatrahKurus) != f.MatrahKurus ||
            f.Kalemler.Sum(k => k.KdvKurus) != f.KdvKurus ||
            f.MatrahKurus + f.KdvKurus != f.ToplamKurus)
            return new("", "TEST_RED", "Toplamlar kalemlerle tutmuyor.");
        Gonderilen.Add(f);
        // The same seller, document number, date and total always yield the same ETTN, built from
        // the first 16 hash bytes.
        string seed = $"{f.SaticiVkn}|{f.BelgeNo}|{f.Tarih:yyyyMMdd}|{f.ToplamKurus}";
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        var ettn = new Guid(h.AsSpan(0, 16));
        return new(ettn.ToString(), "TEST_KABUL", "Test sağlayıcı: belge GİB'e gönderilmedi.");
    }

    public EfSonuc Durum(string ettn) => new(ettn, "TEST_KABUL", "Test sağlayıcı.");
}
