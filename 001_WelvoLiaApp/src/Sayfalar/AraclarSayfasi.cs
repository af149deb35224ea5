/*
 * A page that lists customer vehicles in a table and offers a form to add or edit one, plus a side
 * panel with the vehicle's appointment history. Kur defines the columns, wires row opening to Ac
 * and, if the user may write, adds the add action; Yenile then reloads customer names and the
 * vehicle list. Formu saves through RandevuServisi.AracKaydet, and Ac reads history through
 * AracGecmisi, with the edit button leading back to Formu.
 */
using System.Windows;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
namespace WelvoLia.App.Sayfalar;

/// <summary>Müşteri araçları — plakaya bağlı abonelikte, randevuda ve teslim alış zincirinde kullanılır.</summary>
public sealed class AraclarSayfasi:Sayfa
{
    private readonly Tablo _t=new();
    /// <summary>
    /// Customer Id to name lookup, rebuilt on every Yenile; unknown Ids show as an empty name in
    /// both the column and the panel.
    /// </summary>
    private Dictionary<int,string> _cari=new();
    public AraclarSayfasi():base("Müşteri araçları","Plaka, marka, model ve müşteri. Plaka tekildir; randevu, kapıdan gelen işlem ve plakaya bağlı abonelikte kullanılır.")
    {}

    /// <summary>
    /// Each access builds a new service over the current Db and O, so Yenile, a save and a history
    /// read each use their own instance.
    /// </summary>
    private RandevuServisi S=>new(Db,O);
    /// <summary>
    /// Evaluated on each read; it gates the add action, Yeni and the Düzenle button.
    /// </summary>
    private bool RYaz=>Yazabilir("randevu","randevu.yaz");

    protected override void Kur()
    {
        _t.Kolon<MusteriArac>("Plaka",x=>x.Plaka,KolonTuru.Metin,1)
          .Kolon<MusteriArac>("Müşteri",x=>_cari.GetValueOrDefault(x.CariId,""),KolonTuru.Metin,1.6)
          .Kolon<MusteriArac>("Marka",x=>x.Marka,KolonTuru.Metin,1)
          .Kolon<MusteriArac>("Model",x=>x.Model,KolonTuru.Metin,1)
          .Kolon<MusteriArac>("Renk",x=>x.Renk,KolonTuru.Metin,1)
          .Kolon<MusteriArac>("Yıl",x=>x.Yil,KolonTuru.Sayi,1)
          .Kolon<MusteriArac>("Not",x=>x.Not,KolonTuru.Metin,1.6);
        // The cast assumes every row given to Doldur is a MusteriArac.
        _t.Acildi+=o=>Ac((MusteriArac)o);
        if(RYaz)Eylem("+ Araç",()=>Formu(new MusteriArac()));
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile()
    {
        // Loaded before Doldur so the Müşteri column can resolve names when rows are drawn.
        _cari=Db.Cariler.AsNoTracking().ToDictionary(x=>x.Id,x=>x.Ad);
        _t.Doldur(S.Araclar());
    }

    public override void Yeni(){if(RYaz)Formu(new MusteriArac());}

    private void Formu(MusteriArac a)
    {
        // A CariId of 0 marks a new vehicle, so no customer is preselected.
        var f=new Form()
            .Secim("cari","Müşteri",HizmetOrtak.Cariler(),a.CariId==0?null:a.CariId,zorunlu:true)
            .Metin("plaka","Plaka",a.Plaka,zorunlu:true).Metin("marka","Marka",a.Marka).Metin("model","Model",a.Model)
            .Metin("renk","Renk",a.Renk).Sayi("yil","Model yılı",a.Yil).CokSatir("not","Not",a.Not);
        // The panel is titled "Yeni araç" for Id 0, otherwise with the plate.
        FormPaneli(a.Id==0?"Yeni araç":a.Plaka,f,()=>{
            // The Id is carried over, so AracKaydet receives 0 for a new vehicle. The
            // null-forgiving Value assumes a customer is selected because the field is required,
            // and Aktif is always set to true on save.
            S.AracKaydet(new MusteriArac{Id=a.Id,CariId=f.SeciliId("cari")!.Value,Plaka=f.Metin("plaka"),Marka=f.Metin("marka"),Model=f.Metin("model"),
                Renk=f.Metin("renk"),Yil=f.Sayi("yil"),Not=f.Metin("not"),Aktif=true});
            Bildirim.Goster("Araç kaydedildi.",BildirimTuru.Olumlu);return true;
        });
    }

    private void Ac(MusteriArac a)
    {
        // The total counts only appointments in Tamamlandi status, but the count covers every status.
        // For example, 3 appointments with 1 delivered at 500,00 shows "3 işlem" and the 500,00
        // total.
        var gecmis=S.AracGecmisi(a.Id);
        var d=Ui.Dikey(
            Ui.Metin($"{a.Marka} {a.Model} {a.Renk} {a.Yil}".Trim(),13,kalinlik:FontWeights.SemiBold),
            Ui.Metin($"{_cari.GetValueOrDefault(a.CariId)} · {gecmis.Count} işlem · {Para.Yaz(gecmis.Where(x=>x.Durum==RandevuDurumu.Tamamlandi).Sum(x=>x.ToplamKurus))}",12.5,"Metin2",kalinlik:FontWeights.SemiBold),
            Ui.Bosluk(8));
        // Only the first 30 entries are listed, while the count above still covers the whole
        // history.
        foreach(var x in gecmis.Take(30))
            d.Children.Add(Ui.Metin($"{x.Baslangic:dd.MM.yyyy HH:mm} · {x.No} · {RandevuServisi.DurumAd(x.Durum)} · {Para.Yaz(x.ToplamKurus)}",12,"Metin2",kalinlik:FontWeights.SemiBold));
        // Users without write permission get an empty button list, so the panel is read-only.
        PanelAc(a.Plaka,new System.Windows.Controls.ScrollViewer{Content=d,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto},
            RYaz?new[]{Ui.Dugme("Düzenle",()=>Formu(a))}:System.Array.Empty<System.Windows.Controls.Button>());
    }
}
