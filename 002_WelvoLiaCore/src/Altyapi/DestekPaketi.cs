/*
 * Builds the plain-text support diagnostic report. It writes a header with the program version,
 * operating system, screen size and a timestamp. It then writes one line per health check and one
 * line per recent log entry, each passed through HataRaporu.Temizle before it is appended.
 */
using System.Text;

namespace WelvoLia.Core.Altyapi;

/// <summary>Desteğe gönderilecek teşhis dosyası; kişisel bilgi <see cref="HataRaporu.Temizle"/> ile ayıklanır.</summary>
public static class DestekPaketi
{
    public static string Olustur(string surum, string isletimSistemi, string cozunurluk,
        IEnumerable<(string Ad, string Durum, string Deger)> saglik, IEnumerable<string> sonKayitlar, DateTime zaman)
    {
        var s = new StringBuilder();
        s.AppendLine("MIVODOR ONE — destek teşhis dosyası");
        s.AppendLine($"Oluşturma: {zaman:dd.MM.yyyy HH:mm:ss}");
        s.AppendLine($"Program sürümü: {surum}");
        s.AppendLine($"İşletim sistemi: {isletimSistemi}");
        s.AppendLine($"Ekran: {cozunurluk}");
        s.AppendLine().AppendLine("== Sistem sağlığı ==");
        // Temizle runs on the whole formatted line, so the name, status and value are cleaned
        // together.
        foreach (var (ad, durum, deger) in saglik) s.AppendLine(HataRaporu.Temizle($"{ad}: {durum} — {deger}"));
        s.AppendLine().AppendLine("== Son günlük kayıtları ==");
        foreach (var k in sonKayitlar) s.AppendLine(HataRaporu.Temizle(k));
        return s.ToString();
    }
}
