/*
 * Builds the backup section of the settings page and runs a restore from a chosen backup file. The
 * section offers a password form, buttons to back up now, back up to another folder, pick the
 * automatic backup folder and restore, plus an auto-backup checkbox and a table of recent backups.
 * Handlers that change saved state call Tekrar afterwards so the page reflects the new values.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using Microsoft.Win32;

namespace WelvoLia.App.Sayfalar;

public sealed partial class AyarlarSayfasi : Sayfa
{
    private UIElement Yedekleme()
    {
        // An empty default means that when no backup has been recorded, the parse below fails and
        // the page shows "yok".
        var son = Db.AyarAl("son_yedek", "");
        var parola = new Form().Sifre("p1", "Yedek parolası (en az 8 karakter)", true).Sifre("p2", "Tekrar", true);
        var parolaBtn = Ui.Dugme(U.YedekParolasiVar ? "Parolayı değiştir" : "Parolayı belirle", () =>
        {
            var a = parola.Metin("p1");
            // A mismatch between the two fields stops the handler here, before anything is stored.
            if (a != parola.Metin("p2")) throw new IsKuraliHatasi("Parolalar aynı değil.");
            U.YedekParolasiYaz(a);
            Bildirim.Goster("Yedek parolası bu bilgisayarda saklandı (DPAPI).", BildirimTuru.Olumlu);
            Tekrar();
        }, "BirincilDugme");
        var yedekAl = Ui.Dugme("Şimdi yedek al", () =>
        {
            var dosya = U.YedekAl(null, null, "elle");
            Bildirim.Goster("Yedek alındı: " + Path.GetFileName(dosya), BildirimTuru.Olumlu);
            Tekrar();
        }, "BirincilDugme");
        var baskaYer = Ui.Dugme("Başka yere yedek al…", () =>
        {
            var klasor = new OpenFolderDialog { Title = "Yedek klasörü (USB / ağ / bulut eşitleme klasörü)" };
            if (klasor.ShowDialog() != true) return;
            // A null password is passed when one is already stored; otherwise the user is asked
            // for a password for this backup only.
            var p = U.YedekParolasiVar ? null : Ui.Sor("Yedek parolası", "Bu yedek için parola:", "", true);
            Bildirim.Goster("Yedek alındı: " + U.YedekAl(klasor.FolderName, p, "elle"), BildirimTuru.Olumlu);
        });
        var klasorBtn = Ui.Dugme("Otomatik yedek klasörü…", () =>
        {
            var k = new OpenFolderDialog();
            if (k.ShowDialog() != true) return;
            new AyarServisi(Db, O).Yaz("yedek_klasor", k.FolderName);
            Db.SaveChanges();
            Tekrar();
        });
        // The setting defaults to "acik", so auto backup counts as on until it is explicitly
        // turned off.
        var oto = new System.Windows.Controls.CheckBox { Content = "Otomatik yedek (günde bir ve kapanışta)", IsChecked = Db.AyarAl("otomatik_yedek", "acik") == "acik" };
        oto.Click += (_, _) => Ui.Guvenli(() => { new AyarServisi(Db, O).Yaz("otomatik_yedek", oto.IsChecked == true ? "acik" : "kapali"); Db.SaveChanges(); });
        var geri = Ui.Dugme("Yedekten geri yükle…", GeriYukle, "TehlikeDugme");
        var gecmis = new Tablo()
            .Kolon<FileInfo>("Dosya", f => f.Name, KolonTuru.Metin, 3)
            .Kolon<FileInfo>("Zaman", f => f.LastWriteTime, KolonTuru.TarihSaat)
            .Kolon<FileInfo>("Boyut", f => $"{f.Length / 1024:N0} KB", KolonTuru.Metin);
        try
        {
            // Lists only the 50 newest .amyedek files, newest first, from the backup folder.
            gecmis.Doldur(new DirectoryInfo(U.YedekKlasoru).GetFiles("*.amyedek")
                .OrderByDescending(f => f.LastWriteTime).Take(50).ToList());
        }
        catch { }
        gecmis.Grid.MaxHeight = 260;

        return Ui.Dikey(
            Ui.Kart(Ui.Dikey(
                Ui.Stil("Yedek parolası", "BolumBaslik"),
                Ui.Metin("Yedekler AES-256 ile şifrelenir. Parolayı unutursanız yedek AÇILAMAZ; güvenli bir yerde saklayın. MIVODOR bu parolayı bilmez.", 12.5, "Metin2"),
                Ui.Bosluk(8), parola.Ciz(2), parolaBtn)),
            Ui.Bosluk(12),
            Ui.Kart(Ui.Dikey(
                Ui.Stil("Yedekler", "BolumBaslik"),
                Ui.Metin("Son yedek: " + (DateTime.TryParse(son, out var s) ? s.ToString("dd.MM.yyyy HH:mm") : "yok") + " · Klasör: " + U.YedekKlasoru, 12.5, "Metin2"),
                Ui.Bosluk(8), oto, Ui.Bosluk(8),
                Ui.Yatay(yedekAl, baskaYer, klasorBtn, geri),
                Ui.Bosluk(10), gecmis.Grid)));
    }

    private void GeriYukle()
    {
        var dlg = new OpenFileDialog { Filter = "MIVODOR yedeği|*.amyedek", InitialDirectory = U.YedekKlasoru };
        if (dlg.ShowDialog() != true) return;
        var p = Ui.Sor("Yedek parolası", "Bu yedeğin parolası:", "", true);
        // A cancelled prompt or an empty password ends the restore silently.
        if (string.IsNullOrEmpty(p)) return;
        var (gecici, anahtar, bilgi) = Yedek.Ac(dlg.FileName, p);
        // The temporary file from Yedek.Ac is deleted on every early exit (wrong firm, failed
        // check, declined prompt), so it does not outlive an aborted restore.
        if (bilgi.FirmaId != U.Firma.FirmaId)
        {
            File.Delete(gecici);
            throw new IsKuraliHatasi("Bu yedek başka bir firmaya ait (" + bilgi.FirmaAd + "). Yalnız aynı firmanın yedeği geri yüklenebilir.");
        }
        // The check runs only after the firm match, and a failure still removes the temporary file
        // before the exception continues.
        try { U.KritikDogrula("Yedekten geri yükleme"); }
        catch { File.Delete(gecici); throw; }
        if (!Ui.Onayla("Geri yükle", $"{bilgi.Zaman:dd.MM.yyyy HH:mm} tarihli yedek ({bilgi.ProgramSurumu}) geri yüklenecek. Şu anki veriler önce 'geri-yukleme-oncesi' olarak saklanır. Program yeniden açılacak.", "Geri yükle", true))
        {
            File.Delete(gecici);
            return;
        }
        // Firm and database path are read into locals before U.Cikis, so the restore and the key
        // write use the values from before that call.
        var firma = U.Firma;
        var hedef = firma.Db.DosyaYolu;
        // The audit entry is written and saved while the current database is still open, before it
        // is replaced.
        firma.Db.Kaydet("yedek.geri", "Firma", firma.FirmaId, Path.GetFileName(dlg.FileName));
        firma.Db.SaveChanges();
        U.Cikis();
        Yedek.GeriYukle(gecici, hedef);
        // The key returned by Yedek.Ac is stored for this firm after the file is restored.
        U.Depo.VeriAnahtariYaz(firma.FirmaId, anahtar);
        Bildirim.Goster("Geri yükleme tamamlandı. Yeniden giriş yapın.", BildirimTuru.Olumlu);
    }
}
