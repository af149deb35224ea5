/*
 * Records daily work for staff on a monthly attendance grid, checking each input row against hire
 * and exit dates, the site or workshop choice, leave records, time-range entries and the pay type
 * in effect on that date. Onizle runs these checks without saving. For each row it returns the
 * text to be written, the cell's existing text and, for users with pay permission, an estimated
 * amount. Kaydet reruns Onizle and writes only the valid rows, each inside its own Db.Islem call,
 * so a rule failure on one row does not stop the others. Sil clears one day cell, and Kayitlar
 * lists time-range entries and plain day cells for a period.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// "Çalışmaları kaydet" — bir elektronik form gibi: aylık puantaj ızgarasındaki her boş hücre bir satır,
/// personel kendi işini kendi yazar, her denetimin kendi anlaşılır uyarısı var. Aynı motor Excel
/// aktarımında da kullanılır (önizle → kaydet); hatalı tek satır partiyi düşürmez.
/// </summary>
public sealed class CalismaKaydiServisi : ServisTemeli
{
    public CalismaKaydiServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Builds a new PersonelServisi on every access, sharing this service's Db and session;
    /// Kayitlar keeps one in a local variable so it reuses a single instance.
    /// </summary>
    private PersonelServisi Ps => new(Db, O);
    /// <summary>
    /// Normal working day in minutes, read from settings on each use with a default of 450 (7.5
    /// hours); Tahmin and GunMetni both divide by it.
    /// </summary>
    private int NormalGunDk => Db.AyarSayi("gunluk_normal_dk", 450);
    /// <summary>
    /// Overtime multiplier as a percentage: 150 means hours beyond the normal day are priced at 1.5
    /// times the base rate.
    /// </summary>
    private int FazlaCarpan => Db.AyarSayi("fazla_mesai_carpani", 150);

    /// <summary>
    /// The only day counts accepted for daily-wage staff; Denetle rejects any other value, such as
    /// 0.75.
    /// </summary>
    private static readonly decimal[] Gunler = [0.5m, 1m, 1.5m, 2m];
    private static string S(decimal d) => PersonelServisi.GunKatsayiYaz(d);

    /// <summary>
    /// Any status without its own arm, including HaftaTatili, falls to the default "Hafta tatili".
    /// </summary>
    public static string DurumAdi(CalismaDurumu d) => d switch
    {
        CalismaDurumu.Calisti => "Çalıştı",
        CalismaDurumu.UcretliIzin => "Ücretli izin",
        CalismaDurumu.UcretsizIzin => "Ücretsiz izin",
        CalismaDurumu.Rapor => "Rapor",
        CalismaDurumu.Devamsiz => "Devamsız",
        CalismaDurumu.ResmiTatil => "Resmî tatil",
        _ => "Hafta tatili",
    };

    /// <summary>Tam olarak bu satırlar kaydedilse ne olurdu (kaydetmeden).</summary>
    public List<CalismaOnizleme> Onizle(IEnumerable<CalismaGirdisi> girdiler)
    {
        O.Yaz("personel", "puantaj.yaz");
        // Materialised once so the duplicate check below can scan the whole input again for every
        // row.
        var gr = girdiler.ToList();
        var sonuc = new List<CalismaOnizleme>();

        foreach (var g in gr)
        {
            var p = Db.Personeller.AsNoTracking().FirstOrDefault(x => x.Id == g.PersonelId);
            if (p == null)
            {
                // An unknown person still yields a preview row, with a placeholder name and the
                // Aylik type, so the error lines up with its input.
                sonuc.Add(new CalismaOnizleme(g, "?", UcretTuru.Aylik, "", "", null, "Personel bulunamadı ya da bu kayda erişiminiz yok."));
                continue;
            }
            var tur = PersonelServisi.UcretTuruTarihte(p, g.Tarih);
            var (metin, hata) = Denetle(p, tur, g);
            // Counts every input row with the same person and date, so both copies of a duplicated
            // day are rejected, not just the second one.
            if (hata == "" && gr.Count(x => x.PersonelId == g.PersonelId && x.Tarih == g.Tarih) > 1)
                hata = "Aynı personel ve gün listede iki kez var.";

            var mevcut = MevcutMetin(p, g.Tarih);
            // An existing non-empty cell blocks the row unless the caller has set Degistir to
            // confirm overwriting it.
            if (hata == "" && mevcut != "" && !g.Degistir)
                hata = "Bu gün için zaten kayıt var (" + mevcut + "). Değiştirmek için onaylayın.";

            // The estimate is computed only for error-free rows, because Tahmin dereferences Gun
            // or Saat, which Denetle has already required.
            var tahmin = hata == "" ? Tahmin(p, tur, g) : null;
            sonuc.Add(new CalismaOnizleme(g, p.AdSoyad, tur, metin, mevcut, tahmin, hata));
        }
        return sonuc;
    }

    /// <summary>Hepsini gönder; geçersiz olanı atla, geçerlileri kaydet. Her satır kendi başına denetlenir.</summary>
    public List<CalismaSonucu> Kaydet(IEnumerable<CalismaGirdisi> girdiler)
    {
        O.Yaz("personel", "puantaj.yaz");
        var sonuclar = new List<CalismaSonucu>();

        // All previews are computed before any write, so the checks see the database as it was
        // before this batch.
        foreach (var o in Onizle(girdiler))
        {
            if (!o.Gecerli)
            {
                sonuclar.Add(new CalismaSonucu(o.Girdi.PersonelId, o.Personel, false, o.Hata));
                continue;
            }
            try
            {
                // Writes with the pay type that was resolved during preview.
                Yaz(o.Girdi, o.Tur);
                sonuclar.Add(new CalismaSonucu(o.Girdi.PersonelId, o.Personel, true, o.Miktar));
            }
            catch (IsKuraliHatasi ex)
            {
                // bekleyen değişiklikler atılır ki kalan kayıtlar es geçilmesin
                Db.BekleyenleriAt();
                // Only IsKuraliHatasi is caught and reported with its message; any other exception
                // escapes and ends the loop.
                sonuclar.Add(new CalismaSonucu(o.Girdi.PersonelId, o.Personel, false, ex.Message));
            }
        }
        return sonuclar;
    }

    /// <summary>Bir günlük çalışma kaydını siler — yanlış yazıldıysa.</summary>
    public void Sil(int personelId, DateOnly tarih, string neden)
    {
        O.Yaz("personel", "puantaj.yaz");
        // The reason, after Temiz with a limit of 300, must keep at least 3 characters.
        if (Temiz(neden, 300).Length < 3) throw Hata("Silme nedenini yazın.");
        var p = Bul<Personel>(personelId, "Personel");
        // Days backed by time-range entries or by leave cannot be cleared here; each must be
        // changed in its own record.
        if (Db.CalismaParcalari.Any(x => x.PersonelId == personelId && x.Tarih == tarih))
            throw Hata("Bu günde saat aralıklı çalışma kaydı var; onu açıp silin.");
        if (IzinVar(personelId, tarih))
            throw Hata("Bu gün bir izin kaydına bağlı; İzinler ekranından düzenleyin.");
        Db.Islem(() =>
        {
            // Clearing means writing empty text to the cell, then logging the reason under the key
            // "personId:yyyy-MM-dd".
            Ps.HucreYaz(personelId, tarih, "");
            Db.Kaydet("calisma.sil", "PuantajGun", $"{personelId}:{tarih:yyyy-MM-dd}",
                $"{p.AdSoyad} {Tarih.Yaz(tarih)}: {neden}");
            Db.SaveChanges();
        });
    }

    /// <summary>Dönemdeki tüm çalışma kayıtları — hücre olarak, saat aralıklı girişin karşılığıyla.</summary>
    public List<CalismaKaydiSatir> Kayitlar(DateOnly bas, DateOnly bit, int? personelId = null, int? santiyeId = null)
    {
        O.Gor("personel", "puantaj.gor");
        // Personnel and codes are loaded into dictionaries once, so the loops need no per-row
        // queries; rows whose person is missing from the dictionary are skipped.
        var personeller = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id);
        var kodlar = Db.PuantajKodlari.AsNoTracking().ToDictionary(x => x.Id);
        var ps = Ps;
        var sonuc = new List<CalismaKaydiSatir>();

        foreach (var c in ps.Parcalar(bas, bit, personelId, santiyeId))
        {
            if (!personeller.TryGetValue(c.PersonelId, out var p)) continue;
            var gun = ps.ParcaGun(c);
            // Shows "HH:mm–HH:mm" followed by a day count when ParcaGun returns one, and by the
            // duration in hours otherwise.
            sonuc.Add(new CalismaKaydiSatir("Saat aralığı", c.Id, p.Id, p.AdSoyad, PersonelServisi.UcretTuruTarihte(p, c.Tarih),
                c.Tarih, c.SantiyeId, c.AtolyeId, $"{c.Baslangic:HH\\:mm}–{c.Bitis:HH\\:mm}" + (gun != null ? " · " + S(gun.Value) + " gün" : " · " + Tarih.Sure(c.SureDk) + " saat"),
                c.FazlaDk, c.YapilanIs, c.Aciklama));
        }

        // saat aralığı olmayan hücreler — yalnız parça olmayanlar (aynı günde ikisi birden bir kez sayılır)
        var bi = Db.CalismaParcalari.AsNoTracking().Where(x => x.Tarih >= bas && x.Tarih <= bit);
        // These are the person and day pairs that have any time-range entry in the period; plain
        // cells on those days are skipped below so the day is listed once.
        var parcali = bi.Select(x => new { x.PersonelId, x.Tarih }).Distinct().ToList()
            .Select(x => (x.PersonelId, x.Tarih)).ToHashSet();

        var qg = Db.PuantajGunleri.AsNoTracking().Where(x => x.Tarih >= bas && x.Tarih <= bit);
        if (personelId != null) qg = qg.Where(x => x.PersonelId == personelId);
        if (santiyeId != null) qg = qg.Where(x => x.SantiyeId == santiyeId);
        foreach (var g in qg.ToList())
        {
            if (parcali.Contains((g.PersonelId, g.Tarih))) continue;
            if (!personeller.TryGetValue(g.PersonelId, out var p)) continue;
            // A cell with zero minutes is listed only if its code counts as work, so empty cells
            // and non-work codes are left out.
            if (g.NormalDk + g.FazlaDk == 0 && (g.KodId == null || !(kodlar.GetValueOrDefault(g.KodId.Value)?.CalismaSayilir ?? false))) continue;
            var tur = PersonelServisi.UcretTuruTarihte(p, g.Tarih);
            sonuc.Add(new CalismaKaydiSatir("Günlük", null, p.Id, p.AdSoyad, tur, g.Tarih, g.SantiyeId, g.AtolyeId,
                GunMetni(tur, g.KodId == null ? null : kodlar.GetValueOrDefault(g.KodId.Value), g), g.FazlaDk, "", g.Aciklama));
        }

        // Newest day first, then by name.
        return sonuc.OrderByDescending(x => x.Tarih).ThenBy(x => x.Personel).ToList();
    }

    // ---------------------------------------------------------------- dahili denetim / yaz (servis içine bakmadan)

    private (string Metin, string Hata) Denetle(Personel p, UcretTuru tur, CalismaGirdisi g)
    {
        var ad = p.AdSoyad;
        // Checks run in order, and the first failure returns empty text with its message.
        if (p.GirisTarihi is { } giris && g.Tarih < giris) return ("", ad + " bu tarihte henüz işe girmemiş (" + Tarih.Yaz(giris) + ").");
        if (p.CikisTarihi is { } cikis && g.Tarih > cikis) return ("", ad + " bu tarihte işten çıkmış (" + Tarih.Yaz(cikis) + ").");
        if (g.SantiyeId != null && g.AtolyeId != null) return ("", "Bir kayıtta ya şantiye ya atölye seçin.");
        if (g.SantiyeId is { } sid && !Db.Santiyeler.Any(x => x.Id == sid)) return ("", "Şantiye bulunamadı.");
        if (g.AtolyeId is { } aid && !Db.Atolyeler.Any(x => x.Id == aid)) return ("", "Atölye bulunamadı.");
        if (Db.CalismaParcalari.Any(x => x.PersonelId == p.Id && x.Tarih == g.Tarih))
            return ("", ad + " için bu günde saat aralıklı çalışma kaydı var; onu düzenleyin.");
        // Overtime must lie between 0 and 16 hours inclusive, whatever the status.
        if (g.FazlaSaat < 0 || g.FazlaSaat > 16) return ("", "Fazla mesai 0–16 saat olabilir.");

        if (g.Durum != CalismaDurumu.Calisti)
        {
            // Non-work statuses carry no hours, days or overtime.
            if (g.Saat != null || g.Gun != null || g.FazlaSaat > 0) return ("", DurumAdi(g.Durum) + " gününe saat / gün yazılmaz.");
            // A day already covered by leave belongs to that leave record, so no other status
            // can be written over it.
            if (IzinVar(p.Id, g.Tarih))
                return ("", ad + " için bu günde zaten izin kaydı var.");
            // Paid leave, unpaid leave and sick report also need the personel.yaz permission,
            // because Yaz turns them into leave records.
            if (g.Durum is CalismaDurumu.UcretliIzin or CalismaDurumu.UcretsizIzin or CalismaDurumu.Rapor && !O.Var("personel.yaz"))
                return ("", "İzin / rapor kaydı için personel kaydı yazma yetkisi gerekir (İzinler ile aynı).");
            return (DurumAdi(g.Durum), "");
        }
        // A worked day cannot be written over a day covered by leave.
        if (IzinVar(p.Id, g.Tarih)) return ("", ad + " bu gün izinli görünüyor (İzinler). Önce izni düzeltin.");

        switch (tur)
        {
            case UcretTuru.Gunluk:
                if (g.Saat != null) return ("", ad + " günlük (yevmiye) ücretli: saat değil gün girin (0,5 / 1 / 1,5 / 2).");
                if (g.FazlaSaat > 0) return ("", ad + " günlük ücretli: fazla çalışma gün olarak yazılır (1,5 / 2 gün).");
                if (g.Gun is not { } gn) return ("", ad + " günlük ücretli: kaç gün yazılacağını seçin (0,5 / 1 / 1,5 / 2).");
                if (Array.IndexOf(Gunler, gn) < 0) return ("", "Gün 0,5, 1, 1,5 ya da 2 olmalı.");
                return (S(gn) + " gün", "");

            case UcretTuru.Saatlik:
                if (g.Gun != null) return ("", ad + " saatlik ücretli: gün değil saat girin.");
                if (g.FazlaSaat > 0) return ("", ad + " saatlik ücretli: fazla mesai ayrıca yazılmaz; toplam saati girin (normal günü aşan kısım fazla mesai sayılır).");
                if (g.Saat is not { } toplam) return ("", ad + " saatlik ücretli: kaç saat çalıştığını yazın.");
                if (toplam <= 0 || toplam > 24) return ("", "Saat 0'dan büyük ve en çok 24 olmalı.");
                // Rejects fractions of a minute: 7.5 hours gives 450 minutes and passes, while
                // 7.51 gives 450.6 and fails.
                if (toplam * 60 != Math.Round(toplam * 60)) return ("", "Saat en fazla dakika hassasiyetinde olabilir.");
                return (S(toplam) + " saat", "");

            default: // aylık maaşlı
                if (g.Saat != null) return ("", ad + " aylık maaşlı: saat yazılmaz; \"çalıştı\" olarak işaretlenir (fazla mesai varsa fazla mesai saatini yazın).");
                // Monthly staff may send Gun as null or 1; any other value is rejected.
                if (g.Gun is { } gg && gg != 1) return ("", ad + " aylık maaşlı: " + S(gg) + " gün yazılmaz. Çalıştıysa \"çalıştı\", fazla çalıştıysa fazla mesai saatini yazın.");
                return ("Çalıştı" + (g.FazlaSaat > 0 ? " + " + S(g.FazlaSaat) + " saat fazla mesai" : ""), "");
        }
    }

    /// <summary>
    /// Leave covers both its start and end dates, inclusive.
    /// </summary>
    private bool IzinVar(int personelId, DateOnly t) =>
        Db.Izinler.Any(x => x.PersonelId == personelId && x.Baslangic <= t && x.Bitis >= t);

    private string MevcutMetin(Personel p, DateOnly t)
    {
        var g = Db.PuantajGunleri.AsNoTracking().FirstOrDefault(x => x.PersonelId == p.Id && x.Tarih == t);
        if (g == null) return "";
        var kod = g.KodId == null ? null : Db.PuantajKodlari.AsNoTracking().FirstOrDefault(x => x.Id == g.KodId);
        // A cell with no minutes counts as empty when it has no code or its code counts as work; a
        // zero-minute cell with a non-work code shows that code's name.
        if (g.NormalDk + g.FazlaDk == 0 && (kod == null || kod.CalismaSayilir)) return "";
        return GunMetni(PersonelServisi.UcretTuruTarihte(p, t), kod, g);
    }

    private string GunMetni(UcretTuru tur, PuantajKodu? k, PuantajGun g)
    {
        var dk = g.NormalDk + g.FazlaDk;
        if (dk == 0) return k?.Ad ?? "";
        // Daily staff see minutes divided by the normal day (675 / 450 = 1.5 gün), hourly staff
        // see total hours, and monthly staff see "Çalıştı" plus any overtime hours.
        return tur == UcretTuru.Gunluk ? S((decimal)dk / NormalGunDk) + " gün"
            : tur == UcretTuru.Saatlik ? PersonelServisi.SaatOndalik(dk) + " saat"
            : "Çalıştı" + (g.FazlaDk > 0 ? " + " + PersonelServisi.SaatOndalik(g.FazlaDk) + " saat fazla mesai" : "");
    }

    /// <summary>Onay için bilgi amaçlı tutar — maaşı görmeyen hiçbir şey görmez.</summary>
    private long? Tahmin(Personel p, UcretTuru tur, CalismaGirdisi g)
    {
        // Without the pay permission no amount is produced at all.
        if (!O.Var("personel.ucret")) return null;
        var ucret = Ps.UcretTarihte(p, g.Tarih);
        // Non-worked statuses estimate 0, while a worked day with no wage, or a zero wage, yields
        // null.
        if (ucret == null || ucret == 0 || g.Durum != CalismaDurumu.Calisti)
            return g.Durum == CalismaDurumu.Calisti ? null : 0L;
        var gunDk = NormalGunDk;
        // Daily: 1000 × 1.5 gün = 1500. Hourly, with a 450-minute day: 10 hours at 100 gives 7.5 ×
        // 100 + 2.5 × 100 × 150 / 100 = 1125. Monthly: 30000 / 30 / 7.5 ≈ 133.33 per hour, times 2
        // overtime hours × 1.5 = 400. Each result is rounded away from zero.
        var t = tur == UcretTuru.Gunluk ? (long)Math.Round(ucret.Value * g.Gun!.Value, MidpointRounding.AwayFromZero)
              : tur == UcretTuru.Saatlik ? (long)Math.Round(
                    (decimal)ucret.Value * Math.Min(g.Saat!.Value, (decimal)gunDk / 60) +
                    (decimal)ucret.Value * Math.Max(0, g.Saat!.Value - (decimal)gunDk / 60) * FazlaCarpan / 100,
                    MidpointRounding.AwayFromZero)
              : (long)Math.Round(ucret.Value / 30m / ((decimal)gunDk / 60) * g.FazlaSaat * FazlaCarpan / 100, MidpointRounding.AwayFromZero);
        return t;
    }

    private void Yaz(CalismaGirdisi g, UcretTuru tur)
    {
        // First throws if the person no longer exists after the preview.
        var ad = Db.Personeller.AsNoTracking().Where(x => x.Id == g.PersonelId).Select(x => x.AdSoyad).First();
        if (g.Durum is CalismaDurumu.UcretliIzin or CalismaDurumu.UcretsizIzin or CalismaDurumu.Rapor)
        {
            Db.Islem(() =>
            {
                // Leave-type statuses clear the cell and create a one-day leave record instead of
                // writing a code.
                Ps.HucreYaz(g.PersonelId, g.Tarih, "");
                Ps.IzinKaydet(new PersonelIzin
                {
                    PersonelId = g.PersonelId, Baslangic = g.Tarih, Bitis = g.Tarih,
                    Tur = g.Durum == CalismaDurumu.UcretsizIzin ? "Ücretsiz izin" : g.Durum == CalismaDurumu.Rapor ? "Rapor" : "Ücretli izin",
                    Aciklama = g.Aciklama,
                });
                Db.Kaydet("calisma.kayit", "PuantajGun", $"{g.PersonelId}:{g.Tarih:yyyy-MM-dd}", ad + " " + Tarih.Yaz(g.Tarih) + ": " + DurumAdi(g.Durum));
                Db.SaveChanges();
            });
            return;
        }

        // Absence, public holiday and weekly rest are written as D, RT and HT. A worked day is
        // written as the day count, the hours, or "Ç" / "Ç+hours" for monthly staff.
        var metin = g.Durum switch
        {
            CalismaDurumu.Devamsiz => "D",
            CalismaDurumu.ResmiTatil => "RT",
            CalismaDurumu.HaftaTatili => "HT",
            _ => tur == UcretTuru.Gunluk ? S(g.Gun!.Value) : tur == UcretTuru.Saatlik ? S(g.Saat!.Value) : (g.FazlaSaat > 0 ? "Ç+" + S(g.FazlaSaat) : "Ç"),
        };
        Db.Islem(() =>
        {
            Ps.HucreYaz(g.PersonelId, g.Tarih, metin);
            // yer/atölye hücrede tutulmuyor — gün kaydına ayrıca yazılır
            var pg = Db.PuantajGunleri.FirstOrDefault(x => x.PersonelId == g.PersonelId && x.Tarih == g.Tarih);
            if (pg != null)
            {
                pg.SantiyeId = g.SantiyeId;
                pg.AtolyeId = g.AtolyeId;
                pg.Aciklama = Temiz(g.Aciklama, 300);
            }
            // The log shows the cell text for worked days and the status name otherwise.
            Db.Kaydet("calisma.kayit", "PuantajGun", $"{g.PersonelId}:{g.Tarih:yyyy-MM-dd}", ad + " " + Tarih.Yaz(g.Tarih) + ": " + (g.Durum == CalismaDurumu.Calisti ? metin : DurumAdi(g.Durum)));
            Db.SaveChanges();
        });
    }
}
