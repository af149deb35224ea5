/*
 * Finds records matching a free-text search term across many record types and returns up to a
 * fixed number of suggestions per type. For each type it first narrows rows in the database with a
 * LIKE pattern from Desen, then scores the fetched rows in memory with Puanla and drops any that
 * score zero. Each type is searched only when the session has its module open and holds its view
 * permission. Results are appended type by type, so the list is grouped by type and sorted by
 * score only within each group.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Platform;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Kayıt arama: terim bir cari, belge, personel, makine, ürün, şantiye/proje, sipariş,
/// rezervasyon, araç, döküman ya da görevle eşleşirse o kayda giden öneriler döner.
/// Her türden en çok <see cref="AdayEnCok"/> aday okunur, puanı en yüksek olanlar alınır.
/// </summary>
public sealed class KayitAramaServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Caps the rows read per database query; scoring runs only on these rows, so the cap is
    /// applied before the best matches are chosen.
    /// </summary>
    public const int AdayEnCok = 300;

    /// <summary>
    /// LIKE deseni: terimin en uzun kelimesi; "cgiosu" harfleri ile '%', '\' ve '_'
    /// tek karakterlik joker olur.
    /// </summary>
    public static string Desen(string terim)
    {
        // Only the longest word becomes the pattern; for "ali yilmaz" it is "yilmaz", and the
        // other words are checked later by Puanla. With no words the pattern is "%%", which
        // matches every non-null value.
        var anahtar = KomutArama.Sadele(terim)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .OrderByDescending(x => x.Length).FirstOrDefault() ?? "";
        var d = new System.Text.StringBuilder("%");
        foreach (char ch in anahtar)
            d.Append("cgiosu".Contains(ch) ? '_' : ch is '%' or '\\' or '_' ? '_' : ch);
        return d.Append('%').ToString();
    }

    /// <summary>
    /// Returns 0 when any word of the term is missing from the fields. Otherwise it returns 60 if
    /// some field equals the whole term, 40 if the first field starts with it, 25 if the first
    /// field contains it, and 15 if the words are only spread across fields.
    /// </summary>
    public static int Puanla(string terim, params string[] alanlar)
    {
        var k = KomutArama.Sadele(terim).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (k.Length == 0)
            return 0;
        // Null and empty fields are dropped first, so a[0] is the first non-empty field, not
        // always the first argument.
        var a = alanlar.Where(x => !string.IsNullOrEmpty(x)).Select(KomutArama.Sadele).ToArray();
        string hepsi = string.Join(' ', a);
        // Each word must appear somewhere in the joined fields, in any order; a word may even span
        // two fields, since the join puts a space between them.
        if (!k.All(x => hepsi.Contains(x, StringComparison.Ordinal)))
            return 0;
        string qs = string.Join(' ', k);
        return
            a.Any(x => x == qs) ? 60 :
            a.Length > 0 && a[0].StartsWith(qs, StringComparison.Ordinal) ? 40 :
            a.Length > 0 && a[0].Contains(qs, StringComparison.Ordinal) ? 25 : 15;
    }

    /// <summary>
    /// A type is searched only when both its module is open and the session has the given
    /// permission.
    /// </summary>
    bool Acik(string modul, string yetki) => O.ModulAcik(modul) && O.Var(yetki);

    /// <summary>
    /// An empty ipucu searches every type, and any other value limits the search to the type with
    /// that name. turBasina caps how many results each type contributes.
    /// </summary>
    public List<KayitSonuc> Ara(string terim, string ipucu = "", int turBasina = 6)
    {
        terim = (terim ?? "").Trim();
        // Terms shorter than two normalized characters return an empty list before any query runs.
        if (KomutArama.Sadele(terim).Length < 2)
            return [];
        string d = Desen(terim);
        var l = new List<KayitSonuc>();

        // Converts the candidates, skips nulls (rows that scored zero), and keeps the turBasina
        // highest scores for this type only.
        void Ekle<T>(IEnumerable<T> adaylar, Func<T, KayitSonuc?> cevir) =>
            l.AddRange(adaylar.Select(cevir).OfType<KayitSonuc>().OrderByDescending(x => x.Puan).Take(turBasina));

        bool ilgili(string tur) => ipucu == "" || ipucu == tur;

        // CARİ — ünvan/kod/telefon/VKN
        if (ilgili("cari") && Acik("muhasebe", "muhasebe.gor"))
        {
            var adaylar = Db.Cariler.AsNoTracking()
                .Where(c => EF.Functions.Like(c.Ad, d) || EF.Functions.Like(c.Kod, d)
                    || EF.Functions.Like(c.Telefon, d) || c.VergiNo == terim)
                .Select(c => new { c.Id, c.Ad, c.Kod, c.Telefon, c.VergiNo })
                .Take(AdayEnCok).ToList()
                .Select(c => new { c, p = Puanla(terim, c.Ad, c.Kod, c.VergiNo, c.Telefon) })
                .Where(x => x.p > 0).ToList();
            // When nothing matched and the term is at least four normalized characters long, this
            // falls back to KomutArama.Puan on up to 5000 names loaded without any filter. Every
            // hit gets a flat score of 10.
            if (adaylar.Count == 0 && KomutArama.Sadele(terim).Length >= 4)
            {
                var sadeleAdaylari = Db.Cariler.AsNoTracking()
                    .Select(c => new { c.Id, c.Ad, c.Kod, c.Telefon, c.VergiNo })
                    .Take(5000).ToList()
                    .Select(c => new { c, p = KomutArama.Puan(terim, c.Ad, "") > 0 ? 10 : 0 })
                    .Where(x => x.p > 0).ToList();
                adaylar = sadeleAdaylari;
            }
            Ekle(adaylar, x => new KayitSonuc("cari", x.c.Ad, "Cari · " + x.c.Kod, "muhasebe/cariler", x.c.Id, false, x.c.Ad, x.p));
        }

        // BELGE — No ya da BelgeNo
        if (ilgili("belge") && Acik("muhasebe", "muhasebe.gor"))
        {
            Ekle(Db.Belgeler.AsNoTracking()
                .Where(b => EF.Functions.Like(b.No, d) || EF.Functions.Like(b.BelgeNo, d))
                .OrderByDescending(b => b.Id)
                .Select(b => new { b.Id, b.No, b.BelgeNo, b.Tur }).Take(AdayEnCok).ToList(),
                b => Puanla(terim, b.No, b.BelgeNo) is > 0 and var p
                    ? new KayitSonuc("belge", (b.No + " " + b.BelgeNo).Trim(), "Belge · " + MuhasebeServisi.TurAd(b.Tur),
                        "muhasebe/belgeler", b.Id, true, b.No, p)
                    : null);
        }

        // PERSONEL
        if (ilgili("personel") && Acik("personel", "personel.gor"))
        {
            var ham = Db.Personeller.AsNoTracking()
                .Where(p => EF.Functions.Like(p.AdSoyad, d) || EF.Functions.Like(p.Telefon, d) || EF.Functions.Like(p.No, d))
                .Select(p => new { p.Id, p.AdSoyad, p.Telefon, p.No, p.Gorev }).Take(AdayEnCok).ToList()
                .Select(p => new { p, p1 = Puanla(terim, p.AdSoyad, p.No, p.Telefon) })
                .Where(x => x.p1 > 0).ToList();
            // Same fallback as for accounts: used only when no row scored and the term has at
            // least four characters, with a flat score of 10.
            if (ham.Count == 0 && KomutArama.Sadele(terim).Length >= 4)
            {
                var sade = Db.Personeller.AsNoTracking()
                    .Select(p => new { p.Id, p.AdSoyad, p.Telefon, p.No, p.Gorev })
                    .Take(5000).ToList()
                    .Select(p => new { p, p1 = KomutArama.Puan(terim, p.AdSoyad, "") > 0 ? 10 : 0 })
                    .Where(x => x.p1 > 0).ToList();
                ham = sade;
            }
            Ekle(ham, x => new KayitSonuc("personel", x.p.AdSoyad, "Personel · " + x.p.Gorev, "personel/liste", x.p.Id, false, x.p.AdSoyad, x.p1));
        }

        // MAKİNE — envanter no, ad, seri no
        if (ilgili("makine") && Acik("makine", "makine.gor"))
        {
            Ekle(Db.Makineler.AsNoTracking()
                .Where(m => EF.Functions.Like(m.EnvanterNo, d) || EF.Functions.Like(m.Ad, d) || m.SeriNo == terim)
                .Select(m => new { m.Id, m.EnvanterNo, m.Ad, m.SeriNo, m.Durum }).Take(AdayEnCok).ToList(),
                m => Puanla(terim, m.EnvanterNo + " " + m.Ad, m.SeriNo) is > 0 and var p
                    ? new KayitSonuc("makine", m.EnvanterNo + " · " + m.Ad, "Makine · " + MakineServisi.DurumAd(m.Durum),
                        "makine/envanter", m.Id, true, m.EnvanterNo, p)
                    : null);
        }

        // ÜRÜN — ad, kod, barkod
        if (ilgili("urun") && Acik("stok", "stok.gor"))
        {
            Ekle(Db.Urunler.AsNoTracking()
                .Where(u => EF.Functions.Like(u.Ad, d) || EF.Functions.Like(u.Kod, d) || u.Barkod == terim)
                .Select(u => new { u.Id, u.Ad, u.Kod, u.Barkod }).Take(AdayEnCok).ToList(),
                u => Puanla(terim, u.Ad, u.Kod, u.Barkod) is > 0 and var p
                    ? new KayitSonuc("urun", u.Ad, "Ürün · " + u.Kod, "stok/urunler", u.Id, false, u.Ad, p)
                    : null);
        }

        // ŞANTİYE / PROJE
        if (ilgili("santiye") && Acik("santiye", "santiye.gor"))
        {
            Ekle(Db.Santiyeler.AsNoTracking()
                .Where(s => EF.Functions.Like(s.Ad, d) || EF.Functions.Like(s.Kod, d))
                .Select(s => new { s.Id, s.Ad, s.Kod }).Take(AdayEnCok).ToList(),
                s => Puanla(terim, s.Kod + " " + s.Ad) is > 0 and var p
                    ? new KayitSonuc("santiye", s.Kod + " · " + s.Ad, "Şantiye",
                        "santiye/liste", s.Id, true, s.Ad, p)
                    : null);
        }
        if (ilgili("proje") && Acik("proje", "proje.gor"))
        {
            Ekle(Db.Projeler.AsNoTracking()
                .Where(p => EF.Functions.Like(p.Ad, d) || EF.Functions.Like(p.Kod, d))
                .Select(p => new { p.Id, p.Ad, p.Kod }).Take(AdayEnCok).ToList(),
                p => Puanla(terim, p.Kod + " " + p.Ad) is > 0 and var p1
                    ? new KayitSonuc("proje", (p.Kod + " · " + p.Ad).Trim(' ', '·'), "Proje",
                        "proje/liste", p.Id, false, p.Ad, p1)
                    : null);
        }

        // SİPARİŞ — no ya da açıklama
        if (ilgili("siparis") && Acik("atolye", "atolye.gor"))
        {
            Ekle(Db.Siparisler.AsNoTracking()
                .Where(s => EF.Functions.Like(s.No, d) || EF.Functions.Like(s.Aciklama, d))
                .OrderByDescending(s => s.Id)
                .Select(s => new { s.Id, s.No, s.Aciklama, s.Tarih }).Take(AdayEnCok).ToList(),
                s => Puanla(terim, s.No, s.Aciklama) is > 0 and var p
                    ? new KayitSonuc("siparis", s.No, "Sipariş · " + Tarih.Yaz(s.Tarih),
                        "atolye/siparisler", s.Id, false, s.No, p)
                    : null);
        }

        // MİSAFİR + REZERVASYON — misafiri eşleşen rezervasyonlar da gelir
        if (ilgili("rezervasyon") && Acik("konaklama", "konaklama.gor"))
        {
            // Guests are matched by name or phone, and the ids of up to 20 guests that score above
            // zero are kept.
            var mis = Db.Misafirler.AsNoTracking()
                .Where(m => EF.Functions.Like(m.AdSoyad, d) || EF.Functions.Like(m.Telefon, d))
                .Select(m => new { m.Id, m.AdSoyad, m.Telefon }).Take(AdayEnCok).ToList()
                .Where(m => Puanla(terim, m.AdSoyad, m.Telefon) > 0)
                .Select(m => m.Id).Take(20).ToList();
            Ekle(Db.Rezervasyonlar.AsNoTracking()
                .Where(r => EF.Functions.Like(r.No, d) || mis.Contains(r.MisafirId))
                .OrderByDescending(r => r.Giris).Take(AdayEnCok).ToList(),
                r => (mis.Contains(r.MisafirId) ? 20 : Puanla(terim, r.No)) is > 0 and var p
                    ? new KayitSonuc("rezervasyon", $"{r.No} · {Tarih.Yaz(r.Giris)} – {Tarih.Yaz(r.Cikis)}",
                        "Rezervasyon · " + KonaklamaServisi.DurumAd(r.Durum), "konaklama/rezervasyonlar", r.Id, true, r.No, p)
                    : null);
        }

        // ARAÇ — plaka (yalnız harf ve rakam), marka, model
        if (ilgili("arac") && Acik("muhasebe", "muhasebe.gor"))
        {
            // The plate key keeps only letters and digits in upper case, so "34 abc 12" becomes
            // "34ABC12".
            string pl = new([.. terim.Where(char.IsLetterOrDigit)]);
            pl = pl.ToUpperInvariant();
            var ar = Db.MusteriAraclari.AsNoTracking()
                .Where(a => pl.Length >= 3 && a.Plaka.Contains(pl)
                    || EF.Functions.Like(a.Marka, d) || EF.Functions.Like(a.Model, d))
                .Select(a => new { a.Id, a.Plaka, a.Marka, a.Model, a.CariId })
                .Take(AdayEnCok).ToList()
                .Select(a => new
                {
                    a,
                    p = pl.Length >= 3 && a.Plaka.Contains(pl) ? (a.Plaka == pl ? 60 : 40) : Puanla(terim, a.Marka + " " + a.Model)
                })
                .Where(x => x.p > 0).ToList();
            // Owner names are fetched in one query for all matched vehicles and keyed by account
            // id.
            var sahip = Db.Cariler.AsNoTracking()
                .Where(c => ar.Select(x => x.a.CariId).Contains(c.Id))
                .ToDictionary(c => c.Id, c => c.Ad);
            // The result opens the owning account, not the vehicle. When the owner is missing from
            // the dictionary, the subtitle ends with nothing and the plate serves as the key text.
            Ekle(ar, x => new KayitSonuc("arac", $"{x.a.Plaka} · {x.a.Marka} {x.a.Model}".Trim(),
                "Araç · " + sahip.GetValueOrDefault(x.a.CariId), "muhasebe/cariler", x.a.CariId, false,
                sahip.GetValueOrDefault(x.a.CariId, x.a.Plaka), x.p));
        }

        // DÖKÜMAN (bilgi bankası maddesi + üretilen belgeler)
        if (ilgili("dokuman"))
        {
            // Knowledge base articles need no module or permission check, and only active ones are
            // searched.
            Ekle(Db.BilgiMakaleleri.AsNoTracking().Where(m => m.Aktif &&
                (EF.Functions.Like(m.Baslik, d) || EF.Functions.Like(m.Etiketler, d) || EF.Functions.Like(m.Kategori, d)))
                .Select(m => new { m.Id, m.Baslik, m.Kategori, m.Etiketler }).Take(AdayEnCok).ToList(),
                m => Puanla(terim, m.Baslik, m.Etiketler, m.Kategori) is > 0 and var p
                    ? new KayitSonuc("dokuman", m.Baslik, "Bilgi bankası · " + m.Kategori, "kurum/bilgi", m.Id, false, m.Baslik, p)
                    : null);
            // Generated documents are included only with the report view permission.
            if (O.Var("rapor.gor"))
                Ekle(Db.UretilenMetinBelgeleri.AsNoTracking()
                    .Where(u => EF.Functions.Like(u.Baslik, d))
                    .OrderByDescending(u => u.Id)
                    .Select(u => new { u.Id, u.Baslik, u.Zaman }).Take(AdayEnCok).ToList(),
                    u => Puanla(terim, u.Baslik) is > 0 and var p
                        ? new KayitSonuc("dokuman", u.Baslik, "Üretilen belge · " + u.Zaman.ToString("dd.MM.yyyy"), "ayarlar", u.Id, false, u.Baslik, p)
                        : null);
        }

        // GÖREV — başlık ya da görev no
        if (ilgili("gorev"))
            Ekle(new GorevServisi(Db, O).Listele(new GorevFiltre(false, false, false, true)),
                g => Puanla(terim, g.Baslik, g.No) is > 0 and var p
                    ? new KayitSonuc("gorev", g.Baslik, "Görev · " + g.No, "gorevler", g.Id, false, g.Baslik, p)
                    : null);

        // Results stay in the order the types were searched.
        return l;
    }
}
