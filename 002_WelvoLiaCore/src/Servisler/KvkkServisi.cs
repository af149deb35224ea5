/*
 * Serves personal-data requests for staff records. It builds a read-only summary of the fields and
 * related record counts kept about one person. It clears contact details of staff who have left.
 * It lists departed staff whose contact details remain past a retention period. The two
 * single-person methods load the record through Bul, then call Db.Kaydet before SaveChanges so the
 * log entry goes out in the same save.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>KVKK araçları — personel kişisel veri bilgi raporu, iletişim bilgisi silme ve saklama süresi denetimi. (Veri minimizasyonu ve KVKK m.11 bilgi talebi için.)</summary>
public sealed class KvkkServisi : ServisTemeli
{
    public KvkkServisi(Veri.FirmaDb db, Guvenlik.Oturum o) : base(db, o) { }

    /// <summary>Personeli hakkındaki kişisel verileri özetleyen rapor (KVKK m.11 bilgi talebi). Ücret bilgisi ayrı izinli.</summary>
    public RaporTablo PersonelRaporu(int personelId)
    {
        O.Gor("personel", "personel.gor");
        var p = Bul<Personel>(personelId, "Personel");
        var r = new RaporTablo { Baslik = "Kişisel veri bilgi raporu · " + p.AdSoyad, AltBaslik = "KVKK m.11 bilgi talebi için; firmanın bu programda tuttuğu veriler", ToplamSatiri = false, Sutunlar = [new("Alan / kayıt", SutunTuru.Metin, 1.6), new("Değer / adet", SutunTuru.Metin, 2.4), new("Amaç", SutunTuru.Metin, 2)] };
        // Null values become empty cells, so every row keeps exactly three columns.
        void Ekle(string a, object? v, string amac) => r.Satirlar.Add([a, v?.ToString() ?? "", amac]);
        Ekle("Ad soyad", p.AdSoyad, "Çalışan kaydı");
        Ekle("Personel no", p.No, "Çalışan kaydı");
        Ekle("Departman / görev", p.Departman + " / " + p.Gorev, "Organizasyon");
        Ekle("İşe giriş / çıkış", Tarih.Yaz(p.GirisTarihi) + " / " + Tarih.Yaz(p.CikisTarihi), "Çalışan kaydı");
        Ekle("Telefon", p.Telefon, "İletişim");
        Ekle("E-posta", p.Eposta, "İletişim");
        Ekle("Adres", p.Adres, "İletişim");
        // The wage itself never enters the report; callers with the wage permission only see
        // whether an encrypted value is stored.
        Ekle("Ücret bilgisi", O.Var("personel.ucret") ? (p.UcretSifreli != "" ? "var (şifreli saklanır)" : "yok") : "yetkiniz yok", "Ücret ödemesi");
        // Related records are reported as counts, not contents, each with its own database query.
        Ekle("Puantaj günü", Db.PuantajGunleri.Count(x => x.PersonelId == p.Id), "Puantaj / ücret");
        Ekle("İzin kaydı", Db.Izinler.Count(x => x.PersonelId == p.Id), "İzin yönetimi");
        Ekle("Zimmet kaydı", Db.Zimmetler.Count(x => x.PersonelId == p.Id), "Demirbaş takibi");
        Ekle("Avans / masraf / ödeme hareketi", Db.PersonelFinansHareketleri.Count(x => x.PersonelId == p.Id), "Ödeme kaydı (yasal saklama)");
        Db.Kaydet("kvkk.rapor", "Personel", p.Id.ToString(), "Kişisel veri bilgi raporu üretildi: " + p.AdSoyad);
        Db.SaveChanges();
        return r;
    }

    /// <summary>İşten ayrılmış personelin iletişim bilgilerini siler (veri minimizasyonu). Bunu gerektiren kayıtlar (ödeme, beyanname) dokunulmaz.</summary>
    public void PersonelIletisimSil(int personelId, string? gerekce)
    {
        O.Yaz("personel", "personel.yaz");
        gerekce = Temiz(gerekce, 300);
        // The length is checked after Temiz, so a reason shorter than five characters is rejected
        // before the person is loaded.
        if (gerekce.Length < 5) throw Hata("Silme gerekçesini yazın (ör. ilgili kişinin talebi, tarih).");
        var p = Bul<Personel>(personelId, "Personel");
        if (p.Durum != PersonelDurumu.Ayrildi) throw Hata("Yalnız işten ayrılmış personelin iletişim bilgileri silinir.");
        // Only these four text fields are cleared; name, number, dates and linked records stay, so
        // the report's counts are unchanged.
        p.Telefon = ""; p.Eposta = ""; p.Adres = ""; p.Aciklama = "";
        Db.Kaydet("kvkk.sil", "Personel", p.Id.ToString(), "İletişim bilgileri silindi: " + p.AdSoyad + ". " + gerekce);
        Db.SaveChanges();
    }

    /// <summary>Saklama süresi aşılmış (varsayılan 10 yıl) ama iletişim bilgisi duran ayrılmış personelleri listeler — denetimde KVKK uyumu için temizlenebilir listesi.</summary>
    public List<Personel> SaklamaSuresiGecenler(int yil = 10)
    {
        O.Gor("personel", "personel.gor");
        // Years are forced into 1..30, so 0 acts as 1 and 50 as 30; with the default 10 the cutoff
        // is the same day ten years back, and an exit on that day counts.
        var sinir = Bugun.AddYears(-Math.Clamp(yil, 1, 30));
        // Rows are loaded without tracking, so edits to the returned objects are not saved by this
        // context; only people with at least one non-empty contact field appear, oldest exit
        // first.
        return [.. Db.Personeller.AsNoTracking().Where(x => x.Durum == PersonelDurumu.Ayrildi && x.CikisTarihi != null && x.CikisTarihi <= sinir && (x.Telefon != "" || x.Eposta != "" || x.Adres != "")).OrderBy(x => x.CikisTarihi)];
    }
}
