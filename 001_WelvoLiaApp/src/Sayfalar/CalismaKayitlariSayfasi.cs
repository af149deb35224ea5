/*
 * Lists work records for a chosen date range, filtered by person and site, and opens one of two
 * editors for them. Yenile reloads the id-to-name dictionaries and fills the table from
 * C.Kayitlar. The "Yer" column and the read-only name in Duzenle depend on those dictionaries.
 * Rows with a ParcaId open the time-range editor (Duzenle); other rows open the daily form
 * (GunlukForm). The daily form previews entries with C.Onizle and, after confirmation, writes only
 * valid, changed entries with C.Kaydet. The time-range form saves each selected person separately
 * with P.ParcaKaydet and collects the errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Tüm çalışma kayıtlarının tek giriş yeri.
/// </summary>
public sealed class CalismaKayitlariSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly DatePicker _bas = new() { Width = 140 };
    private readonly DatePicker _bit = new() { Width = 140 };
    private readonly ComboBox _personel = new() { Width = 200 };
    private readonly ComboBox _santiyeS = new() { Width = 200 };
    /// <summary>
    /// Person id to full name. It is rebuilt on every Yenile and used for the read-only name in
    /// Duzenle and for per-person error messages.
    /// </summary>
    private Dictionary<int, string> _p = new();
    /// <summary>
    /// Site id to "code name", and below it workshop id to name. Both feed the "Yer" column, so
    /// they must be filled by Yenile before the table shows rows.
    /// </summary>
    private Dictionary<int, string> _s = new();
    private Dictionary<int, string> _a = new();

    public CalismaKayitlariSayfasi() : base("Çalışma kayıtları",
        "Çalışma ve ücreti etkileyen günlük kayıtların TEK giriş yeri; puantaj buradan dolar. " +
        "Birim personelin ücret türünden gelir: saatlik = saat, günlük = gün (0,5 / 1 / 1,5 / 2), " +
        "aylık = çalıştı / izin / devamsız. Kayıt kasa / banka hareketi oluşturmaz.")
    { }

    /// <summary>
    /// P and C each build a new service from Db and O on every access, so no service instance is
    /// kept between calls.
    /// </summary>
    private PersonelServisi P => new(Db, O);
    private CalismaKaydiServisi C => new(Db, O);

    /// <summary>
    /// The first entry "—" means "no day value". The other labels must match GunOku's cases
    /// exactly. The text Duzenle builds from GunKatsayiYaz must also equal one of them for the
    /// preselection to work.
    /// </summary>
    private static readonly string[] GunSec = { "—", "0,5 gün", "1 gün", "1,5 gün", "2 gün" };

    protected override void Kur()
    {
        // The default range covers seven days including today. For example, if today is the 10th,
        // the range runs from the 4th to the 10th.
        _bas.SelectedDate = Bugun.AddDays(-6).ToDateTime(TimeOnly.MinValue);
        _bit.SelectedDate = Bugun.ToDateTime(TimeOnly.MinValue);
        _bas.SelectedDateChanged += (_, _) => Yenile();
        _bit.SelectedDateChanged += (_, _) => Yenile();

        // The leading option has a null value. Yenile turns it into a null filter, which means all
        // persons; the site list works the same way.
        _personel.ItemsSource = new[] { new Secenek(null, "Bütün personel") }.Concat(Personeller()).ToList();
        _personel.SelectedIndex = 0;
        // When the "santiye" module is off, only the "all" option exists, so the site filter is
        // always null.
        _santiyeS.ItemsSource = new[] { new Secenek(null, "Bütün şantiyeler") }.Concat(
            O.ModulAcik("santiye") ? Santiyeler() : new List<Secenek>()).ToList();
        _santiyeS.SelectedIndex = 0;
        _personel.SelectionChanged += (_, _) => Yenile();
        _santiyeS.SelectionChanged += (_, _) => Yenile();

        // In the "Yer" column a site id wins over a workshop id. An id missing from the dictionary
        // gives an empty site name or "Atölye: " with no name.
        _t.Kolon<CalismaKaydiSatir>("Tarih", x => x.Tarih, KolonTuru.Tarih)
            .Kolon<CalismaKaydiSatir>("Personel", x => x.Personel, KolonTuru.Metin, 1.6)
            .Kolon<CalismaKaydiSatir>("Ücret türü", x => PersonelServisi.UcretTuruAdi(x.UcretTuru), KolonTuru.Rozet)
            .Kolon<CalismaKaydiSatir>("Yer",
                x => x.SantiyeId is { } s ? _s.GetValueOrDefault(s) :
                     x.AtolyeId is { } a ? "Atölye: " + _a.GetValueOrDefault(a) : "", KolonTuru.Metin, 1.6)
            .Kolon<CalismaKaydiSatir>("Kayıt", x => x.Miktar, KolonTuru.Metin, 1.6)
            .Kolon<CalismaKaydiSatir>("Fazla mesai", x => x.FazlaDk, KolonTuru.Sure)
            .Kolon<CalismaKaydiSatir>("Yapılan iş / açıklama", x => (x.YapilanIs + " " + x.Aciklama).Trim(),
                KolonTuru.Metin, 2)
            .Kolon<CalismaKaydiSatir>("Giriş", x => x.Tur);
        // Opening a row sends it to Ac, which picks the editor by whether the row has a ParcaId.
        _t.Acildi += o => Ac((CalismaKaydiSatir)o);

        // The add actions are created only when the user has write permission on personel /
        // puantaj.yaz.
        if (Yazabilir("personel", "puantaj.yaz"))
        {
            Eylem("+ Çalışma kaydı", () => Yeni(), "BirincilDugme",
                  "Bir ya da birden fazla personel; her kişinin birimi kendi ücret türünden (Ctrl+N)");
            // The time-range action opens Duzenle with a preset 08:00–17:00 day and a 60-minute
            // break. Because the Id is 0, Duzenle treats it as a new record.
            Eylem("+ Saat aralıklı kayıt",
                () => Duzenle(new CalismaParcasi { Tarih = Bugun, Baslangic = new(8, 0), Bitis = new(17, 0),
                                                   MolaDk = 60 }),
                "", "Aynı gün birden fazla şantiye / atölye; başlangıç–bitiş saatleriyle");
        }
        // The export subtitle shows the picker dates and uses today for any picker that is
        // cleared.
        DisaAktarEylemleri(k => _t.RaporTablosu("Çalışma kayıtları",
            Tarih.Yaz(DateOnly.FromDateTime(_bas.SelectedDate ?? DateTime.Today)) + " – "
            + Tarih.Yaz(DateOnly.FromDateTime(_bit.SelectedDate ?? DateTime.Today)), k), _t);

        Icerik(ListeDuzeni(_t, Ui.Metin("Tarih:", 13, "Metin2", null, true), _bas, _bit,
                           _personel, _santiyeS));
    }

    public override void Yenile()
    {
        // The lookups are read without change tracking on every refresh, so names edited elsewhere
        // show up after the next reload.
        _p = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        _s = Db.Santiyeler.AsNoTracking().ToDictionary(x => x.Id, x => x.Kod + " " + x.Ad);
        _a = Db.Atolyeler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // If a picker is cleared, the range falls back to the last seven days ending today.
        var bas = DateOnly.FromDateTime(_bas.SelectedDate ?? DateTime.Today.AddDays(-6));
        var bit = DateOnly.FromDateTime(_bit.SelectedDate ?? DateTime.Today);
        // A null Deger ("all" option) reaches C.Kayitlar as a null person or site filter.
        _t.Doldur(C.Kayitlar(bas, bit,
            (_personel.SelectedItem as Secenek)?.Deger as int?,
            (_santiyeS.SelectedItem as Secenek)?.Deger as int?));
    }

    public override void Yeni()
    {
        // A new daily entry starts with no preselected person and today's date.
        if (Yazabilir("personel", "puantaj.yaz")) GunlukForm(null, Bugun, null);
    }

    /// <summary>Personel ve tarih seçili gelen açılış yolu. Aynı gün kayıt varsa
    /// yeni kayıt yerine düzenleme açılır.</summary>
    public void YeniKayit(int personelId, DateOnly tarih)
    {
        // An existing time-range part for that person and date takes priority, and the
        // earliest-starting one opens. Otherwise the daily form opens with that person's first
        // record for the date. If there is none, it opens as a new entry with the person
        // preselected.
        if (!Yazabilir("personel", "puantaj.yaz")) return;
        // Saat aralıklı gün varsa ilk parçanın düzenlemesi açılır.
        if (Db.CalismaParcalari.AsNoTracking().Where(x => x.PersonelId == personelId && x.Tarih == tarih)
                .OrderBy(x => x.Baslangic).FirstOrDefault() is { } parca)
        { Duzenle(parca); return; }
        GunlukForm(personelId, tarih,
            C.Kayitlar(tarih, tarih, personelId).FirstOrDefault());
    }

    private void Ac(CalismaKaydiSatir x)
    {
        // The part is reloaded by id. If it no longer exists, nothing opens.
        if (x.ParcaId is { } id)
        {
            if (Db.CalismaParcalari.AsNoTracking().FirstOrDefault(p => p.Id == id) is { } p)
                Duzenle(p);
        }
        else GunlukForm(x.PersonelId, x.Tarih, x);
    }

    /// <summary>
    /// Maps an exact label to its day factor, e.g. "1,5 gün" gives 1.5. "—" and any other text give
    /// null.
    /// </summary>
    private static decimal? GunOku(string m) => m switch
    {
        "0,5 gün" => 0.5m, "1 gün" => 1, "1,5 gün" => 1.5m, "2 gün" => 2, _ => null
    };

    /// <summary>Günlük (tek kayıt): aylık → çalıştı/izin/devamsız; saatlik → çalıştı+saat;
    /// günlük → 0,5/1/1,5/2 gün (doğrudan, saatten çevrilmez).</summary>
    private void GunlukForm(int? personelId, DateOnly tarih, CalismaKaydiSatir? mevcut)
    {
        // Edit mode needs both an existing row and a person. YeniKayit with no record for the date
        // gets a multi-select with the person preselected instead.
        bool duzenle = mevcut is not null && personelId is not null;
        var f = new Form();
        if (duzenle)
            // Düzenlemede ücret türü kaydın kendi sakladığı birim — değişmez.
            f.SaltOkunur("Personel", mevcut!.Personel + " · "
                + PersonelServisi.UcretTuruAdi(mevcut.UcretTuru) + " ücretli");
        else
            // Bir ya da birden fazla personel; türleri karışık olabilir — her kişinin
            // seçilen tarihte etkin ücret türü gösterilir.
            f.CokluSecim("personel", "Personel (birden fazla seçilebilir; türleri karışık olabilir)",
                Db.Personeller.AsNoTracking().Where(x => x.Durum != PersonelDurumu.Ayrildi)
                  .OrderBy(x => x.AdSoyad).ToList()
                  .Select(x => new Secenek(x.Id, x.AdSoyad + " · "
                      + PersonelServisi.UcretTuruAdi(PersonelServisi.UcretTuruTarihte(x, tarih)))).ToList(),
                      personelId.HasValue ? new object[] { personelId.Value } : null);
        f.Tarih("tarih", "Tarih", tarih, true);
        // The site field exists only when the module is on. Saving then reads the site only under
        // the same condition.
        if (O.ModulAcik("santiye")) f.Secim("santiye", "Şantiye", Santiyeler(), mevcut?.SantiyeId);
        f.Secim("atolye", "Atölye", Atolyeler(), mevcut?.AtolyeId)
         .Secim("durum", "Durum", EnumSec<CalismaDurumu>(CalismaKaydiServisi.DurumAdi), CalismaDurumu.Calisti, true, false,
                "Çalışma dışı günlerde saat / gün yazılmaz. Ücretli izin ve tatil hak edişten düşülmez; devamsız ve ücretsiz izin düşülür.")
         .Miktar("saat", "Saat — saatlik ücretliler", null, false, "Örn. 8,5 (dakika hassasiyeti)")
         .Secim("gun", "Gün — günlük (yevmiye) ücretliler", Metinler(GunSec), GunSec[0], false, false)
         .Miktar("fazla", "Fazla mesai saati — aylık maaşlılar", null, false,
                 "Aylık maaşta \"çalıştı\" ek ödeme doğurmaz; yalnız fazla mesai ayrıca hesaplanır.")
         .CokSatir("aciklama", "Açıklama", mevcut?.Aciklama ?? "");
        // The unit fields open empty even when editing, so the stored amount is shown here as
        // read-only text.
        if (duzenle && mevcut!.Miktar != "") f.SaltOkunur("Mevcut kayıt", mevcut.Miktar);

        // Delete is offered only in edit mode with write permission. An empty or blank reason
        // cancels. The record is deleted by person and date, not by a row id.
        var sil = !duzenle || !Yazabilir("personel", "puantaj.yaz") ? null : Ui.Dugme("Sil", () =>
        {
            var neden = Ui.Sor("Kaydı sil", "Silme nedeni (işlem geçmişine yazılır):");
            if (string.IsNullOrWhiteSpace(neden)) return;
            try
            {
                C.Sil(mevcut!.PersonelId, mevcut.Tarih, neden);
                Bildirim.Goster("Kayıt silindi.", BildirimTuru.Olumlu);
                PanelKapat();
                Yenile();
            }
            catch (IsKuraliHatasi ex) { Ui.HataSonrasi(); Bildirim.Goster(ex.Message, BildirimTuru.Hata); }
        }, "TehlikeDugme");

        FormPaneli(duzenle ? "Çalışma kaydı" : "Yeni çalışma kaydı", f, () =>
        {
            var t = f.TarihZorunlu("tarih");
            int? sid = O.ModulAcik("santiye") ? f.SeciliId("santiye") : null;
            int? aid = f.SeciliId("atolye");
            var durum = f.Secili<CalismaDurumu>("durum");
            decimal? saat = f.MiktarBos("saat"), gun = GunOku(f.SeciliMetin("gun"));
            // An empty overtime field counts as 0.
            decimal fazla = f.MiktarBos("fazla") ?? 0;
            // Düzenlemede tek kişi; yeni ekranda seçilen herkes aynı formla.
            List<int> kisiler = duzenle ? new() { mevcut!.PersonelId }
                                        : f.CokluSecili("personel").Cast<int>().ToList();
            if (kisiler.Count == 0) throw new IsKuraliHatasi("En az bir personel seçin.");
            var per = Db.Personeller.AsNoTracking().Where(x => kisiler.Contains(x.Id))
                        .ToDictionary(x => x.Id);
            // Ids not found in the database are dropped. Each person gets only the field that
            // matches their wage type on date t, and only when the status is Calisti. Example:
            // with status Calisti, hours 8, "1 gün" and overtime 2, an hourly person gets hours 8,
            // a daily person gets day 1, and a monthly person gets overtime 2. Any other status
            // sends null, null and 0.
            var liste = kisiler.Where(per.ContainsKey).Select(k =>
            {
                var u = PersonelServisi.UcretTuruTarihte(per[k], t);
                bool cal = durum == CalismaDurumu.Calisti;
                return new CalismaGirdisi(
                    k, t,
                    cal && u == UcretTuru.Saatlik ? saat : null,
                    cal && u == UcretTuru.Gunluk ? gun : null,
                    durum, cal && u == UcretTuru.Aylik ? fazla : 0,
                    sid, aid, f.Metin("aciklama"), true);
            }).ToList();

            // The preview gives validity, the existing and new amount texts, and an optional
            // estimate per entry, without saving anything.
            var onizleme = C.Onizle(liste); // kaydetmeden önizleme

            // Değişmeyenlere dokunulmaz; yalnız geçerli ve farklı olanlar yazılır.
            List<CalismaOnizleme> gec = onizleme.Where(o => o.Gecerli && o.Mevcut != o.Miktar).ToList();
            // Each line shows one of three things: the error for an invalid entry, "already
            // written" for an unchanged one, or the new amount. A new amount also shows the old
            // value when one exists, and the estimate when present.
            var satirlar = onizleme.Select(o => $"• {o.Personel} [{PersonelServisi.UcretTuruAdi(o.Tur)}]: " +
                (!o.Gecerli ? "YAZILMAYACAK — " + o.Hata
                 : o.Mevcut == o.Miktar ? o.Miktar + " (zaten yazılı)"
                 : o.Miktar
                   + (o.Mevcut != "" ? "  (şu an: " + o.Mevcut + " → DEĞİŞECEK)" : "")
                   + (o.TahminiKurus is { } kurus ? "  · tahmini " + Para.Yaz(kurus) : ""))).ToList();
            // If nothing is writable, the error lists every person's line so the user sees why.
            if (gec.Count == 0)
                throw new IsKuraliHatasi("Yazılacak geçerli kayıt yok:\n" + string.Join("\n", satirlar));

            // Cancelling returns false, which keeps the form open with its inputs.
            if (!Ui.Onayla("Çalışma kaydı — onay",
                    Tarih.Yaz(t) + "\n" + string.Join("\n", satirlar)
                    + "\n\nTahmini tutar yönetim hesabıdır; kayıt kasa / banka hareketi oluşturmaz.",
                    $"{gec.Count} kaydı yaz", false))
                return false;

            // Failures are reported together, and the success count is shown afterwards. The form
            // closes if at least one entry was written. For example, 3 written and 1 failed closes
            // the form; 3 of 3 failed keeps it open.
            var sonuclar2 = C.Kaydet(gec.Select(o => o.Girdi));
            var hatali = sonuclar2.Where(x => !x.Basarili).Select(x => x.Personel + ": " + x.Mesaj).ToList();
            if (hatali.Count > 0) { Ui.HataSonrasi(); Bildirim.Goster(string.Join("\n", hatali), BildirimTuru.Hata); }
            Bildirim.Goster(sonuclar2.Count(x => x.Basarili) + " çalışma kaydı yazıldı.", BildirimTuru.Olumlu);
            // Hiçbiri yazılamadıysa formda kalınır — doldurulanlar kaybolmasın.
            return hatali.Count < sonuclar2.Count;
        }, "Kaydet", ek: sil is null ? Array.Empty<Button>() : new[] { sil });
    }

    /// <summary>Saat aralıklı kayıt: başlangıç–bitiş saatleri ve mola ile.</summary>
    private void Duzenle(CalismaParcasi p)
    {
        // An Id of 0 marks a new part: a multi-select for persons and no delete button.
        bool yeni = p.Id == 0;
        var f = new Form();
        if (yeni)
            f.CokluSecim("personel", "Personel (birden fazla seçilebilir)",
                         Personeller(), null);
        else
            f.SaltOkunur("Personel", _p.GetValueOrDefault(p.PersonelId, ""));
        f.Tarih("tarih", "Tarih", p.Tarih, true);
        if (O.ModulAcik("santiye")) f.Secim("santiye", "Şantiye", Santiyeler(), p.SantiyeId);
        f.Secim("atolye", "Atölye", Atolyeler(), p.AtolyeId)
         .Saat("bas", "Başlangıç", p.Baslangic, true)
         .Saat("bit", "Bitiş", p.Bitis, true)
         .Sayi("mola", "Mola (dakika)", p.MolaDk)
         .Secim("gun", "Gün — yalnız günlük (yevmiye) ücretliler", Metinler(GunSec),
                p.Id != 0 ? (P.ParcaGun(p) is { } g ? $"{PersonelServisi.GunKatsayiYaz(g)} gün" : GunSec[0])
                          : GunSec[0],
                false, false,
                "Günlük ücretlide ZORUNLU (0,5 / 1 / 1,5 / 2; saatten çevrilmez). Saatlik ve aylıkta boş bırakın; süre başlangıç–bitişten hesaplanır.")
         .Metin("is", "Yapılan iş", p.YapilanIs, false, "", true)
         .CokSatir("aciklama", "Açıklama", p.Aciklama);

        // Deletion needs write permission and a non-blank reason, and it removes the part by its
        // id.
        var sil = yeni || !Yazabilir("personel", "puantaj.yaz") ? null : Ui.Dugme("Sil", () =>
        {
            var neden = Ui.Sor("Kaydı sil", "Silme nedeni (işlem geçmişine yazılır):");
            if (string.IsNullOrWhiteSpace(neden)) return;
            P.ParcaSil(p.Id, neden);
            PanelKapat();
            Yenile();
        }, "TehlikeDugme");

        FormPaneli(yeni ? "Yeni saat aralıklı kayıt" : "Saat aralıklı kayıt", f, () =>
        {
            var t = f.TarihZorunlu("tarih");
            var bas = f.Saat("bas")!.Value;
            var bit = f.Saat("bit")!.Value;
            // An empty break field counts as 0 minutes.
            int mola = f.Sayi("mola") ?? 0;
            decimal? gun = GunOku(f.SeciliMetin("gun"));
            int? sid = O.ModulAcik("santiye") ? f.SeciliId("santiye") : null;
            int? aid = f.SeciliId("atolye");
            // A part may name a site or a workshop, but not both. This is checked before any save.
            if (sid is not null && aid is not null)
                throw new IsKuraliHatasi("Bir kayıtta ya şantiye ya atölye seçin (ikisi birden olmaz).");

            // Editing keeps the part's own person, and the person cannot be changed.
            List<int> kisiler = yeni ? f.CokluSecili("personel").Cast<int>().ToList()
                                    : new() { p.PersonelId };
            if (kisiler.Count == 0) throw new IsKuraliHatasi("En az bir personel seçin.");

            var sonuclar = new List<string>();
            // Every person gets a part with the same Id, times, place and texts. A failure for one
            // person is recorded and the loop goes on, so the parts that succeeded stay saved.
            foreach (int kisi in kisiler)
            {
                try
                {
                    P.ParcaKaydet(new CalismaParcasi
                    {
                        Id = p.Id, PersonelId = kisi, Tarih = t, SantiyeId = sid, AtolyeId = aid,
                        Baslangic = bas, Bitis = bit, MolaDk = mola,
                        YapilanIs = f.Metin("is"), Aciklama = f.Metin("aciklama"),
                    }, gun);
                }
                catch (IsKuraliHatasi ex)
                {
                    Ui.HataSonrasi();
                    sonuclar.Add(_p.GetValueOrDefault(kisi) + ": " + ex.Message);
                }
            }
            if (sonuclar.Count > 0)
            {
                Bildirim.Goster(string.Join("\n", sonuclar), BildirimTuru.Hata);
                // The form stays open only when every person failed. After a partial failure it
                // shows both the errors and the success count, then closes.
                if (sonuclar.Count == kisiler.Count) return false; // formda kal — doldurulan notlar kaybolmasın
            }
            Bildirim.Goster((kisiler.Count - sonuclar.Count) + " kayıt kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, "Kaydet", ek: sil is null ? Array.Empty<Button>() : new[] { sil });
    }
}
