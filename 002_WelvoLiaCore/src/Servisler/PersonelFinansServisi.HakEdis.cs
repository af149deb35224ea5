/*
 * Records a staff member's monthly earnings, non-salary allowances and wage deductions as
 * personnel finance entries, and cancels such entries. Each write method checks permission and
 * input before opening a Db.Islem block, so validation errors leave nothing written. When
 * accounting is linked, earnings and allowances get an expense document through UcretBelgesi,
 * which also attaches earlier unlinked payment movements to it. HakEdisGuncelle re-checks a
 * finalised month against its current timesheet figure; HareketIptal reverses linked accounting
 * records before flagging the entry cancelled.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed partial class PersonelFinansServisi : ServisTemeli
{
    public PersonelFinansHareket? HakEdisGuncelle(int personelId, int yil, int ay, string neden, bool giderBelgesi = true)
    {
        YazDenetle(true);
        Personel p = Bul<Personel>(personelId,"Personel");
        neden = Temiz(neden,300);
        if (neden.Length < 3) throw Hata("Düzeltme nedenini yazın.");
        // Only the first period returned for this person and month is used; with none, the update
        // stops with an error.
        DonemUcret d = DonemUcretleri(yil,ay,p.Id).FirstOrDefault() ?? throw Hata("Bu dönemde personelin çalışma dönemi yok.");
        if (!d.KesinVar) throw Hata("Bu dönemin hak edişi henüz kesinleşmedi; tutar puantajdan canlı hesaplanıyor, düzeltme gerekmez.");
        // Returning null means the finalised amount already matches the timesheet and nothing is
        // written.
        if (d.Fark == 0) return null;

        // Accounting write permission is checked outside the transaction, so a refusal happens
        // before any change.
        if (giderBelgesi && MuhasebeBagli) MuhasebeYazDenetle();

        // A rise is booked as a separate difference entry and the original entry stays as it is.
        if (d.Fark > 0)
            return Db.Islem(()=> HakEdisFarkKaydet(p,d,giderBelgesi,neden));

        // A fall is refused once anything is paid for the month, because the existing entries are
        // about to be cancelled and re-recorded.
        if (d.Odenen > 0) throw Hata($"Puantaja göre hak ediş {Para.Yaz(-d.Fark)} azaldı ama bu döneme {Para.Yaz(d.Odenen)} ödeme yapılmış. Önce ilgili ödemeyi iptal edin ya da onaylı kesinti girin.");
        return Db.Islem(()=>
        {
            // The ids are materialised with ToList before the loop, so each cancellation runs on a
            // fixed list rather than on a live query.
            foreach (int id in Db.PersonelFinansHareketleri.Where(x=>x.PersonelId==p.Id && !x.Iptal && x.Tur==PfTur.HakEdis && x.DonemYil==yil && x.DonemAy==ay).Select(x=>x.Id).ToList())
                HareketIptal(id,"Puantaj düzeltmesi: "+neden);
            // When the recalculated amount is zero, the month is left with no earnings entry and
            // null is returned.
            if (d.Hesaplanan > 0)
                return HakEdisKaydet(p.Id,yil,ay,d.Hesaplanan,giderBelgesi,"",$"Puantaj düzeltmesi: {Para.Yaz(d.Kesinlesen)} → {Para.Yaz(d.Hesaplanan)}. {neden}");
            return null;
        });
    }

    private PersonelFinansHareket HakEdisFarkKaydet(Personel p, DonemUcret d, bool giderBelgesi, string neden)
    {
        // The entry is dated at month end but never later than today, e.g. earnings for the
        // running month get today's date.
        DateOnly ayonu = new(d.Yil,d.Ay,DateTime.DaysInMonth(d.Yil,d.Ay));
        DateOnly tarih = ayonu>Bugun?Bugun:ayonu;
        Ortak(p,tarih,d.Fark,false);
        var v = YeniSatir(p,PfTur.HakEdis,tarih,d.Fark,$"Puantaj farkı · {Tarih.AyAdi(d.Ay)} {d.Yil}");
        v.DonemYil=d.Yil; v.DonemAy=d.Ay;
        // The note keeps the finalised amount, the new amount, the difference, the reason and the
        // timesheet breakdown, cut to 4000 characters.
        v.Hesaplama=Temiz($"Kesinleşen {Para.Yaz(d.Kesinlesen)}, puantajdan şimdi {Para.Yaz(d.Hesaplanan)}, fark +{Para.Yaz(d.Fark)}. Neden: {neden}\n"+string.Join("\n",d.Dokum),4000);
        if (giderBelgesi && MuhasebeBagli) UcretBelgesi(v,p,$"Ücret hak edişi farkı — {p.AdSoyad} — {Tarih.AyAdi(d.Ay)} {d.Yil}");
        Db.SaveChanges();
        return v;
    }

    /// <summary>
    /// Only one live earnings entry per month is allowed. A different one needs the existing entry
    /// cancelled first, or HakEdisGuncelle.
    /// </summary>
    public PersonelFinansHareket HakEdisKaydet(int personelId, int yil, int ay, long tutar, bool giderBelgesi = true, string duzeltmeNedeni="", string aciklama="")
    {
        YazDenetle(true);
        Personel p = Bul<Personel>(personelId,"Personel");
        var oneri = HakEdisOner(p.Id,yil,ay);
        if (oneri.KayitVar) throw Hata($"{Tarih.AyAdi(ay)} {yil} hak edişi zaten kayıtlı. Düzeltmek için önce o kaydı iptal edin.");
        DateOnly ayonu = new(yil,ay,DateTime.DaysInMonth(yil,ay));
        DateOnly tarih = ayonu>Bugun?Bugun:ayonu;
        // The check uses the first day of the month, so the current month is accepted and any
        // later month is refused.
        if (new DateOnly(yil,ay,1)>Bugun) throw Hata("Gelecek ay için hak ediş kaydedilemez.");
        Ortak(p,tarih,tutar,false);
        string hesap = string.Join("\n",oneri.Dokum);
        // An amount differing from the timesheet suggestion needs a reason of at least 5
        // characters, and the override is appended to the calculation note.
        if (tutar != oneri.TutarKurus)
        {
            duzeltmeNedeni = Temiz(duzeltmeNedeni,300);
            if (duzeltmeNedeni.Length<5) throw Hata("Puantajdan hesaplanan tutar "+Para.Yaz(oneri.TutarKurus)+". Farklı tutar için düzeltme nedenini yazın.");
            hesap += $"\nElle düzeltildi: {Para.Yaz(oneri.TutarKurus)} → {Para.Yaz(tutar)}. Neden: {duzeltmeNedeni}";
        }
        // Permission is checked whenever a document is requested; the document is only created
        // when accounting is linked.
        if (giderBelgesi) MuhasebeYazDenetle();
        return Db.Islem(()=>
        {
            var v = YeniSatir(p,PfTur.HakEdis,tarih,tutar,aciklama);
            v.DonemYil=yil; v.DonemAy=ay; v.Hesaplama=Temiz(hesap,4000);
            if (giderBelgesi && MuhasebeBagli) UcretBelgesi(v,p,$"Ücret hak edişi — {p.AdSoyad} — {Tarih.AyAdi(ay)} {yil}");
            Db.SaveChanges(); return v;
        });
    }

    /// <summary>Maaş dışı ödeme (yol, yemek yardımı gibi): Hak edişten ayrı kaydedilir; istenirse gider belgesi açılır.</summary>
    public PersonelFinansHareket YardimKaydet(int personelId, DateOnly tarih, long tutar, string aciklama, bool giderBelgesi = true, int? donemYil=null, int? donemAy=null)
    {
        YazDenetle(true);
        Personel p = Bul<Personel>(personelId,"Personel");
        Ortak(p,tarih,tutar,false);
        // The description must still be at least 3 characters after Temiz.
        if (Temiz(aciklama,500).Length<3) throw Hata("Yardımın ne olduğunu yazın (ör. yemek yardımı, yol yardımı).");
        if (giderBelgesi) MuhasebeYazDenetle();
        return Db.Islem(()=>
        {
            var v = YeniSatir(p,PfTur.Yardim,tarih,tutar,aciklama);
            // The period is optional and stays null when not given.
            v.DonemYil=donemYil; v.DonemAy=donemAy;
            if (giderBelgesi && MuhasebeBagli) UcretBelgesi(v,p,Temiz(aciklama,120)+" — "+p.AdSoyad);
            Db.SaveChanges(); return v;
        });
    }

    /// <summary>Hak edişi / yardım kaydının Ön Muhasebe karşılığı: gider belgesi.</summary>
    private void UcretBelgesi(PersonelFinansHareket v, Personel p, string metin)
    {
        int cari = PersonelCari(p);
        // The document has one line item at the entry's full amount with zero VAT, filed under the
        // "İşçilik" expense category.
        Belge b = M.BelgeKaydet(new Belge{ Tur=BelgeTuru.Gider, Tarih=v.Tarih, CariId=cari, KategoriId=KategoriId("İşçilik"), KdvDahil=true,
            Aciklama=v.No+" · "+metin+" (MIVODOR ONE personel hesabı)",
            Kalemler=[new BelgeKalem{ Aciklama=metin, Miktar=1, Birim="adet", BirimFiyatKurus=v.TutarKurus, KdvOran=0}]},false);
        // The link is saved before BelgeKalan runs, so the remaining balance is read after the new
        // document exists.
        Bag(v.Id,null,null,b.Id);
        Db.SaveChanges();
        long kalan=BelgeKalan(b.Id);
        // Candidates are payment movements from this person's live advance, salary payment and
        // deduction entries that are not yet tied to any document, taken in link id order.
        foreach (var bg in (from bg in Db.PersonelFinansBaglari join f in Db.PersonelFinansHareketleri on bg.FinansId equals f.Id
                            where f.PersonelId==p.Id && !f.Iptal && (f.Tur==PfTur.MaasAvansi||f.Tur==PfTur.MaasOdemesi||f.Tur==PfTur.Kesinti) && bg.HareketId!=null && bg.BelgeId==null
                            select bg).ToList().OrderBy(x=>x.Id))
        {
            var h=Db.Hareketler.FirstOrDefault(x=>x.Id==bg.HareketId && !x.Iptal && x.BelgeId==null && x.Tur==HareketTuru.Odeme);
            // A payment larger than what remains is skipped, not split, and later smaller ones may
            // still fit. If BelgeKalan gives 5,000 and payments are 3,000, 4,000 and 1,000, the
            // first and third are attached and 1,000 remains.
            if (h==null || h.TutarKurus>kalan) continue;
            h.BelgeId=b.Id; bg.BelgeId=b.Id; kalan-=h.TutarKurus;
            Db.Kaydet("pf.odeme.bagla","Hareket",h.Id.ToString(),h.No+" → "+b.No+" (personel ücret belgesi)");
        }
        Db.SaveChanges();
    }
    private int KategoriId(string ad)
    {
        // An expense category with this name is looked up and created on first use.
        var k=Db.Kategoriler.FirstOrDefault(x=>x.Tur==KategoriTuru.Gider && x.Ad==ad);
        if (k!=null) return k.Id;
        k=Db.Kategoriler.Add(new Kategori{Tur=KategoriTuru.Gider,Ad=ad,Sira=200}).Entity; Db.SaveChanges(); return k.Id;
    }

    // ---------- kesintiler ---------------------------------------------------
    /// <summary>Ücretten kesinti: yasal dayanak ya da çalışanın yazılı onayı gerekir; istenirse açık masraf avansına mahsup edilir.</summary>
    public PersonelFinansHareket KesintiKaydet(int personelId, DateOnly tarih, long tutar, string dayanak, bool dayanakOnaylandi, bool avansaMahsup, string aciklama="")
    {
        YazDenetle(true);
        Personel p = Bul<Personel>(personelId,"Personel");
        Ortak(p,tarih,tutar,false);
        dayanak=Temiz(dayanak,500);
        if (dayanak.Length<10) throw Hata("Kesintinin yasal dayanağını ya da çalışanın yazılı onayını açıklayın (ör. \"İcra dairesi yazısı 2026/123\", \"Çalışanın 05.11.2026 tarihli yazılı onayı\").");
        if (!dayanakOnaylandi) throw Hata("Ücretten kesinti yalnız yasal dayanak ya da çalışanın yazılı onayı varsa yapılabilir; bunu onaylayın.");

        // Both limits come from the same summary: a deduction cannot exceed the remaining wage
        // claim, and an offset cannot exceed the open expense advance.
        PfOzet o=OzetHesapla(p.Id,true);
        if (tutar>o.KalanUcret) throw Hata("Kalan ücret alacağı " + Para.Yaz(o.KalanUcret) + "; kesinti bunu aşamaz.");
        if (avansaMahsup && tutar>o.AcikAvans) throw Hata("Açık masraf avansı " + Para.Yaz(o.AcikAvans) + "; mahsup bunu aşamaz.");
        if (avansaMahsup) MuhasebeYazDenetle();
        return Db.Islem(()=>{
            var v = YeniSatir(p,PfTur.Kesinti,tarih,tutar,aciklama); v.Dayanak=dayanak; v.AvansaMahsup=avansaMahsup;
            // With accounting linked, the offset amount is spread over the person's open wage
            // documents against the advance account.
            if (avansaMahsup && MuhasebeBagli)
                OdemeDagit(v.Id,tutar,AvansHesabi(),PersonelCari(p),AcikUcretBelgeleri(p.Id),tarih,"Mahsup",
                           v.No+" · "+p.AdSoyad+" · avansın ücretten mahsubu",true);
            Db.SaveChanges(); return v;
        });
    }

    public void HareketIptal(int finansId, string neden)
    {
        PersonelFinansHareket v = Bul<PersonelFinansHareket>(finansId,"Personel hesap hareketi");
        // Which write permission is required depends on the entry's type.
        YazDenetle(UcretTuru(v.Tur));
        if (v.Iptal) throw Hata("Kayıt zaten iptal.");
        neden=Temiz(neden,300); if (neden.Length<3) throw Hata("İptal nedenini yazın.");
        // Entries dated in a locked period cannot be cancelled.
        KilitDenetle(v.Tarih);
        // Denge denetimi: iptal sonrası açık avans / masraf alacağı eksiye düşmemeli
        PfOzet after = OzetHesapla(v.PersonelId,true,v.Id);
        if (after.AcikAvans<0) throw Hata("Bu iptal, açık avansı eksiye düşürür (avansla kapatılmış masraflar / mahsuplar var). Önce onları iptal edin.");
        if (after.MasrafAlacagi<0) throw Hata("Bu iptal, masraf hesabını eksiye düşürür. Önce bağlı ödeme / mahsup kayıtlarını iptal edin.");
        // Links are loaded before the transaction; any link at all requires the accounting cancel
        // right.
        var baglar = Db.PersonelFinansBaglari.Where(x=>x.FinansId==v.Id).ToList();
        // Ön Muhasebe'de bir ödeme / mahsup bu personelle ilişkilendirilmiş; yalnız iptal yetkisi olan iptal edebilir.
        if (baglar.Count>0 && !O.Var("muhasebe.iptal")) throw new YetkiHatasi("Bu kaydın Ön Muhasebe hareketleri var; iptal için Ön Muhasebe iptal yetkisi gerekir.");
        Db.Islem(()=>{
            var mu = M;
            foreach (var b in baglar.Where(x=>x.HareketId!=null))
                if (Db.Hareketler.Any(h=>h.Id==b.HareketId && !h.Iptal)) mu.HareketIptal(b.HareketId!.Value,v.No+" iptal: "+neden);
            // Expense documents are reversed only for earnings and allowance entries, and only
            // while no payment is recorded against them.
            foreach (var b in baglar.Where(x=>x.BelgeId!=null && (v.Tur==PfTur.HakEdis || v.Tur==PfTur.Yardim)))
            {
                if (mu.Odenen(b.BelgeId!.Value)>0) throw Hata("Ücret belgesine bağlı ödemeler var (maaş avansı / ödemesi). Önce o ödemeleri iptal edin.");
                mu.BelgeIptal(b.BelgeId!.Value,v.No+" iptal: "+neden);
            }
            // The entry is flagged cancelled rather than deleted, keeping its number and the
            // reason.
            v.Iptal=true; v.IptalNedeni=neden; Db.SaveChanges();
        });
    }

    public PersonelMasraf MasrafGetir(int id)
    {
        // The record is loaded untracked, and the caller's right to see that person is checked
        // after loading.
        PersonelMasraf m = Db.PersonelMasraflari.AsNoTracking().FirstOrDefault(x=>x.Id==id) ?? throw Hata("Masraf bulunamadı.");
        GorDenetle(m.PersonelId);
        return m;
    }
}
