/*
 * Runs the assistant's timesheet flow, which turns a draft of per-person work entries into
 * confirmed work records. PuantajSonraki picks the next step: first resolve an ambiguous name,
 * then ask for any missing amount, then cancel if the list is empty, and otherwise build the
 * summary. PuantajOzetVeOnay previews every row, stores the current value and any blocking reason
 * on the row, and registers a pending operation. When the user confirms, that operation runs
 * PuantajUygula, which relies on those stored row flags. PuantajDuzeltmeBaslat loads a day's
 * existing records into a correction draft held in B.Puantaj, which the other methods read and
 * clear.
 */
using System.Collections.Generic;
using System.Linq;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed partial class AsistanMotoru : ServisTemeli
{
    /// <summary>► Puantaj taslağında sıradaki adım: belirsiz kişi, eksik miktar ya da özet ve onay.</summary>
    private AsistanYanit PuantajSonraki(PuantajTaslak t, string ham)
    {
        // Ambiguous names are handled one per turn, taking the first unresolved entry. With two
        // candidates A and B, the question lists "1) A, 2) B" and the same names are returned as
        // choices.
        PuantajTaslak.Belirsiz? belirsiz = t.Belirsizler.FirstOrDefault();
        if (belirsiz != null)
        {
            string soru = $"\"{belirsiz.Ham}\" için {belirsiz.Adaylar.Count} kişi var: "
                + string.Join(", ", belirsiz.Adaylar.Select((x, i) => $"{i + 1}) {x.Item2}"))
                + ". Hangisi?";
            IReadOnlyList<string> adaylar = belirsiz.Adaylar.Select(x => x.Item2).ToList();
            return new AsistanYanit(soru, null, null, false, adaylar, "", false, null, "puantaj.yaz", null);
        }

        // Each row's wage type is re-read from the stored personnel record for the draft date,
        // because Soru and SatirMiktar depend on Tur. First throws if a row's personnel id no
        // longer exists.
        foreach (PuantajTaslak.Satir x in t.Satirlar)
            x.Tur = PersonelServisi.UcretTuruTarihte(
                Db.Personeller.AsNoTracking().First(p => p.Id == x.PersonelId), t.Tarih);

        var sorular = t.Satirlar.Select(Soru).Where(q => q != null).ToList();
        if (sorular.Count > 0)
        {
            // Quick-pick day amounts are offered only when exactly one question remains and it
            // belongs to a daily-paid row. Otherwise the user answers in free text.
            bool gunlukSoru = t.Satirlar.Any(x => Soru(x) != null && x.Tur == UcretTuru.Gunluk);
            string metin = (t.Uyari != "" ? t.Uyari + " " : "") + string.Join(" ", sorular);
            IReadOnlyList<string>? secenekler = gunlukSoru && sorular.Count == 1
                ? ["Yarım gün", "Tam gün", "Bir buçuk gün", "İki gün"]
                : null;
            return new AsistanYanit(metin, null, null, false, secenekler, "", false, null, "puantaj.yaz", null);
        }

        // This point is reached only after every row has an amount. An empty list means every row
        // was removed, so the draft is discarded without writing anything.
        if (t.Satirlar.Count == 0)
        {
            B.Puantaj = null;
            return new AsistanYanit("Listede kimse kalmadı; işlemi iptal ettim. Hiçbir kayıt değişmedi.",
                null, null, false, null, "", false, null, "puantaj.yaz", null);
        }
        return PuantajOzetVeOnay(t);
    }

    private string SatirMiktar(PuantajTaslak.Satir x)
    {
        // A non-default status replaces the amount text. Otherwise the text depends on the wage
        // type, and any type other than daily or hourly shows only "çalıştı".
        if (x.Durum != default)
            return CalismaKaydiServisi.DurumAdi(x.Durum).ToLower(Tr);
        return x.Tur switch
        {
            UcretTuru.Gunluk => DegerYaz(x.Deger.GetValueOrDefault()),
            UcretTuru.Saatlik => PersonelServisi.GunKatsayiYaz(x.Saat.GetValueOrDefault()) + " saat",
            _ => "çalıştı"
        };
    }

    /// <summary>► Taslağı önizler, satır satır özetler ve yazma işlemini onaya bağlar.</summary>
    private AsistanYanit PuantajOzetVeOnay(PuantajTaslak t)
    {
        var servis = new CalismaKaydiServisi(Db, O);
        var satirlar = new List<string>();
        int yazilacak = 0;

        foreach (PuantajTaslak.Satir i in t.Satirlar)
        {
            // Daily rows get no tag. Hourly rows get "[saatlik]" and every other type gets
            // "[aylık]".
            string tur = i.Tur == UcretTuru.Gunluk
                ? ""
                : " [" + (i.Tur == UcretTuru.Saatlik ? "saatlik" : "aylık") + "]";
            // Deletion rows skip the preview and always count toward the number of records to
            // write.
            if (i.Sil)
            {
                satirlar.Add($"• {i.Ad}{tur}: mevcut kayıt ({(i.Mevcut == "" ? "boş" : i.Mevcut)}) SİLİNECEK");
                yazilacak++;
                continue;
            }

            // Rows are previewed one at a time, so each result matches its own row. The Mevcut and
            // Engel values stored here are later read by PuantajUygula, so this summary must run
            // before the apply step.
            CalismaOnizleme onizleme = servis.Onizle([Girdi(t, i)]).Single();
            i.Mevcut = onizleme.Mevcut;
            i.Engel = onizleme.Hata;
            if (onizleme.Hata != "")
            {
                satirlar.Add($"• {i.Ad}{tur}: YAZILMAYACAK ({onizleme.Hata})");
            }
            else if (onizleme.Mevcut != "" && onizleme.Mevcut == onizleme.Miktar)
            {
                // When the previewed amount equals the stored one, the row is marked "zaten". The
                // apply step then reports it as already written and does not save it again.
                satirlar.Add($"• {i.Ad}{tur}: {SatirMiktar(i)} — zaten yazılı, değişmeyecek");
                i.Engel = "zaten";
            }
            else
            {
                // Rows that overwrite an existing value show the current value so the user can see
                // what changes. Monthly rows without a status note that no extra pay arises.
                satirlar.Add($"• {i.Ad}{tur}: {SatirMiktar(i)}"
                    + (onizleme.Mevcut != "" ? " (şu an: " + onizleme.Mevcut + "; DEĞİŞECEK)" : "")
                    + (i.Tur == UcretTuru.Aylik && i.Durum == default ? " (aylık maaşa dahil; ek ödeme doğmaz)" : ""));
                yazilacak++;
            }
        }

        string baslik = $"{(t.Duzeltme ? "Çalışma kaydı düzeltmesi" : "Çalışma kaydı")} · {Ortak.Tarih.Yaz(t.Tarih)} ({GunAdi(t.Tarih)})"
            + (t.SantiyeAd != "" ? " · " + t.SantiyeAd + " şantiyesi" : "");
        string uyari = t.Uyari != "" ? "\n⚠ " + t.Uyari : "";

        // If nothing would change, the draft is cleared and no pending operation is created, so
        // there is nothing to confirm.
        if (yazilacak == 0)
        {
            B.Puantaj = null;
            return new AsistanYanit(baslik + "\n" + string.Join("\n", satirlar) + uyari
                + "\nYazılacak bir değişiklik yok; hiçbir kayıt değişmedi.",
                null, null, false, null, "", false, null, "puantaj.yaz", null);
        }

        // The pending operation keeps a reference to this draft and runs PuantajUygula on
        // confirmation. Its id is stored on the draft so the two stay linked.
        var bekleyen = new BekleyenIslem("puantaj.yaz", baslik, () => PuantajUygula(t), null);
        B.Bekleyen = bekleyen;
        t.BekleyenKimlik = bekleyen.Kimlik;

        string metin = baslik + "\n" + string.Join("\n", satirlar) + uyari
            + $"\n{yazilacak} kayıt yazılacak (puantaj bu kayıtlardan dolar). Onaylıyor musunuz? Değiştirmek için örneğin \"…'e yarım yaz\", \"…'i çıkar\" ya da \"bugün değil dün\" diyebilirsiniz.";
        return new AsistanYanit(metin, "personel/calisma", null, false, null, "", false, null, "puantaj.yaz", null);
    }

    private static string GunAdi(DateOnly d) => Tr.DateTimeFormat.GetDayName(d.DayOfWeek);

    /// <summary>► Onaylanan taslağı yazar/siler ve sonucu tek cümlede bildirir.</summary>
    private string PuantajUygula(PuantajTaslak t)
    {
        // The draft is cleared before the permission check, so it is gone even if that check
        // throws. Permission is checked again here because confirmation comes in a later turn.
        B.Puantaj = null;
        if (!Yetkili("personel", "puantaj.yaz"))
            throw new IsKuraliHatasi("Çalışma kaydı girme yetkiniz yok.");

        var servis = new CalismaKaydiServisi(Db, O);
        var yazilan = new List<string>();
        var yazilamayan = new List<string>();

        foreach (PuantajTaslak.Satir satir in t.Satirlar)
        {
            if (satir.Engel == "zaten")
            {
                yazilan.Add(satir.Ad + " (zaten yazılıydı)");
                continue;
            }
            if (satir.Sil)
            {
                try
                {
                    // A rule error on a deletion is caught, so one failed deletion does not stop
                    // the remaining rows. The reason goes into the failure list.
                    servis.Sil(satir.PersonelId, t.Tarih, "MIVODOR AI düzeltmesi (kullanıcı onayıyla)");
                    yazilan.Add(satir.Ad + " (silindi)");
                }
                catch (IsKuraliHatasi h)
                {
                    Db.BekleyenleriAt();
                    yazilamayan.Add(satir.Ad + " (" + h.Message + ")");
                }
                continue;
            }

            // Save results also go per row. A failed save adds the service's message to the
            // failure list instead of throwing.
            CalismaSonucu sonuc = servis.Kaydet([Girdi(t, satir)]).Single();
            if (sonuc.Basarili)
                yazilan.Add(satir.Ad + ": " + SatirMiktar(satir));
            else
                yazilamayan.Add(satir.Ad + " (" + sonuc.Mesaj + ")");
        }

        try
        {
            // One log entry for the date lists both the written and the failed rows before the
            // changes are saved. A rule error at this point is caught, and the message below is
            // still built from the per-row lists.
            Db.Kaydet("asistan", "PuantajGun", Ortak.Tarih.Yaz(t.Tarih),
                "Çalışma kaydı (asistan, kullanıcı onayıyla): yazılan " + string.Join(", ", yazilan)
                + (yazilamayan.Count > 0 ? "; yazılamayan " + string.Join("; ", yazilamayan) : ""));
            Db.SaveChanges();
        }
        catch (IsKuraliHatasi)
        {
            Db.BekleyenleriAt();
        }

        // For example, one written row and one failed row produce "<date> çalışma kayıtları
        // yazıldı: A: tam gün. Yazılamayan: C (reason)."
        string mesaj = yazilan.Count > 0
            ? Ortak.Tarih.Yaz(t.Tarih) + " çalışma kayıtları yazıldı: " + string.Join(", ", yazilan) + "."
            : "Hiçbir kayıt yazılamadı.";
        if (yazilamayan.Count > 0)
            mesaj = mesaj + " Yazılamayan: " + string.Join("; ", yazilamayan) + ".";
        return mesaj;
    }

    /// <summary>► Bir günün günlük çalışma kayıtlarını düzeltme taslağına yükler.</summary>
    private AsistanYanit PuantajDuzeltmeBaslat(string n)
    {
        if (!Yetkili("personel", "puantaj.yaz"))
            return Yetkisiz("puantaj.yaz");

        // The date is parsed from the user's text, and today is used when no date is found.
        DateOnly tarih = TarihBul(n, Bugun) ?? Bugun;
        var taslak = new PuantajTaslak { Tarih = tarih, Duzeltme = true };

        // People with time-range parts on that day are excluded from the draft. Only days with
        // more than zero total minutes are loaded.
        List<int> parcali = Db.CalismaParcalari.AsNoTracking()
            .Where(x => x.Tarih == tarih)
            .Select(x => x.PersonelId)
            .Distinct()
            .ToList();
        List<PuantajGun> gunler = Db.PuantajGunleri.AsNoTracking()
            .Where(x => x.Tarih == tarih && x.NormalDk + x.FazlaDk > 0 && !parcali.Contains(x.PersonelId))
            .ToList();
        // Names are fetched only for the loaded ids. A day whose personnel record is missing is
        // skipped in the loop below.
        Dictionary<int, Personel> adlar = Db.Personeller.AsNoTracking()
            .Where(p => gunler.Select(g => g.PersonelId).Contains(p.Id))
            .ToDictionary(p => p.Id);

        foreach (PuantajGun gun in gunler.Where(g => adlar.ContainsKey(g.PersonelId)))
        {
            Personel personel = adlar[gun.PersonelId];
            UcretTuru tur = PersonelServisi.UcretTuruTarihte(personel, tarih);
            // Minutes become days for daily-paid staff and hours for hourly staff, rounded to two
            // decimals. For example, 90 minutes give 1.5 hours, and "kayıt var" marks the row as
            // already stored.
            int dakika = gun.NormalDk + gun.FazlaDk;
            taslak.Satirlar.Add(new PuantajTaslak.Satir
            {
                PersonelId = personel.Id,
                Ad = personel.AdSoyad,
                Tur = tur,
                Deger = tur == UcretTuru.Gunluk ? Math.Round((decimal)dakika / NormalGunDk, 2) : null,
                Saat = tur == UcretTuru.Saatlik ? Math.Round((decimal)dakika / 60m, 2) : null,
                Mevcut = "kayıt var"
            });
        }

        // The draft is stored even when it is empty, so a following command such as a new person
        // and amount can fill it.
        B.Puantaj = taslak;
        string parcaliNot = parcali.Count > 0
            ? $" ({parcali.Count} kişinin saat aralıklı kaydı var; onlar Çalışma kayıtları ekranından düzenlenir.)"
            : "";

        if (taslak.Satirlar.Count == 0)
            return new AsistanYanit(Ortak.Tarih.Yaz(tarih) + " için günlük çalışma kaydı yok." + parcaliNot
                + " Kimi yazayım? (örn. \"Ahmet'e tam gün yaz\")",
                null, null, false, null, "", false, null, "puantaj.yaz", null);

        return new AsistanYanit(Ortak.Tarih.Yaz(tarih) + " çalışma kayıtları: "
            + string.Join(", ", taslak.Satirlar.Select(x => x.Ad + " " + SatirMiktar(x))) + "." + parcaliNot
            + " Ne değiştireyim?",
            null, null, false, null, "", false, null, "puantaj.yaz", null);
    }
}
