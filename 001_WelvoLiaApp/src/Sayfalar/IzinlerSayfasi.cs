/*
 * A list page for staff leave records (annual, excuse, sick and others) that shows each record
 * with its employee name and an inclusive day count. Users with write rights can add or edit a
 * record in a form, and the form saves through PersonelServisi.IzinKaydet. Yenile loads the name
 * lookup before filling the table, because the Personnel column reads from that lookup.
 */
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>İzin kayıtları (yıllık, mazeret, rapor…). Kaydedilen izin günleri puantaja otomatik işlenir;
/// çalışma kaydı olan günler değişmez.</summary>
public sealed class IzinlerSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    /// <summary>
    /// Maps personnel id to name. It is replaced on each Yenile, and an id with no match shows as
    /// an empty cell through GetValueOrDefault.
    /// </summary>
    private Dictionary<int, string> _p = new();

    public IzinlerSayfasi() : base("İzinler",
        "Yıllık izin, rapor ve diğer izinler. Kaydedilen izin günleri puantaja otomatik işlenir (çalışma kaydı olan günler değişmez).")
    {
    }

    protected override void Kur()
    {
        _t.Kolon<PersonelIzin>("Personel", x => _p.GetValueOrDefault(x.PersonelId), genislik: 2);
        _t.Kolon<PersonelIzin>("Tür", x => x.Tur);
        _t.Kolon<PersonelIzin>("Başlangıç", x => x.Baslangic, KolonTuru.Tarih);
        _t.Kolon<PersonelIzin>("Bitiş", x => x.Bitis, KolonTuru.Tarih);
        // The count includes both ends, so a leave from the 3rd to the 5th gives 5 − 3 + 1 = 3
        // days, and a one-day leave gives 1.
        _t.Kolon<PersonelIzin>("Gün", x => x.Bitis.DayNumber - x.Baslangic.DayNumber + 1, KolonTuru.Sayi);
        _t.Kolon<PersonelIzin>("Açıklama", x => x.Aciklama, genislik: 2);
        // Opening a row sends its record to the same form used for new entries.
        _t.Acildi += o => Duzenle((PersonelIzin)o);
        if (Yazabilir("personel", "personel.yaz")) Eylem("+ İzin", Yeni);
        DisaAktarEylemleri(k => _t.RaporTablosu("İzin kayıtları", "", k), _t);
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile()
    {
        _p = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        _t.Doldur(Db.Izinler.AsNoTracking().OrderByDescending(x => x.Baslangic).ToList());
    }

    public override void Yeni()
    {
        // A new record has Id 0, so the form gets the "Yeni izin" title and no print button. Both
        // dates start at today.
        if (Yazabilir("personel", "personel.yaz")) Duzenle(new PersonelIzin { Baslangic = Bugun, Bitis = Bugun });
    }

    private void Duzenle(PersonelIzin i)
    {
        var f = new Form()
            .Secim("personel", "Personel", Personeller(), i.PersonelId == 0 ? null : i.PersonelId, true, true, aranabilir: true)
            .Secim("tur", "Tür", Metinler("Yıllık izin", "Mazeret izni", "Ücretsiz izin", "Rapor", "Doğum izni", "Diğer"), i.Tur)
            .Tarih("bas", "Başlangıç", i.Baslangic, true)
            .Tarih("bit", "Bitiş", i.Bitis, true)
            .CokSatir("aciklama", "Açıklama", i.Aciklama);
        // İzin formu — kaydedilmiş kayıt için.
        var extra = i.Id > 0 && Var("disa.aktar")
            ? new[] { Ui.Dugme("İzin formu…", () => BelgeAktar(() => new CiktiServisi(Db, O).IzinFormu(i.Id), "İzin formu", "pdf")) }
            : Array.Empty<Button>();
        FormPaneli(i.Id == 0 ? "Yeni izin" : "İzni düzenle", f, () =>
        {
            // The record's Id is copied into the new object so that the service receives the
            // edited record's identity.
            new PersonelServisi(Db, O).IzinKaydet(new PersonelIzin
            {
                Id = i.Id, PersonelId = f.SeciliId("personel")!.Value, Tur = f.SeciliMetin("tur"),
                Baslangic = f.TarihZorunlu("bas"), Bitis = f.TarihZorunlu("bit"), Aciklama = f.Metin("aciklama")
            });
            Bildirim.Goster("İzin kaydedildi ve puantaja işlendi.", BildirimTuru.Olumlu);
            return true;
        }, ek: extra);
    }
}
