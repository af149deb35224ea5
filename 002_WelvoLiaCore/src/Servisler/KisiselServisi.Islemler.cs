/*
 * Validates, saves, cancels and lists personal-budget transactions. IslemKaydet checks the amount,
 * date, account, transfer target or category, split lines and possible duplicates, then writes
 * everything inside Db.Islem. Split rows are replaced only after the transaction row is saved, so
 * they can reference its Id. IslemIptal flags a row as cancelled with a reason rather than
 * deleting it. Both editing and cancelling refuse rows tied to a debt or bill payment. Islemler
 * filters in the database, then searches, sorts and pages in memory.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Kişisel bütçe: hesap, kategori, hareket, borç, fatura, bütçe, tekrar.</summary>
public sealed partial class KisiselServisi : ServisTemeli
{
	/// <summary>
	/// Amounts are kuruş longs. A null parcalar leaves existing split rows untouched on edit, while
	/// an empty list deletes them. mukerrerOnaylandi skips the similarity check.
	/// </summary>
	public KsIslem IslemKaydet(KsIslem i, List<KsIslemParca>? parcalar = null, bool mukerrerOnaylandi = false)
	{
		Yaz();
		if (i.TutarKurus <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
		// The cap is 100_000_000_000 kuruş, i.e. 1,000,000,000 in main units.
		if (i.TutarKurus > 100_000_000_000L) throw Hata("Tutar çok büyük.");
		if (i.Tarih == default) throw Hata("Tarih seçin.");
		if (i.Tarih > Bugun.AddYears(1)) throw Hata("Tarih bir yıldan ileri olamaz.");
		var hesap = Db.KsHesaplar.FirstOrDefault(x => x.Id == i.HesapId) ?? throw Hata("Hesap seçin.");
		if (i.Tur == KsIslemTuru.Transfer)
		{
			var hedef = Db.KsHesaplar.FirstOrDefault(x => x.Id == i.HedefHesapId) ?? throw Hata("Transferin gideceği hesabı seçin.");
			if (hedef.Id == hesap.Id) throw Hata("Transfer aynı hesaba yapılamaz.");
			// Farklı para birimi → geçen tutarı yazın (kur dönüşümü yapılmaz).
			if (hedef.ParaBirimi != hesap.ParaBirimi)
			{
				// The pattern `is not > 0` also rejects a null target amount.
				if (i.HedefTutarKurus is not > 0) throw Hata($"Farklı para birimi: {hedef.Ad} hesabına geçen tutarı ({hedef.ParaBirimi}) yazın.");
			}
			else i.HedefTutarKurus = null;
			// Transfers carry no category, and parcalar becomes an empty list so saving clears any
			// earlier split rows.
			i.KategoriId = null;
			parcalar = new();
		}
		else
		{
			// Clears transfer-only fields so stale target data is not persisted on income or
			// expense rows.
			i.HedefHesapId = null; i.HedefTutarKurus = null;
			if (i.KategoriId is int kid)
			{
				var k = Db.KsKategoriler.FirstOrDefault(x => x.Id == kid) ?? throw Hata("Kategori bulunamadı.");
				// && binds tighter than ||, so only income with an expense category or expense
				// with an income category fails.
				if (i.Tur == KsIslemTuru.Gelir && !k.Gelir || i.Tur == KsIslemTuru.Gider && k.Gelir)
					throw Hata("Kategori hareket türüne uymuyor.");
			}
		}
		// Bölünmüş kategori: toplamı hareket tutarına eşit olmalı.
		if (parcalar is { Count: > 0 })
		{
			if (i.Tur != KsIslemTuru.Gider) throw Hata("Yalnız gider bölünebilir.");
			if (parcalar.Any(p => p.TutarKurus <= 0)) throw Hata("Bölünmüş tutarlar sıfırdan büyük olmalı.");
			// Example: a 15000-kuruş expense split 10000 + 4000 sums to 14000 and is rejected.
			if (parcalar.Sum(p => p.TutarKurus) != i.TutarKurus)
				throw Hata($"Bölünmüş tutarların toplamı ({Para.Yaz(parcalar.Sum(p => p.TutarKurus))}) hareket tutarına ({Para.Yaz(i.TutarKurus)}) eşit olmalı.");
			foreach (var p in parcalar)
				if (!Db.KsKategoriler.Any(k => k.Id == p.KategoriId && !k.Gelir)) throw Hata("Bölünmüş satırda geçersiz kategori var.");
			// The category now lives on the split rows, so the line-level one is cleared.
			i.KategoriId = null;
		}
		if (!mukerrerOnaylandi)
		{
			var benzer = Benzerler(i);
			if (benzer is { Count: > 0 })
				throw Hata("Benzer hareket zaten var (" + string.Join(", ", benzer.Select(x => $"{Tarih.Yaz(x.Tarih)} {Para.Yaz(x.TutarKurus)} {x.Aciklama}")) + "). Yine de kaydetmek için onaylayın.");
		}
		return Db.Islem(() =>
		{
			KsIslem e;
			// Zaman is set only on creation; edits keep the original timestamp.
			if (i.Id == 0) { e = new() { Zaman = Simdi }; Db.KsIslemler.Add(e); }
			else
			{
				e = Bul<KsIslem>(i.Id, "Hareket"); if (e.Iptal) throw Hata("İptal edilmiş hareket düzenlenemez.");
				if (e.BorcOdemeId != null || e.FaturaOdemeId != null)
					throw Hata("Bu hareket bir borç / fatura ödemesine bağlı; ödemeyi iptal edip yeniden kaydedin.");
			}
			e.Tur = i.Tur; e.Tarih = i.Tarih; e.HesapId = i.HesapId; e.HedefHesapId = i.HedefHesapId;
			e.TutarKurus = i.TutarKurus; e.HedefTutarKurus = i.HedefTutarKurus; e.KategoriId = i.KategoriId;
			e.Aciklama = Temiz(i.Aciklama, 200); e.Not = Temiz(i.Not, 1000); e.TekrarId = i.TekrarId;
			// Saving first gives a new row its generated Id before split rows use it as IslemId.
			Db.SaveChanges();
			if (parcalar is not null)
			{
				// Replaces the whole split set rather than merging with the old rows.
				Db.KsIslemParcalari.RemoveRange(Db.KsIslemParcalari.Where(p => p.IslemId == e.Id));
				foreach (var p in parcalar)
					Db.KsIslemParcalari.Add(new() { IslemId = e.Id, KategoriId = p.KategoriId, TutarKurus = p.TutarKurus, Not = Temiz(p.Not, 200) });
				Db.SaveChanges();
			}
			return e;
		});
	}

	/// <summary>Bir hareketin (bölünmüş gider) kategori dökümü.</summary>
	public List<KsIslemParca> Parcalar(int islemId)
	{
		Gor();
		return Db.KsIslemParcalari.AsNoTracking().Where(x => x.IslemId == islemId).ToList();
	}

	/// <summary>İptal (ödemeye bağlı olanlar kendi fonksiyonlarıyla iptal edilir).</summary>
	public void IslemIptal(int id, string neden)
	{
		Yaz();
		var e = Bul<KsIslem>(id, "Hareket");
		if (e.BorcOdemeId != null || e.FaturaOdemeId != null) throw Hata("Bu hareket bir ödemeye bağlı; ödemeyi iptal edin.");
		// The payment-link check runs first; an already cancelled row then returns without
		// changing its reason.
		if (e.Iptal) return;
		neden = Temiz(neden, 200);
		// The length is checked after Temiz with a 200 limit, so at least two characters must
		// remain.
		if (neden.Length < 2) throw Hata("İptal nedenini yazın.");
		e.Iptal = true; e.IptalNedeni = neden;
		Db.SaveChanges();
	}

	/// <summary>Filtreli, sayfalı hareket listesi ve eşleşen toplam sayı.</summary>
	public (List<KsIslem> Kayitlar, int Toplam) Islemler(KsFiltre f)
	{
		Gor();
		IQueryable<KsIslem> q = Db.KsIslemler.AsNoTracking().AsQueryable();
		if (!f.IptalDahil) q = q.Where(x => !x.Iptal);
		if (f.Bas is DateOnly bas) q = q.Where(x => x.Tarih >= bas);
		if (f.Bit is DateOnly bit) q = q.Where(x => x.Tarih <= bit);
		// An account matches both as the source and as a transfer target.
		if (f.HesapId is int hid) q = q.Where(x => x.HesapId == hid || x.HedefHesapId == hid);
		// The category matches either the row itself or any of its split rows.
		if (f.KategoriId is int kid) q = q.Where(x => x.KategoriId == kid || Db.KsIslemParcalari.Any(p => p.IslemId == x.Id && p.KategoriId == kid));
		if (f.Tur is KsIslemTuru t) q = q.Where(x => x.Tur == t);
		if (f.EnAz is long a) q = q.Where(x => x.TutarKurus >= a);
		if (f.EnCok is long c) q = q.Where(x => x.TutarKurus <= c);
		// Results are materialized here, so search, sort, count and paging run over the full
		// filtered set in memory.
		List<KsIslem> tum = q.ToList();
		// Metin araması (Türkçe-duyarsız, Türkçe karakter normalize).
		if (f.Ara.Trim().Length > 0)
			tum = tum.Where(x => Normallestir.Uyar(f.Ara, x.Aciklama, x.Not)).ToList();
		// An unknown Sirala falls back to newest first. The amount sorts have no Id tie-breaker.
		tum = (f.Sirala switch
		{
			"tarih_artan" => tum.OrderBy(x => x.Tarih).ThenBy(x => x.Id),
			"tutar_azalan" => tum.OrderByDescending(x => x.TutarKurus).AsEnumerable(),
			"tutar_artan" => tum.OrderBy(x => x.TutarKurus).AsEnumerable(),
			_ => tum.OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id),
		}).ToList();
		// Sayfa is zero-based: Sayfa 2 with SayfaBoyu 20 skips 40 rows. Toplam is counted before
		// paging.
		return (tum.Skip(f.Sayfa * f.SayfaBoyu).Take(f.SayfaBoyu).ToList(), tum.Count);
	}
}
