/*
 * Builds the attachment section used in the add, payment and edit windows for a document or
 * movement, given belgeId and hareketId. It lists stored attachments with open and remove buttons
 * and offers an add button for picking several files. Each use of F builds a new
 * FinansGirisServisi over U.Db and U.O, which does the listing, adding, removing and reading.
 * After any add or remove, the caller's yenile callback rebuilds the view. Opening writes the
 * bytes to a temp folder and hands the file to the shell.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Ekleme / ödeme / düzenleme pencerelerinde fiş, fatura, dekont yüklemeyi sağlar.</summary>
public static class FinansEkleri
{
    private static Uygulama U => Uygulama.Mevcut;
    private static FinansGirisServisi F => new(U.Db, U.O);

    /// <summary>Halihazırdaki ekleri gösterip ek ekleyen / aç / kaldır bölümünü döndürür.</summary>
    public static FrameworkElement Bolum(int? belgeId, int? hareketId, Action yenile)
    {
        var p = new StackPanel();
        p.Children.Add(Ui.Stil("Fiş / fatura / dekont ekleri", "BolumBaslik"));
        var l = F.Ekler(belgeId, hareketId);
        // With no attachments, a hint naming the accepted types and size limit replaces the list.
        if (l.Count == 0) p.Children.Add(Ui.Metin("Ek yok. PDF, JPG, PNG, WEBP ya da HEIC (en çok 10 MB).", 11.5, "Metin3", sar: true));
        foreach (var e in l)
        {
            // The id is copied into a local so the button lambdas capture this attachment's id.
            var id = e.Id;
            // Size is shown in whole KB, for example 3000 bytes gives 2.93, printed as "3 KB".
            var satir = Ui.Yatay(
                Ui.Metin($"{e.Ad} · {e.Boyut / 1024.0:0} KB · {e.Yukleyen} · {Tarih.Yaz(e.Yukleme)}", 12, "Metin2", sar: true),
                new Border { Width = 8 },
                Ui.Dugme("Aç", () => Ac(id), "HayaletDugme"));
            // The remove button is added only when U.O.Var accepts "muhasebe.iptal".
            if (U.O.Var("muhasebe.iptal"))
                satir.Children.Add(Ui.Dugme("Kaldır", () =>
                {
                    if (Ui.Onayla("Eki kaldır", e.Ad + " kaldırılsın mı? (İz kalır.)", "Kaldır", true))
                    {
                        F.EkKaldir(id);
                        yenile();
                    }
                }, "HayaletDugme"));
            p.Children.Add(satir);
        }
        // The add button appears only when U.O.Var accepts "muhasebe.yaz".
        if (U.O.Var("muhasebe.yaz"))
            p.Children.Add(Ui.Dugme("+ Ek ekle", () =>
            {
                var d = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = "Fiş / fatura / dekont|*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.heic;*.heif" };
                if (d.ShowDialog() != true) return;
                var hatalar = new List<string>();
                foreach (var yol in d.FileNames)
                {
                    // A rule error on one file is collected so the rest are still saved; other
                    // exceptions are not caught here.
                    try { F.EkEkle(belgeId, hareketId, System.IO.Path.GetFileName(yol), System.IO.File.ReadAllBytes(yol)); }
                    catch (IsKuraliHatasi ex) { hatalar.Add(System.IO.Path.GetFileName(yol) + ": " + ex.Message); }
                }
                if (hatalar.Count > 0) Bildirim.Goster(string.Join(" · ", hatalar), BildirimTuru.Uyari);
                else Bildirim.Goster("Ek kaydedildi.", BildirimTuru.Olumlu);
                // The view is refreshed whether or not some files were rejected.
                yenile();
            }, "", "Fiş, fatura ya da dekont görüntüsü"));
        return p;
    }

    private static void Ac(int ekId)
    {
        // The attachment is read before the U.Duman check, so that path still reads it but writes
        // and opens nothing.
        var (ad, veri) = F.EkOku(ekId);
        if (U.Duman) return;
        // Dosyayı uygulamaya özel geçici klasöre yazıp oradan açarız.
        var klasor = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MIVODOR-ONE-belgeler");
        System.IO.Directory.CreateDirectory(klasor);
        // The name is prefixed with the attachment id and stripped of invalid file-name
        // characters, so id 7 named "a|b.pdf" becomes "f7-ab.pdf".
        var yol = System.IO.Path.Combine(klasor, $"f{ekId}-{new string(ad.Where(c => !System.IO.Path.GetInvalidFileNameChars().Contains(c)).ToArray())}");
        // If an earlier copy is still held open by a viewer, that copy of the same attachment is opened.
        try { System.IO.File.WriteAllBytes(yol, veri); }
        catch (System.IO.IOException) when (System.IO.File.Exists(yol)) { }
        // If the shell cannot open the file, the user is told where it was saved.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(yol) { UseShellExecute = true }); }
        catch (Exception) { Bildirim.Goster("Dosya kaydedildi: " + yol, BildirimTuru.Uyari); }
    }
}
