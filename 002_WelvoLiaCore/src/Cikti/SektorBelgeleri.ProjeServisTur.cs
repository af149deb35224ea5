/*
 * Builds three printable documents (a project time report, a service slip and a tour voucher) as
 * CiktiModeli objects from read-only EF Core queries. Each method first loads its main record,
 * throwing Hata if it is missing. It then fills the header with Alanlar, adds tables created by
 * Tablo and filled row by row, and returns the model through Imza. Every value in a table row must
 * line up with that table's column list.
 */
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using MiktarO = WelvoLia.Core.Ortak.Miktar;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Cikti;

/// <summary>Sektörel belgeler: proje zaman raporu, servis fişi, tur voucher'ı.</summary>
public sealed partial class SektorBelgeleri : ServisTemeli
{
    /// <summary>Projede harcanan emeğin kim tarafından, hangi aşamada, ne zaman harcandığı — isteğe bağlı olarak
    /// emek değerlemesi de yazılır. Müşteriye çalışmanın dökümü.</summary>
    public CiktiModeli ProjeZamanRaporu(int projeId, DateOnly? bas = null, DateOnly? bit = null)
    {
        O.Gor("proje", "zaman.gir");
        var p = Db.Projeler.AsNoTracking().FirstOrDefault(x => x.Id == projeId) ?? throw Hata("Proje bulunamadı.");
        // This check runs after the project lookup, so a missing project raises Hata before
        // YetkiHatasi can be thrown.
        if (!O.Var("proje.gor"))
            throw new Ortak.YetkiHatasi("Proje raporu için proje görme yetkisi gerekir.");
        // Missing bounds widen to MinValue and MaxValue, which leaves that side of the filter
        // open. The subtitle checks the original nulls, so when only one bound is given the other
        // side prints as MinValue or MaxValue.
        var b = bas ?? DateOnly.MinValue; var s = bit ?? DateOnly.MaxValue;
        // All user names are loaded once so that each row is a dictionary lookup. An unknown user
        // id gives an empty cell.
        var kisiler = Db.Kullanicilar.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        var asamalar = Db.ProjeAsamalari.AsNoTracking().Where(x => x.ProjeId == p.Id).ToDictionary(x => x.Id, x => x.Ad);
        // Both date bounds are inclusive, and rows come out in date order.
        var kayitlar = Db.ZamanKayitlari.AsNoTracking().Where(x => x.ProjeId == p.Id && x.Tarih >= b && x.Tarih <= s).OrderBy(x => x.Tarih).ToList();
        var m = new CiktiModeli
        {
            Tur = "proje-zaman",
            No = p.Kod,
            AltBaslik = bas == null && bit == null ? "" : Ortak.Tarih.Yaz(b) + " – " + Ortak.Tarih.Yaz(s),
        };
        m.Alanlar(("Proje", p.Kod + " " + p.Ad), ("Müşteri", Cari(p.CariId)), ("Başlangıç", Ortak.Tarih.Yaz(p.Baslangic)), ("Durum", ProjeServisi.DurumAd(p.Durum)));
        // Whether the Tutar column exists decides the row width in the loop below.
        var ucretli = O.Var("proje.fatura");
        var tablo = Tablo("Çalışmalar", [
            new("Tarih", SutunTuru.Metin, 1, false), new("Kişi", SutunTuru.Metin, 1, false), new("Aşama", SutunTuru.Metin, 1, false),
            new("Açıklama", SutunTuru.Metin, 2.5, false), new("Saat", SutunTuru.Miktar, .6, true),
            .. ucretli ? new[] { new Sutun("Tutar", SutunTuru.Para, 1, true) } : [],
        ]);
        foreach (var k in kayitlar)
        {
            // Minutes become hours rounded to two decimals, so 95 minutes gives 1.58.
            var saat = Math.Round((decimal)k.Dakika / 60m, 2);
            object[] satir =
            [
                Ortak.Tarih.Yaz(k.Tarih),
                kisiler.GetValueOrDefault(k.KullaniciId, ""),
                k.AsamaId is { } ai ? asamalar.GetValueOrDefault(ai, "") : "",
                k.Aciklama,
                saat,
            ];
            // The amount is appended only when the Tutar column exists, so the row length always
            // matches the column count. It uses the already rounded hours: 1.58 × 12,500 kuruş =
            // 19,750. Entries that are not billable show 0.
            if (ucretli) satir = [.. satir, k.Faturalanir ? (long)Math.Round(saat * (decimal)p.SaatUcretKurus, MidpointRounding.AwayFromZero) : 0L];
            tablo.Satirlar.Add(satir);
        }
        // The total is recomputed from raw minutes rather than from the rounded row values. Three
        // 20-minute entries each show 0.33, but the total reads 1.00, not 0.99.
        m.Tablo(tablo).Paragraf("Toplam " + MiktarO.Yaz(Math.Round((decimal)kayitlar.Sum(x => x.Dakika) / 60m, 2)) + " saat", true);
        return Imza(m);
    }

