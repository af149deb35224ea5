/*
 * Shared helpers for the tender pages that turn enum values into Turkish labels and row colours,
 * and format percentages. They also parse and write index coefficient text such as "a=0,3; b1=0,2"
 * and write it out as JSON. Exported bytes are saved to a file the user picks, and short info
 * notes are built.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

internal static class IhaleOrtak
{
    /// <summary>
    /// Any value not matched, including the cancelled state, falls to "İptal".
    /// </summary>
    public static string DurumAd(IhaleDurumu d)=>d switch
    {
        IhaleDurumu.Hazirlik=>"Hazırlık",IhaleDurumu.TeklifHazir=>"Teklif hazır",IhaleDurumu.TeklifVerildi=>"Teklif verildi",
        IhaleDurumu.Kazanildi=>"Kazanıldı",IhaleDurumu.Kaybedildi=>"Kaybedildi",_=>"İptal"
    };
    /// <summary>
    /// Any type other than the two named falls to "Karma".
    /// </summary>
    public static string TurAd(IhaleTeklifTuru t)=>t switch{IhaleTeklifTuru.BirimFiyat=>"Birim fiyat",IhaleTeklifTuru.AnahtarTeslim=>"Anahtar teslim götürü",_=>"Karma"};
    public static string KalemDurumAd(KalemDurumu d)=>d switch
    {
        KalemDurumu.Tamam=>"Tamam",KalemDurumu.Belirsiz=>"Kontrol et",KalemDurumu.EksikMiktar=>"Miktar eksik",
        KalemDurumu.EksikBirim=>"Birim eksik",KalemDurumu.Iptal=>"İptal (miktar sıfır)",_=>"Başlık"
    };
    /// <summary>
    /// Tamam gets one colour, Baslik gets no highlight, and every other status shares a second
    /// colour.
    /// </summary>
    public static string? KalemRenk(KalemDurumu d)=>d switch{KalemDurumu.Tamam=>"#183FBF7F",KalemDurumu.Baslik=>null,_=>"#22F0B42F"};
    public static string LisansAd(KaynakLisans l)=>l switch
    {
        KaynakLisans.KullaniciAktardi=>"Kullanıcı aktardı",KaynakLisans.Izinli=>"Kullanım izni var",
        KaynakLisans.Belirsiz=>"Lisans durumu belirsiz",_=>"Firmaya özel"
    };
    /// <summary>
    /// Null shows a dash; otherwise up to two decimals in Turkish format, e.g. 12.5 gives "%12,5"
    /// and 10 gives "%10".
    /// </summary>
    public static string Yuzde(decimal? d)=>d is null?"—":"%"+d.Value.ToString("0.##",new CultureInfo("tr-TR"));
    /// <summary>"a=0,3; b1=0,2" → {a:0,3;b1:0,2}. Biçim bozuk olursa İK hatasıyla kesilir — yarım hesaba güvenmeyiz.</summary>
    public static Dictionary<string,decimal> Endeksler(string metin)
    {
        var d=new Dictionary<string,decimal>();
        // Empty pieces are dropped, so a trailing ";" or blank lines do not raise an error.
        foreach(var p in metin.Split(new[]{';','\n','\r'},StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first "=" separates key and value; a piece without one stops the whole
            // parse.
            var r=p.Split('=',2);if(r.Length!=2)throw new IsKuraliHatasi($"\"{p.Trim()}\" anlaşılamadı. Biçim: a=0,3; b1=0,2");
            // Spaces are removed and the comma becomes a dot before invariant parsing, so " 0,3 "
            // yields 0.3.
            if(!decimal.TryParse(r[1].Trim().Replace(" ","").Replace(',','.'),NumberStyles.Number,CultureInfo.InvariantCulture,out var v))
                throw new IsKuraliHatasi($"\"{r[1].Trim()}\" sayı değil.");
            // Keys are trimmed, and a repeated key keeps its last value.
            d[r[0].Trim()]=v;
        }
        return d;
    }
    /// <summary>
    /// Writes with Turkish decimals, so {a:0.3} becomes "a=0,3", which Endeksler reads back.
    /// </summary>
    public static string EndeksYaz(Dictionary<string,decimal> d)=>string.Join("; ",d.Select(x=>x.Key+"="+x.Value.ToString(new CultureInfo("tr-TR"))));
    public static string JsonYaz(Dictionary<string,decimal> d)=>JsonSerializer.Serialize(d);
    /// <summary>Dosyayı kullanıcıya kaydettirip bir de açar.</summary>
    public static void DosyaKaydet(byte[] veri,string ad,string filtre)
    {
        // When Duman is set, it returns at once, with no dialog and no file.
        if(Uygulama.Mevcut.Duman)return;
        var d=new Microsoft.Win32.SaveFileDialog{FileName=ad,Filter=filtre};
        // A cancelled dialog returns without writing.
        if(d.ShowDialog()!=true)return;
        File.WriteAllBytes(d.FileName,veri);
        Bildirim.Goster("Kaydedildi: "+Path.GetFileName(d.FileName),BildirimTuru.Olumlu);
        // Opening the file with its associated program is best effort, and a failure is ignored
        // because the file is already saved.
        try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(d.FileName){UseShellExecute=true});}catch{/* açılmazsa dosya zaten yerinde */}
    }
    /// <summary>
    /// The bottom margin of 10 separates the note from the content below it.
    /// </summary>
    public static Border Not(string metin){var b=Ui.Uyari(metin,"bilgi");b.Margin=new Thickness(0,0,0,10);return b;}
}
