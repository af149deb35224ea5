/*
 * Interprets follow-up chat messages against the attendance draft kept in B.Puantaj, and also
 * summarises recorded attendance from the database. PuantajTakip edits the draft in place: it can
 * cancel the draft, resolve an ambiguous name, change the site or date, and add, remove or update
 * rows from each clause of the message. Any change is handed to Yeniden, which drops the linked
 * pending action and calls PuantajSonraki to build the next reply. A null reply means the message
 * changed nothing here. OrtakDeger supplies a default amount for new rows, and PuantajOzet lists
 * per-person day and hour totals for a period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Servisler;

public sealed partial class AsistanMotoru : ServisTemeli
{
	/// <summary>Taslaktaki belirsizliği (birden fazla aday vardı) ya da zaten eklenmiş bir satır için kayan oturum metnini (miktar/saat/durum/personel düzeltmesi) buradan alır.</summary>
	private AsistanYanit PuantajTakip(string s, string ham)
	{
		// SaatBul and DegerBul return this value for an out-of-range amount, which ends the turn
		// with an error and leaves the draft untouched.
		const int ku = -1;
		PuantajTaslak t = B.Puantaj;
		if (t is null) return null;
		// A draft tied to a pending action is discarded once a different action is pending, so
		// later edits do not land on a stale draft.
		if (t.BekleyenKimlik is not null && B.Bekleyen?.Kimlik != t.BekleyenKimlik) { B.Puantaj = null; return null; }
		string d = N(ham);
		// The wake phrase is cut off by length, 11 or 7 characters, so only the remainder is
		// parsed.
		if (d.StartsWith("hey mivodor")) d = d[11..].Trim(); else if (d.StartsWith("mivodor")) d = d[7..].Trim();
		// Only replies of up to three words count as yes or no; a longer sentence goes on to be
		// parsed as an edit.
		if ((Evet(d) || Hayir(d)) && d.Split(' ').Length <= 3)
		{
			if (Hayir(d))
			{
				B.Puantaj = null;
				if (B.Bekleyen?.Arac == "puantaj.yaz") B.Bekleyen = null;
				return new AsistanYanit("Tamam, işlemi iptal ettim; hiçbir kayıt değişmedi.", Arac: "puantaj.yaz");
			}
			return null; // "evet" siz bir şey kaydedilmez
		}
		// Belirsizlik çözümü: seçilen kişinin satırını bul ya da ekle, boş kalan değerleri belirsiz kayıttan doldur
		var bel = t.Belirsizler.FirstOrDefault();
		if (bel is not null)
		{
			// If SecimCoz picks no candidate, the text falls through to the normal edit path and
			// the ambiguity stays queued.
			var sec = SecimCoz(d, bel.Adaylar);
			if (sec is not null)
			{
				t.Belirsizler.Remove(bel);
				// The chosen person's existing row is reused, so values already set on it win;
				// only its empty fields take the ambiguous entry's values.
				var satir = t.Satirlar.FirstOrDefault(x => x.PersonelId == sec.Value.Item1) ?? SatirYap(sec.Value.Item1, sec.Value.Item2, t);
				if (!t.Satirlar.Contains(satir)) t.Satirlar.Add(satir);
				if (satir.Deger is null) satir.Deger = bel.Deger;
				if (satir.Saat is null) satir.Saat = bel.Saat;
				if (bel.Durum is CalismaDurumu dr) satir.Durum = dr;
				return Yeniden(t, ham);
			}
		}
		// Devam: kayan taslak
		bool degisti = false;
		// Santiye degisikligi: verilen ad acik bir santiyeye karsilik gelmiyorsa uyari don
		var sant = SantiyeBul(d);
		// A site switch needs "degil" or "santiye" in the text; a lookup whose id is null means
		// the name matched no open site.
		if (sant is not null && (Var(d, "degil") || Var(d, "santiye")) && sant.Value.Item1 != t.SantiyeId)
		{
			if (sant.Value.Item1 is null) return new AsistanYanit("\"" + sant.Value.Item2 + "\" adında açık bir şantiye bulamadım; şantiye değişmedi.", Arac: "puantaj.yaz");
			t.SantiyeId = sant.Value.Item1; t.SantiyeAd = sant.Value.Item2; degisti = true;
		}
		// The date changes only when the message names nobody, so a date said next to a person
		// does not move the whole draft; "kim kac" also blocks it.
		if (KisiBul(d, sant?.Item3 ?? []).Count == 0)
		{
			var byeni = TarihBul(d, Bugun);
			if (byeni is not null && byeni != t.Tarih && !Var(d, "kim kac")) { t.Tarih = byeni.Value; degisti = true; }
		}
		// Cumle virgul, nokta, noktali virgul ve "yerine" ile parcalanir; ondalik sayilar bolunmesin diye once isaretlenir
		var parcalar = Regex.Split(Regex.Replace(ham ?? "", @"(\d)[.,](\d)", "$1x$2"), @"[,.;]+|\byerine\b", RegexOptions.IgnoreCase)
			.Select(S).Where(x => x.Length > 0).ToList();
		PuantajTaslak.Satir sonSilinen = null; // "X yerine Y": ilk silinen satırın değerleri yeni eklenen satıra taşınır
		foreach (var parca in parcalar)
		{
			var kisiler = SantiyeBul(parca)?.Item3;
			var adaylar = KisiBul(parca, kisiler ?? []);
			decimal? saat = SaatBul(parca);
			// Hours are read first, and the day amount is parsed only when no hours were given, so
			// one clause sets at most one of the two.
			if (saat == ku) return new AsistanYanit("Saat 0'dan büyük ve en çok 24 olabilir; taslak değişmedi.", Arac: "puantaj.yaz");
			decimal? deger = saat is null ? DegerBul(parca) : null;
			if (deger == ku) return new AsistanYanit("Yalnız yarım (0,5), tam (1), bir buçuk (1,5) ya da iki (2) gün yazabilirim; taslak değişmedi.", Arac: "puantaj.yaz");
			var durum = DurumBul(parca);
			bool cagir = Var(parca, "calisti olarak", "calisti yaz", "calisti yap", "calisti diye");
			bool sil = Var(parca, "cikar", "cikart", "sil", "listeden cikar", "olmasin", "yazma");
			foreach (var ad in adaylar)
			{
				// Birden çok aday: taslakta yalnız biri varsa o seçilir, yoksa belirsiz olarak sorulur
				if (ad.Adaylar.Count > 1)
				{
					// With several matching people, if exactly one already has a row, that one is
					// meant, e.g. two people sharing a first name where only one is in the draft.
					var listede = t.Satirlar.Where(x => ad.Adaylar.Any(c => c.Item1 == x.PersonelId)).ToList();
					if (listede.Count == 1) ad.Adaylar.RemoveAll(c => c.Item1 != listede[0].PersonelId);
					else
					{
						// A removal clause stores no amounts on the ambiguous entry, so resolving
						// it later fills nothing in.
						t.Belirsizler.Add(new PuantajTaslak.Belirsiz { Ham = ad.Ham, Adaylar = ad.Adaylar, Deger = sil ? null : deger, Saat = sil ? null : saat, Durum = durum });
						degisti = true; continue;
					}
				}
				var (Personel, Ad) = ad.Adaylar[0];
				var satir = t.Satirlar.FirstOrDefault(x => x.PersonelId == Personel);
				if (sil)
				{
					// Listeden çıkar: düzeltmede mevcut kaydı olan satır silinmek üzere işaretlenir
					if (satir is not null)
					{
						sonSilinen ??= satir;
						// In correction mode a row with an existing record (Mevcut not empty) is
						// only flagged, so it stays in the draft; rows without one are dropped
						// outright.
						if (t.Duzeltme && satir.Mevcut != "") satir.Sil = true; else t.Satirlar.Remove(satir);
						degisti = true;
					}
					continue;
				}
				if (satir is null)
				{
					// Yeni satır: miktar söylenmediyse silinen satırdan ya da taslağın ortak değerinden alınır
					satir = SatirYap(Personel, Ad, t); t.Satirlar.Add(satir);
					// The amount falls back in order: the clause's amount, then the first row
					// removed earlier in this message, then the amount shared by all rows.
					satir.Deger = deger ?? (sonSilinen?.Deger ?? OrtakDeger(t));
					satir.Saat = saat ?? sonSilinen?.Saat;
					if (durum is CalismaDurumu dr2) satir.Durum = dr2;
					degisti = true;
				}
				else
				{
					// Day amount and hours are exclusive on a row: setting one clears the other
					// and undoes a removal flag.
					if (deger is decimal dz) { satir.Deger = dz; satir.Saat = null; satir.Sil = false; degisti = true; }
					if (saat is decimal sz) { satir.Saat = sz; satir.Deger = null; satir.Sil = false; degisti = true; }
					if (durum is CalismaDurumu yd) { satir.Durum = yd; degisti = true; }
					// For a daily-paid row, "calisti" also clears both the day amount and the
					// hours.
					if (cagir) { satir.Durum = CalismaDurumu.Calisti; if (satir.Tur == UcretTuru.Gunluk) { satir.Deger = null; satir.Saat = null; } degisti = true; }
				}
			}
			if (adaylar.Count == 0 && !sil && (deger is not null || saat is not null || cagir))
			{
				// Kisi soylenmediyse: sorusu acik satirlara, hic yoksa silinmemis tum satirlara uygulanir
				var hepsi = t.Satirlar.Where(x => !x.Sil && Soru(x) is not null).ToList();
				// Rows flagged for removal never receive these values.
				if (hepsi.Count == 0) hepsi = t.Satirlar.Where(x => !x.Sil).ToList();
				foreach (var satir in hepsi)
				{
					if (cagir && satir.Tur == UcretTuru.Gunluk) { satir.Deger = null; satir.Saat = null; satir.Durum = CalismaDurumu.Calisti; }
					// Day amounts go to non-hourly rows and hours to non-daily rows; an hourly row
					// takes a day amount only when it has no open question.
					if (deger is decimal dh && satir.Tur != UcretTuru.Saatlik) { satir.Deger = dh; satir.Saat = null; }
					if (saat is decimal sh && satir.Tur != UcretTuru.Gunluk) { satir.Saat = sh; satir.Deger = null; }
					if (deger is decimal dd && satir.Tur == UcretTuru.Saatlik && Soru(satir) is null) satir.Deger = dd;
				}
				degisti = true;
			}
		}
		// A null result reports that this message changed nothing in the draft.
		if (!degisti) return null;
		return Yeniden(t, ham ?? "");
	}

	private AsistanYanit Yeniden(PuantajTaslak t, string ham)
	{
		// The pending action is cleared only if it is the one this draft was waiting on; the link
		// and warning are reset because the draft has changed.
		if (t.BekleyenKimlik is not null && B.Bekleyen?.Kimlik == t.BekleyenKimlik) B.Bekleyen = null;
		t.BekleyenKimlik = null;
		t.Uyari = "";
		return PuantajSonraki(t, ham);
	}

	/// <summary>Taslaktaki tüm satırların hepsine atanan ortak miktar (gündelik için gün katsayısı, saatli için saat). Tekrar tekrar sormamak için.</summary>
	private static decimal? OrtakDeger(PuantajTaslak t)
	{
		// Example: amounts 1, 1 and an empty one give 1; amounts 1 and 0.5 give null, and so does
		// a draft with no amounts.
		var degerler = t.Satirlar.Where(x => !x.Sil && x.Deger is not null).Select(x => x.Deger).Distinct().ToList();
		return degerler.Count == 1 ? degerler[0] : null;
	}

	private AsistanYanit PuantajOzet(string n)
	{
		if (!Yetkili("personel", "puantaj.gor")) return Yetkisiz("puantaj.ozet");
		// pzt is this week's Monday: the remainder puts Monday 0 days back, Wednesday 2 and Sunday
		// (DayOfWeek 0) 6. The period is last week Monday to Sunday, this month from the 1st, last
		// month, a single named date unless "hafta" is said, or otherwise this week up to today.
		DateOnly b1, b2; string etiket; var bugun = Bugun; var pzt = bugun.AddDays(-((int)bugun.DayOfWeek + 6) % 7);
		if (Var(n, "gecen hafta")) { b2 = pzt.AddDays(-1); b1 = pzt.AddDays(-7); etiket = "Geçen hafta"; }
		else if (Var(n, "bu ay")) { b1 = new(Bugun.Year, Bugun.Month, 1); b2 = Bugun; etiket = "Bu ay"; }
		else if (Var(n, "gecen ay")) { (b1, b2) = GecenAy(); etiket = "Geçen ay"; }
		else if (TarihBul(n, Bugun) is DateOnly bt && !Var(n, "hafta")) { b2 = b1 = bt; etiket = Ortak.Tarih.Yaz(bt); }
		else { b1 = pzt; b2 = Bugun; etiket = "Bu hafta"; }
		// Only days with some normal or overtime minutes are loaded, and days of people missing
		// from Personeller are dropped when grouping.
		var gunler = Db.PuantajGunleri.AsNoTracking().Where(x => x.Tarih >= b1 && x.Tarih <= b2 && x.NormalDk + x.FazlaDk > 0).ToList();
		var anma = KisiBul(n, []);
		var kisiler = Db.Personeller.AsNoTracking().ToDictionary(p => p.Id);
		// A day counts its minutes over NormalGunDk if the person was daily-paid on that date,
		// otherwise 1, so a daily worker's half day adds 0.5. Hours are total minutes over 60,
		// e.g. 150 minutes give 2.5, and are shown only if the person is hourly on the period's
		// last day. If names are mentioned, only those people are kept, ordered by days from
		// highest.
		var satirlar = gunler.Where(g => kisiler.ContainsKey(g.PersonelId)).GroupBy(g => g.PersonelId)
			.Select(gr => { var p = kisiler[gr.Key]; return (Id: p.Id, Ad: p.AdSoyad, Gun: decimal.Round(gr.Sum(g => PersonelServisi.UcretTuruTarihte(p, g.Tarih) == UcretTuru.Gunluk ? (decimal)(g.NormalDk + g.FazlaDk) / NormalGunDk : 1), 2), Saat: PersonelServisi.UcretTuruTarihte(p, b2) == UcretTuru.Saatlik ? Math.Round(gr.Sum(g => (decimal)(g.NormalDk + g.FazlaDk)) / 60, 2) : (decimal?)null); })
			.Where(x => anma.Count == 0 || anma.Any(a => a.Adaylar.Any(c => c.Item1 == x.Id))).OrderByDescending(x => x.Gun).ToList();
		var baslik = $"{etiket} ({Ortak.Tarih.Yaz(b1)} – {Ortak.Tarih.Yaz(b2)})";
		if (satirlar.Count == 0) return new AsistanYanit(baslik + ": puantajda çalışma kaydı yok.", Ekran: "personel/puantaj", Arac: "puantaj.ozet");
		// At most 15 people are listed and the rest are only counted; numbers use the Tr format
		// with up to two decimals.
		return new AsistanYanit(baslik + ": " + string.Join(", ", satirlar.Take(15).Select(x => $"{x.Ad} {x.Gun.ToString("0.##", Tr)} gün" + (x.Saat is null ? "" : $" ({x.Saat.Value.ToString("0.##", Tr)} saat)"))) + (satirlar.Count > 15 ? $" ve {satirlar.Count - 15} kişi daha" : "") + ".", "personel/puantaj", null, false, null, "Puantaj kayıtları (günlük ücretlide gün katsayısı toplamı)", Arac: "puantaj.ozet");
	}
}