    /// <summary>Servis fişi: cihaz, kabul tarihi ve söz verilen — iş yapılmadan önce ne
    /// devredildiğinin, ücretin ve sözün tek bakışlık hali. Teslim alındıktan sonra da
    /// yazdırılabilir.</summary>
    public CiktiModeli ServisFisi(int servisId)
    {
        O.Gor("servis", "servis.gor");
        var s = Db.ServisKayitlari.AsNoTracking().FirstOrDefault(x => x.Id == servisId) ?? throw Hata("Servis kaydı bulunamadı.");
        // The device is optional. When CihazId is null or no matching device exists, the device
        // and serial fields stay empty.
        var cihaz = s.CihazId is { } ci ? Db.MusteriCihazlari.AsNoTracking().FirstOrDefault(x => x.Id == ci) : null;
        var m = new CiktiModeli { Tur = "servis-fisi", No = s.No };
        m.Alanlar(("Müşteri", Cari(s.CariId)),
            ("Cihaz", cihaz == null ? "" : $"{cihaz.Tur} {cihaz.Marka} {cihaz.Model}".Trim()),
            ("Seri no", cihaz?.SeriNo ?? ""),
            ("Kabul", $"{s.Kabul:dd.MM.yyyy HH\\:mm}"),
            ("Şikâyet", s.Sikayet),
            ("Aksesuar", s.Aksesuar),
            ("Söz verilen", s.SozVerilen is { } d ? Ortak.Tarih.Yaz(d) : ""),
            ("Teşhis", s.Teshis),
            ("Durum", TeknikServisServisi.DurumAd(s.Durum)),
            ("Garanti kapsamında", s.GarantiKapsaminda ? "Evet" : ""),
            ("Teslim", s.Teslim is { } t ? $"{t:dd.MM.yyyy HH\\:mm} · {s.TeslimAlan}" : ""));
        var kalemler = Db.ServisKalemleri.AsNoTracking().Where(x => x.ServisId == s.Id).OrderBy(x => x.Id).ToList();
        // Item rows take precedence. The estimate paragraph appears only when there are no items
        // and the estimate is positive. When neither holds, no price information is printed.
        if (kalemler.Count > 0)
        {
            var tablo = Tablo("İşçilik ve parça", [
                new("Tür", SutunTuru.Metin, 1, false), new("Açıklama", SutunTuru.Metin, 3, false),
                new("Miktar", SutunTuru.Miktar, 1, false), new("Birim fiyat", SutunTuru.Para, 1, false), new("Tutar", SutunTuru.Para, 1, true),
            ]);
            // The line amount is Miktar × BirimFiyatKurus, rounded away from zero, so 1.5 × 333 =
            // 499.5 becomes 500.
            foreach (var k in kalemler) tablo.Satirlar.Add([k.Tur == ServisKalemTuru.Iscilik ? "İşçilik" : "Parça", k.Aciklama, k.Miktar, k.BirimFiyatKurus, (long)Math.Round(k.Miktar * k.BirimFiyatKurus, MidpointRounding.AwayFromZero)]);
            m.Tablo(tablo);
        }
        else if (s.TahminiKurus > 0) m.Paragraf("Tahmini ücret: " + Para2(s.TahminiKurus));
        return Imza(m);
    }

