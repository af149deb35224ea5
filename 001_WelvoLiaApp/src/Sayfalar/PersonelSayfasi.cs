/*
 * Shows personnel in a table filtered by the "show leavers" checkbox and the insurance-status
 * combo, and opens a read-only card when a row is opened. Kur wires the controls and table before
 * anything loads, and Yenile reads both controls on every reload. The edit form saves the core
 * fields through PersonelServisi first. It then writes insurance, wage and linked user separately,
 * each only when its value changed. The card's sections and buttons depend on permissions, enabled
 * modules and whether the record belongs to the current user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Personel kartı: görev, iletişim, ücret ve sigorta durumu. Ücret yalnız yetkilide
/// görünür ve şifreli saklanır; kart üzerinden zimmet, puantaj ve finansal özetler gösterilir.
/// </summary>
public sealed class PersonelSayfasi : Sayfa
{
    /// <summary>
    /// Holds Personel rows only, so the Acildi handler can cast the opened object back to Personel.
    /// </summary>
    private readonly Tablo _t = new();
    /// <summary>
    /// A Click reloads the list. Yenile treats an unset state the same as unchecked, so leavers are
    /// included only when the box is ticked.
    /// </summary>
    private readonly System.Windows.Controls.CheckBox _ayrilan = new() { Content = "Ayrılanları göster", VerticalAlignment = System.Windows.VerticalAlignment.Center };
    /// <summary>
    /// Items are Secenek values. The first item carries a null value, meaning no insurance filter.
    /// </summary>
    private readonly System.Windows.Controls.ComboBox _sigorta = new() { Width = 210, VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "Sigorta durumuna göre süz (iç takip; SGK'ya bildirim yapılmaz)" };

    public PersonelSayfasi() : base("Personel", "Personel kartları. Ücret bilgisi yalnız yetkili kullanıcılara görünür ve şifreli saklanır.") { }

    /// <summary>
    /// Every access builds a new PersonelServisi over the current Db and O. Calls in the save
    /// callback each get their own instance and share nothing cached.
    /// </summary>
    private PersonelServisi P => new(Db, O);

    protected override void Kur()
    {
        // Any status other than Aktif or Izinde reads "Ayrıldı", but only Ayrildi gets the tinted
        // badge. Badge colours are ARGB hex strings, and null means a plain badge.
        _t.Kolon<Personel>("No",p=>p.No,KolonTuru.Metin,1).Kolon<Personel>("Ad soyad",p=>p.AdSoyad,KolonTuru.Metin,2)
          .Kolon<Personel>("Departman",p=>p.Departman,KolonTuru.Metin,1).Kolon<Personel>("Görev",p=>p.Gorev,KolonTuru.Metin,1)
          .Kolon<Personel>("İşe giriş",p=>p.GirisTarihi,KolonTuru.Tarih)
          .Kolon<Personel>("Telefon",p=>p.Telefon,KolonTuru.Metin,1)
          .Kolon<Personel>("Durum",p=>p.Durum switch{PersonelDurumu.Aktif=>"Aktif",PersonelDurumu.Izinde=>"İzinde",_=>"Ayrıldı"},KolonTuru.Rozet,1,p=>p.Durum==PersonelDurumu.Ayrildi?"#22EF5F57":null)
          // Sigorta durumu rozetlenir — girişi yapılan yeşil, yapılmayan sarı, belirtilmeyen düz
          .Kolon<Personel>("Sigorta durumu",p=>PersonelServisi.SigortaMetni(p.SigortaDurumu),KolonTuru.Rozet,1.5,p=>p.SigortaDurumu switch{SigortaDurumu.Yapildi=>"#2233C27A",SigortaDurumu.Yapilmadi=>"#33E2B04A",_=>null});
        _t.Acildi+=o=>Ac((Personel)o);
        _ayrilan.Click+=(_,_)=>Yenile();
        // The "all" entry has a null Deger, which `as SigortaDurumu?` in Yenile turns into null,
        // so no insurance filter is passed.
        _sigorta.ItemsSource=new[]{new Secenek(null,"Sigorta: tümü")}.Concat(EnumSec<SigortaDurumu>(PersonelServisi.SigortaMetni)).ToList();
        // The first item is selected before SelectionChanged is subscribed, so setting the initial
        // value does not trigger a reload.
        _sigorta.SelectedIndex=0;
        _sigorta.SelectionChanged+=(_,_)=>Yenile();
        if(Yazabilir("personel","personel.yaz")) Eylem("+ Personel",Yeni,"BirincilDugme","Yeni personel (Ctrl+N)");
        IceAktarEylemi(AktarimTuru.Personel);
        // Exports are built from the table's current rows, so the active filters carry over into
        // the file.
        DisaAktarEylemleri(k=>_t.RaporTablosu("Personel listesi","",k),_t);
        Icerik(ListeDuzeni(_t,_sigorta,_ayrilan));
    }

    /// <summary>
    /// Passes two filters: whether to include leavers, and the chosen insurance status or null for
    /// all.
    /// </summary>
    public override void Yenile()=>_t.Doldur(P.Personeller(_ayrilan.IsChecked==true,((_sigorta.SelectedItem as Secenek)?.Deger as SigortaDurumu?)));

    public override void Yeni()
    {
        // Yeni is public and can be reached without the button, so it checks write permission
        // again.
        if(!Yazabilir("personel","personel.yaz")) return;
        // A new record starts with today's entry date and the company's default wage type, falling
        // back to the enum's zero value when none is set.
        Duzenle(new Personel { GirisTarihi=Bugun, UcretTuru=new FirmaProfiliServisi(Db,O).VarsayilanUcret()??0 });
    }

    private void Duzenle(Personel p)
    {
        // The same flag adds the wage fields here and later gates reading them in the save
        // callback. Form fields that were never added are therefore never read.
        var ucretGor=Var("personel.ucret");
        var f=new Form().Metin("ad","Ad soyad",p.AdSoyad,true).Metin("no","Personel no",p.No,false,"Boş bırakılırsa otomatik")
            .Metin("departman","Departman",p.Departman).Metin("gorev","Görev",p.Gorev).Tarih("giris","İşe giriş",p.GirisTarihi)
            .Tarih("cikis","İşten çıkış",p.CikisTarihi).Secim("durum","Çalışma durumu",EnumSec<PersonelDurumu>(d=>d switch{PersonelDurumu.Aktif=>"Aktif",PersonelDurumu.Izinde=>"İzinde",_=>"Ayrıldı"}),p.Durum,true,true)
            .Metin("tel","Telefon",p.Telefon).Metin("eposta","E-posta",p.Eposta)
            .CokSatir("adres","Adres",p.Adres).CokSatir("aciklama","Açıklama",p.Aciklama)
            .Secim("sigorta","Sigorta durumu",EnumSec<SigortaDurumu>(PersonelServisi.SigortaMetni),p.SigortaDurumu,true,false,
                "Yalnız iç takip içindir; buradan SGK'ya giriş / bildirim YAPILMAZ.")
            .Tarih("sgkGiris","SGK işe giriş tarihi",p.SgkGirisTarihi)
            .Metin("sigortaAciklama","Sigorta açıklaması",p.SigortaAciklama);
        // For a new record there is no stored wage to prefill, and the validity date defaults to
        // the entry date. For an existing record it defaults to today.
        if(ucretGor)
            f.Secim("ucretTuru","Ücret türü",EnumSec<UcretTuru>(t=>t switch{UcretTuru.Aylik=>"Aylık",UcretTuru.Gunluk=>"Günlük (yevmiye)",_=>"Saatlik"}),p.UcretTuru,true,true,
                    "Çalışma kaydında birim buna göre seçilir: saatlik = saat, günlük = gün (0,5 / 1 / 1,5 / 2), aylık = çalıştı / izin / devamsız.")
             .Para("ucret","Ücret (saatlik / günlük / aylık tutar)",p.Id==0?null:P.Ucret(p),false,"Yönetim hesabı içindir; resmî bordro değildir")
             .Tarih("ucretGecerli","Ücret geçerlilik tarihi",p.Id==0?p.GirisTarihi:Bugun);
        // Ayrıca "kullanici.yonet" yetkisi gerekir: kullanıcıyı bağlamak erişim denetimini
        // etkiler, yalnız personeli düzenleme yetkisiyle yapılamaz.
        var kullaniciBag=Var("kullanici.yonet");
        // Only active users are offered, sorted by name. The current link is looked up only for
        // records that already exist.
        if(kullaniciBag)
            f.Secim("kullanici","Bağlı kullanıcı (Hesabım ekranı)",
                Db.Kullanicilar.AsNoTracking().Where(u=>u.Aktif).OrderBy(u=>u.AdSoyad)
                  .Select(u=>new Secenek(u.Id,u.AdSoyad+" · "+u.Eposta)).ToList(),
                p.Id==0?null:new PersonelFinansServisi(Db,O).BagliKullanici(p.Id),
                false,true,
                "Bu kullanıcı yalnız kendi avans, masraf ve ödemelerini görür; masraf girebilir.");
        FormPaneli(p.Id==0?"Yeni personel":"Personeli düzenle",f,()=>
        {
            // PersonelKaydet returns the saved record k and warning messages u. Insurance, wage
            // and user link all use k.Id, so for a new person they run only after this save has
            // produced an Id.
            var (k,u)=P.PersonelKaydet(new Personel{Id=p.Id,AdSoyad=f.Metin("ad"),No=f.Metin("no"),Departman=f.Metin("departman"),Gorev=f.Metin("gorev"),
                GirisTarihi=f.Tarih("giris"),CikisTarihi=f.Tarih("cikis"),Durum=f.Secili<PersonelDurumu>("durum"),Telefon=f.Metin("tel"),Eposta=f.Metin("eposta"),
                Adres=f.Metin("adres"),Aciklama=f.Metin("aciklama")});
            // Sigorta alanları yalnız değiştiyse yazılır; SGK giriş tarihi yalnız aktif sigortada tutulur.
            var sigDeger=f.Secili<SigortaDurumu>("sigorta");
            // Any status other than Yapildi discards the form's SGK date, even if one was entered.
            var sigSgk=sigDeger==SigortaDurumu.Yapildi?f.Tarih("sgkGiris"):null;
            var sigAcik=f.Metin("sigortaAciklama");
            // Compared against the saved record k, so an unchanged form causes no extra write.
            if(sigDeger!=k.SigortaDurumu||sigSgk!=k.SgkGirisTarihi||sigAcik!=k.SigortaAciklama)
                P.SigortaYaz(k.Id,sigDeger,sigSgk,sigAcik);
            // ParaBos yields null for an empty amount, so leaving the amount blank keeps the
            // existing wage untouched.
            if(ucretGor&&f.ParaBos("ucret") is { } ucret)
            {
                var tur=f.Secili<UcretTuru>("ucretTuru");
                // Without a date the change takes effect today.
                var gecerli=f.Tarih("ucretGecerli")??Bugun;
                // Tür değişmemiş ve tutar o tarihte zaten geçerliyse hiçbir şey yapılmaz.
                if(!(p.Id!=0&&tur==PersonelServisi.UcretTuruTarihte(k,gecerli)&&ucret==P.UcretTarihte(k,gecerli)))
                    P.UcretYaz(k.Id,tur,ucret,gecerli);
            }
            // Bağlı kullanıcı yalnız değiştiyse güncellenir.
            if(kullaniciBag)
            {
                var pfBag=new PersonelFinansServisi(Db,O);
                // Compared with the link read again after saving, so the link is only rewritten
                // when the selection differs.
                var yeniKul=f.SeciliId("kullanici");
                if(yeniKul!=pfBag.BagliKullanici(k.Id)) pfBag.KullaniciBagla(k.Id,yeniKul);
            }
            // Warnings from the save are shown before the success message.
            foreach(var ad in u) Bildirim.Goster(ad,BildirimTuru.Uyari);
            Bildirim.Goster("Personel kaydedildi.",BildirimTuru.Olumlu);return true;
        });
    }

    private void Ac(Personel p)
    {
        // Trim drops the stray space when department or title is empty.
        var f=new Form().SaltOkunur("No",p.No).SaltOkunur("Görev",$"{p.Departman} {p.Gorev}".Trim())
            .SaltOkunur("İşe giriş",Tarih.Yaz(p.GirisTarihi)).SaltOkunur("Çıkış",Tarih.Yaz(p.CikisTarihi))
            .SaltOkunur("Telefon",p.Telefon).SaltOkunur("E-posta",p.Eposta)
            .SaltOkunur("Sigorta durumu",
                $"{PersonelServisi.SigortaMetni(p.SigortaDurumu)}"
                +(p.SgkGirisTarihi!=null?$" · SGK giriş {Tarih.Yaz(p.SgkGirisTarihi)}":"")
                +(p.SigortaAciklama!=""?$" · {p.SigortaAciklama}":""),true);
        if(Var("personel.ucret"))
            f.SaltOkunur("Ücret",$"{Para.Yaz(P.Ucret(p).GetValueOrDefault())} ({PersonelServisi.UcretTuruAdi(p.UcretTuru)})");
        var ust=Ui.Dikey(f.Ciz(2));
        // Sigorta durumu yalnız iç takip içindir; SGK'ya giriş / bildirim yapılmaz.
        // Bilgi resmî uyarı penceresi değil, küçük bir notla verilir.
        ust.Children.Add(Ui.Metin("Sigorta durumu yalnız iç takip içindir; MIVODOR ONE SGK'ya giriş ya da bildirim yapmaz.",11.5,"Metin3",null,true));
        // Ücret geçmişi yalnız ücreti görebilen yetkiliye (ücret alanıyla aynı görünürlük
        // kuralı); tek tutar varsa gösterilmez.
        if(Var("personel.ucret"))
        {
            var gecmis=P.UcretGecmisi(p);
            // History is shown only when there are at least two entries; a single amount already
            // appears in the wage field.
            if(gecmis!=null&&gecmis.Count>1)
            {
                ust.Children.Add(Ui.Stil("Ücret geçmişi","BolumBaslik"));
                // Entries are listed in reversed order. A DateOnly.MinValue date is labelled as
                // the starting wage, and a missing amount shows a dash.
                foreach(var (tarih,tur,tutar) in gecmis.AsEnumerable().Reverse())
                    ust.Children.Add(Ui.Metin($"{(tarih==DateOnly.MinValue?"Başlangıç":Tarih.Yaz(tarih)+" itibarıyla")} · {PersonelServisi.UcretTuruAdi(tur)} · {(tutar is {} tt?Para.Yaz(tt):"—")}",12.5,"Metin2",null,true));
            }
        }
        // Makine modülü açıksa üzerindeki zimmetler (gecikenler hata renginde).
        if(O.ModulAcik("makine")&&Var("makine.gor"))
        {
            var zimmetler=new MakineServisi(Db,O).AktifZimmetler(p.Id,null);
            ust.Children.Add(Ui.Stil($"Aktif zimmetler ({zimmetler.Count})","BolumBaslik"));
            if(zimmetler.Count==0) ust.Children.Add(Ui.Metin("Üzerinde makine yok.",12.5,"Metin3",null,true));
            // Entries whose return is overdue are flagged and drawn in the error style.
            foreach(var z in zimmetler)
                ust.Children.Add(Ui.Metin($"• {z.Makine.EnvanterNo} {z.Makine.Ad} — {Tarih.Yaz(z.Zimmet.Baslangic)}{(z.Gecikti?"  (İADE GECİKTİ)":"")}",12.5,z.Gecikti?"Hata":"Metin",null,true));
        }
        // Son puantaj kayıtları (yalnız puantaj yetkisiyle).
        if(O.Var("puantaj.gor"))
        {
            // Only the ten most recent days are shown. All codes are loaded into a dictionary so
            // each day's KodId maps to its code, and an unknown or missing id prints as empty.
            var gunler=Db.PuantajGunleri.AsNoTracking().Where(g=>g.PersonelId==p.Id).OrderByDescending(g=>g.Tarih).Take(10).ToList();
            ust.Children.Add(Ui.Stil("Son puantaj kayıtları","BolumBaslik"));
            var kodlar=Db.PuantajKodlari.AsNoTracking().ToDictionary(k=>k.Id,k=>k.Kod);
            foreach(var g in gunler)
                ust.Children.Add(Ui.Metin($"{Tarih.Yaz(g.Tarih)} · {(g.KodId is {} kd?kodlar.GetValueOrDefault(kd):"")} · {Tarih.Sure(g.NormalDk+g.FazlaDk)} sa{(g.FazlaDk>0?$" (FM {Tarih.Sure(g.FazlaDk)})":"")}",12.5,"Metin2",null,true));
        }
        // Finansal hareketler — yalnız yetki varsa ya da kişinin kendi kaydıysa.
        var pf=new PersonelFinansServisi(Db,O);
        // Computed once and reused for both the finance section and its button.
        var finansGor=Var("personel.finans.gor")||pf.KendiMi(p.Id);
        if(finansGor)
        {
            var o=pf.Ozet(p.Id);
            ust.Children.Add(Ui.Stil("Finansal hareketler","BolumBaslik"));
            // Ücret ödeme bakiyesi yalnız hesabı görebilen yetkiliye (maaş ayrıntısı).
            if(o.UcretGorunur)
                ust.Children.Add(Ui.Metin($"Kalan ücret alacağı: {Para.Yaz(o.KalanUcret)}",12.5,o.KalanUcret>0?"Uyari":"Metin2",null,true));
            // Any positive balance is drawn in the warning style; zero uses the normal style.
            ust.Children.Add(Ui.Metin($"Açık masraf avansı: {Para.Yaz(o.AcikAvans)}",12.5,o.AcikAvans>0?"Uyari":"Metin2",null,true));
            ust.Children.Add(Ui.Metin($"Ödenmemiş masraf: {Para.Yaz(o.MasrafAlacagi)}",12.5,o.MasrafAlacagi>0?"Uyari":"Metin2",null,true));
            if(o.BekleyenMasrafSayisi>0)
                ust.Children.Add(Ui.Metin($"Onay bekleyen masraf: {o.BekleyenMasrafSayisi} ({Para.Yaz(o.BekleyenMasraf)})",12.5,"Uyari",null,true));
        }
        var dugmeler=new List<System.Windows.Controls.Button>();
        // Finansal hareket kaydı "personel.yaz" yetkisine BAĞLI DEĞİLDİR:
        // Muhasebe görünür, yaza da yetkilidir ama personel düzenleyemez — bu paneli buna
        // mecbur bırakmak yetki tasarımını çiğniyordu. Düzenle yalnız kendi yetkisiyle.
        if(finansGor)
            dugmeler.Add(Ui.Dugme("Finansal hareketler",()=>PersonelHesapPaneli.Ac(this,p.Id),"BirincilDugme","Avans, masraf, ödeme, mahsup ve hesap ekstresi"));
        if(Yazabilir("personel","personel.yaz"))
            dugmeler.Add(Ui.Dugme("Düzenle",()=>Duzenle(p),finansGor?"":"BirincilDugme"));
        if(Var("rapor.gor")&&O.ModulAcik("makine"))
            dugmeler.Add(Ui.Dugme("Zimmet listesi (Excel)",()=>Kaydet(new RaporServisi(Db,O).Olustur("personel-zimmet",new RaporFiltre(PersonelId:p.Id)),"xlsx")));
        // İlgili kişi bilgi talebi — tutulan alanlar ve kayıt sayıları (disa.aktar yetkisi).
        if(Var("disa.aktar"))
            dugmeler.Add(Ui.Dugme("KVKK bilgi raporu",()=>Kaydet(new KvkkServisi(Db,O).PersonelRaporu(p.Id),"pdf"),
                "","İlgili kişinin bilgi talebine yanıt: tutulan alanlar ve kayıt sayıları"));
        // İletişim verisini silme talebi — yalnız AYRILAN personel
        // (aktif çalışanın verisi iş için tutulur). Ayrıca "personel.yaz" yetkisi gerekir.
        if(p.Durum==PersonelDurumu.Ayrildi&&Yazabilir("personel","personel.yaz")
           &&(p.Telefon!=""||p.Eposta!=""||p.Adres!=""))
            dugmeler.Add(Ui.Dugme("İletişim bilgilerini sil",()=>
            {
                var gerekce=Ui.Sor("İletişim bilgilerini sil (KVKK)",
                    "Telefon, e-posta, adres ve açıklama silinir; ad, tarihler ve mali kayıtlar yasal saklama için kalır. Gerekçe (ör. ilgili kişinin talebi ve tarihi):",
                    "", false);
                // A blank or whitespace-only reason cancels the deletion.
                if(string.IsNullOrWhiteSpace(gerekce)) return;
                new KvkkServisi(Db,O).PersonelIletisimSil(p.Id,gerekce);
                Bildirim.Goster("İletişim bilgileri silindi.",BildirimTuru.Olumlu);
                // The panel is closed and the list reloaded so the emptied fields are not shown
                // stale.
                PanelKapat();
                Yenile();
            },"","Ayrılmış personel için KVKK silme talebi"));
        // The width is set before PanelAc opens the panel.
        PanelGenislik=560;
        PanelAc(p.AdSoyad,ust,dugmeler.ToArray());
    }
}
