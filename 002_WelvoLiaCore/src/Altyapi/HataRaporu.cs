/*
 * Masks personal data in exception text before an error report is sent: Temizle hides e-mail
 * addresses, user-folder names, TR IBANs and long digit runs, and Hazirla builds an anonymous
 * report object from the cleaned innermost exception and the cleaned full trace.
 */
using System.Text.RegularExpressions;

namespace WelvoLia.Core.Altyapi;

/// <summary>Hata raporu denetlenir: e-posta / IBAN / kullanıcı klasör adı gitmez (KVKK).</summary>
public static partial class HataRaporu
{
    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")] private static partial Regex Eposta();
    [GeneratedRegex(@"([A-Za-z]:\\(?:Users|Kullanıcılar|Documents and Settings)\\)[^\\\r\n""']+", RegexOptions.IgnoreCase)]
    private static partial Regex Klasor();
    [GeneratedRegex(@"TR\d{2}[ \d]{20,30}", RegexOptions.IgnoreCase)] private static partial Regex Iban();
    [GeneratedRegex(@"\d{10,}")] private static partial Regex UzunSayi();

    public static string Temizle(string s)
    {
        s ??= "";
        s = Eposta().Replace(s, "[e-posta]");
        // "$1…" keeps the drive and profile prefix and hides only the folder name, so
        // C:\Users\ali\x becomes C:\Users\…\x.
        s = Klasor().Replace(s, "$1…");
        // Runs before UzunSayi so a spaceless IBAN becomes [IBAN] rather than TR[sayı].
        s = Iban().Replace(s, "[IBAN]");
        return UzunSayi().Replace(s, "[sayı]");
    }

    public static object Hazirla(Exception e, string cihaz, string surum, string ekran, string jeton)
    {
        // Type and message come from the innermost exception, while the trace is taken from the
        // outer e, whose ToString includes the inner exceptions.
        var kok = e; while (kok.InnerException != null) kok = kok.InnerException;
        string izle = Temizle(e.ToString());
        return new { cihaz, uygulama = surum, ekran, jeton, tip = kok.GetType().FullName ?? "Exception", mesaj = Temizle(kok.Message),
                     izleme = izle.Length > 12000 ? izle[..12000] : izle };
    }
}