    /// <summary>Tur voucher'ı: katılımcılar, uçuşlar, konaklama ve kafile görevlileri tek sayfada —
    /// kafileye, otele veya DMC'ye gönderilecek haliyle.</summary>
    public CiktiModeli TurVoucher(int rezervasyonId)
    {
        O.Gor("tur", "tur.gor");
        var r = Db.TurRezervasyonlari.AsNoTracking().FirstOrDefault(x => x.Id == rezervasyonId) ?? throw Hata("Rezervasyon bulunamadı.");
        // First throws InvalidOperationException if the program row is missing, unlike the Hata
        // used for the reservation.
        var t = Db.TurProgramlari.AsNoTracking().First(x => x.Id == r.TurId);
        var m = new CiktiModeli { Tur = "tur-voucher", No = r.No };
        m.Alanlar(("Tur", t.Kod + " " + t.Ad),
            ("Tarih", Ortak.Tarih.Yaz(t.Baslangic) + " – " + Ortak.Tarih.Yaz(t.Bitis)),
            ("Kalkış", t.Kalkis),
            ("Rehber", t.Rehber),
            ("Müşteri", Cari(r.CariId)),
            ("Durum", TurServisi.DurumAd(r.Durum)),
            ("Opsiyon bitişi", r.OpsiyonBitis is { } d ? Ortak.Tarih.Yaz(d) : ""),
            ("Toplam", Para2(r.ToplamKurus)));
        var katilimcilar = Tablo("Katılımcılar", [
            new("Ad soyad", SutunTuru.Metin, 2, false), new("Çocuk", SutunTuru.Metin, 1, false),
            new("Oda", SutunTuru.Metin, 1, false), new("Oda no", SutunTuru.Metin, 1, false),
        ]);
        // The participant table is added even when it has no rows. The optional tables below are
        // added only when they have content.
        foreach (var k in Db.TurKatilimcilari.AsNoTracking().Where(x => x.RezervasyonId == r.Id).OrderBy(x => x.Id))
            katilimcilar.Satirlar.Add([k.AdSoyad, k.Cocuk ? "Evet" : "", TurServisi.OdaAd(k.Oda), k.OdaNo]);
        m.Tablo(katilimcilar);
        var gorevliler = Db.TurGorevlileri.AsNoTracking().Where(x => x.TurId == t.Id).OrderBy(x => x.Id).ToList();
        if (gorevliler.Count > 0)
        {
            var te = Tablo("Kafile görevlileri", [new("Ad soyad", SutunTuru.Metin, 1.6, false), new("Görev", SutunTuru.Metin, 1, false), new("Telefon", SutunTuru.Metin, 1, false)]);
            foreach (var k in gorevliler) te.Satirlar.Add([k.AdSoyad, k.Gorev, k.Telefon]);
            m.Tablo(te);
        }
        // Flights and hotels come from the same block table, filtered by BlokTuru and ordered by
        // start date.
        var ucuslar = Db.TurBloklari.AsNoTracking().Where(x => x.TurId == t.Id && x.Tur == BlokTuru.Ucus).OrderBy(x => x.Baslangic).ToList();
        if (ucuslar.Count > 0)
        {
            var u = Tablo("Uçuşlar", [new("Tarih", SutunTuru.Tarih, 1, false), new("Havayolu", SutunTuru.Metin, 1, false), new("Uçuş / güzergâh", SutunTuru.Metin, 2, false)]);
            foreach (var k in ucuslar) u.Satirlar.Add([k.Baslangic, k.Ad, k.Detay]);
            m.Tablo(u);
        }
        var oteller = Db.TurBloklari.AsNoTracking().Where(x => x.TurId == t.Id && x.Tur == BlokTuru.Otel).OrderBy(x => x.Baslangic).ToList();
        if (oteller.Count > 0)
        {
            var o = Tablo("Konaklama", [new("Giriş", SutunTuru.Tarih, 1, false), new("Çıkış", SutunTuru.Tarih, 1, false), new("Otel", SutunTuru.Metin, 1.6, false), new("Detay", SutunTuru.Metin, 1.4, false)]);
            foreach (var k in oteller) o.Satirlar.Add([k.Baslangic, k.Bitis, k.Ad, k.Detay]);
            m.Tablo(o);
        }
        // The program section is written only when its text is non-empty.
        if (t.Program.Length > 0)
            m.Bolum("Program").Paragraf(t.Program);
        // The reservation note is always the last paragraph before the model passes through Imza.
        return Imza(m.Paragraf(r.Not));
    }
}
