using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed class BarkodServisi:ServisTemeli
{
    public BarkodServisi(FirmaDb db,Oturum o):base(db,o)
    {
    }

    /// <summary>
    /// Denetim karakterlerini atar, "MIVODOR:URUN:" önekini kaldırır ve
    /// kodu en fazla 128 karakterle sınırlar.
    /// </summary>
    public static string Temizle(string ham)
    {
        // Control characters are dropped before trimming, so a scanner's trailing newline or tab
        // never reaches the lookup; null input becomes an empty code.
        var kod=new string((ham??"").Where(c=>!char.IsControl(c)).ToArray()).Trim();
        if(kod.StartsWith("MIVODOR:URUN:",StringComparison.OrdinalIgnoreCase))
            kod=kod[13..].Trim();
        return kod.Length<=128?kod:kod[..128];
    }

    /// <summary>
    /// 8, 12 ya da 13 haneli sayısal kodlarda (EAN-8/UPC-A/EAN-13) son haneyi
    /// kontrol hanesi olarak doğrular. Diğer kodlar kontrol hanesi
    /// taşımadığından geçerli sayılır.
    /// </summary>
    public static bool KontrolHanesiGecerli(string kod)
    {
        // Kontrol hanesi taşımayan kodlar
        if(!kod.All(char.IsDigit)||kod.Length!=8&&kod.Length is not 12 and not 13)
            return true;

        var h=kod.Select(c=>c-'0').ToArray();
        var n=h.Length;
        int toplam=0;
        for(int i=0;i<n-1;i++)   // son hane kontrol hanesi
        {
            // Kontrol hanesinden sola doğru sayıldığında tek konumdaki
            // hanelerin ağırlığı 3, diğerlerinin 1'dir.
            int ag=(n-1-i)%2==1?3:1;
            toplam+=h[i]*ag;
        }
        // The outer modulo maps a sum that is already a multiple of 10 to digit 0 instead of 10.
        // Example: EAN-8 "96385074" has a weighted sum of 60, so the check digit is 0.
        int kontrol=(10-toplam%10)%10;
        return kontrol==h[n-1];
    }

    public sealed record Sonuc(Urun? Urun,string Kod,string Mesaj,bool Gecersiz);

    public Sonuc Bul(string ham)
    {
        O.Gor("stok","stok.gor");
        var kod=Temizle(ham);
        if(kod.Length<3)return new Sonuc(null,kod,"Kod okunamadı ya da çok kısa.",true);
        if(!KontrolHanesiGecerli(kod))
            return new Sonuc(null,kod,$"{kod}: kontrol hanesi tutmuyor (yanlış okunmuş olabilir). Yeniden okutun.",true);
        // Lookup order is exact barcode, then exact code, then a case-insensitive code match. The
        // last step loads every product into memory, so it runs only when both exact queries fail.
        var u=Db.Urunler.AsNoTracking().FirstOrDefault(x=>x.Aktif&&x.Barkod==kod)??
              Db.Urunler.AsNoTracking().FirstOrDefault(x=>x.Aktif&&x.Kod==kod)??
              Db.Urunler.AsNoTracking().ToList().FirstOrDefault(x=>x.Aktif&&string.Equals(x.Kod,kod,StringComparison.OrdinalIgnoreCase));
        // Not found is reported with Gecersiz false, keeping it apart from an unreadable or
        // bad-check-digit scan.
        return u!=null?new Sonuc(u,kod,u.Ad,false):new Sonuc(null,kod,$"{kod} barkodlu ürün yok.",false);
    }
}
