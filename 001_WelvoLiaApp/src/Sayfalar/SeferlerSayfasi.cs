/*
 * Lists freight and transfer trips and opens a side panel for one trip, where the user manages its
 * stops, departure, completion, expenses and a shared price list, plus a monthly profit table.
 * Every read and write goes through a LojistikServisi built on the page's database context. Yenile
 * loads vehicle and staff names into two dictionaries that the grid columns and the detail panel
 * use for lookups. Each change made from the detail panel calls Ac again with the same id, which
 * reloads the trip and rebuilds the whole panel. Write actions are gated by LYaz, and prices and
 * freight totals by Fiyat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Taşımacılık ve kurye seferleri: plan, çıkış km'si, durak durak teslimat, masraf;
/// bitince km, yakıt gideri ve her müşteriye kesilebilir navlun özeti.
/// </summary>
public sealed class SeferlerSayfasi : Sayfa
{
	/// <summary>
	/// Null selects the generic "Seferler" title and description, and new trips then default to
	/// SeferTipi.Yuk; the value is also passed to the list query as its type filter.
	/// </summary>
	private SeferTipi? _tip;
	private readonly Tablo _t = new();
	private readonly TextBlock _ozet = new() { FontSize = 12, Foreground = Ui.Firca("Metin2"), Margin = new(0, 6, 0, 0) };
	/// <summary>
	/// Id-to-name caches for vehicles and staff, filled by Yenile and read by the Araç and Şoför
	/// columns and by Ac; an id missing from the cache shows as an empty string.
	/// </summary>
	private Dictionary<int, string> _arac = new(), _per = new();

	public SeferlerSayfasi(SeferTipi? tip) : base(tip == SeferTipi.Transfer ? "Transferler" : "Seferler",
		tip == SeferTipi.Transfer ? "Transfer planı: uçuş, araç, şoför ve yolcular." : "Seferler, duraklar, navlun ve masraflar; bitince km, yakıt gideri ve navlun özeti.")
	{ _tip = tip; }

	/// <summary>
	/// Each read builds a new service over the page's Db and O, so a handler that uses S several
	/// times works with separate instances.
	/// </summary>
	private LojistikServisi S => new(Db, O);
	/// <summary>
	/// LYaz governs creating and changing trips, stops and expenses; Fiyat governs seeing and
	/// entering prices.
	/// </summary>
	private bool LYaz => Yazabilir("lojistik", "sefer.yaz");
	private bool Fiyat => Yazabilir("lojistik", "sefer.fiyat");

	protected override void Kur()
	{
		// The Plan column tints a row when the trip is still Planlandi and its plan time is over
		// two hours past; planned at 08:00 and viewed at 10:30, it is tinted. Km is blank until
		// both readings exist; ending at 12450 after starting at 12100 shows 350.
		_t.Kolon<Sefer>("No", x => x.No, genislik: 0.8)
			.Kolon<Sefer>("Plan", x => x.PlanZamani, KolonTuru.TarihSaat, 1, x =>
				x.Durum == SeferDurumu.Planlandi && x.PlanZamani < O.Saat.Simdi.AddHours(-2) ? "#33EF5F57" : null)
			.Kolon<Sefer>("Tür", x => LojistikServisi.TipAd(x.Tip), genislik: 0.6)
			.Kolon<Sefer>("Güzergâh", x => x.Guzergah, genislik: 1.8)
			.Kolon<Sefer>("Araç", x => x.AracId is { } id ? _arac.GetValueOrDefault(id, "") : x.Plaka, genislik: 1)
			.Kolon<Sefer>("Şoför", x => x.SoforId is { } sid ? _per.GetValueOrDefault(sid, "") : x.Sofor, genislik: 1)
			.Kolon<Sefer>("Km", x => x.BitisKm is { } b && x.CikisKm is { } c ? b - c : null, KolonTuru.Sayi)
			.Kolon<Sefer>("Durum", x => LojistikServisi.DurumAd(x.Durum), KolonTuru.Rozet);
		// The grid passes the opened row as object, and only Sefer rows are bound here, so the
		// cast holds.
		_t.Acildi += o => Ac(((Sefer)o).Id);
		if (LYaz) Eylem(_tip == SeferTipi.Transfer ? "+ Transfer" : "+ Sefer", () => Formu(YeniSefer()), "BirincilDugme");
		// These two buttons check the price permission through O.Var; editing inside the price
		// list is still gated separately by Fiyat.
		if (O.Var("sefer.fiyat")) Eylem("Kârlılık", Karlilik);
		if (O.Var("sefer.fiyat")) Eylem("Fiyat listesi", FiyatListesi);
		Icerik(ListeDuzeni(_t, _ozet));
	}

	private Sefer YeniSefer()
	{
		var s = new Sefer { Tip = _tip ?? SeferTipi.Yuk };
		// Drafts are planned for 08:00 the next day; at 14:37 today this gives 08:00 tomorrow.
		s.PlanZamani = O.Saat.Simdi.Date.AddDays(1).AddHours(8);
		// A transfer starts with one passenger and freight with zero.
		s.YolcuSayisi = _tip == SeferTipi.Transfer ? 1 : 0;
		return s;
	}

	public override void Yenile()
	{
		var s = S;
		// Trim drops the separating space when the inventory number or the name is empty.
		_arac = Db.Makineler.AsNoTracking().ToDictionary(x => x.Id, x => $"{x.EnvanterNo} {x.Ad}".Trim());
		_per = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
		// Only the counts of the three daily groups (planned, on the road, late) reach the summary
		// line.
		var (planli, yolda, geciken) = s.Gunluk();
		_ozet.Text = $"Bugün {planli.Count} planlı · {yolda.Count} yolda · {geciken.Count} geciken";
		// The grid shows trips from 60 days back to 90 days ahead.
		_t.Doldur(s.Liste(O.Saat.Simdi.AddDays(-60), O.Saat.Simdi.AddDays(90), _tip));
	}

	public override void Yeni()
	{
		if (LYaz) Formu(YeniSefer());
	}

	// ------------------------------------------------------------------ Sefer formu
	private void Formu(Sefer s)
	{
		var araclar = Db.Makineler.AsNoTracking().OrderBy(x => x.EnvanterNo).Select(x => new Secenek(x.Id, $"{x.EnvanterNo} {x.Ad}".Trim())).ToList();
		// Staff marked Ayrildi are left out of the driver choices.
		var personel = Db.Personeller.AsNoTracking().Where(x => x.Durum != PersonelDurumu.Ayrildi).OrderBy(x => x.AdSoyad).Select(x => new Secenek(x.Id, x.AdSoyad)).ToList();
		var f = new Arayuz.Form()
			.Secim("tip", "Tür", new[] { SeferTipi.Yuk, SeferTipi.Transfer }.Select(x => new Secenek(x, LojistikServisi.TipAd(x))).ToList(), s.Tip, true)
			.Tarih("t", "Tarih", DateOnly.FromDateTime(s.PlanZamani), true)
			.Saat("st", "Saat", TimeOnly.FromDateTime(s.PlanZamani), true)
			.Metin("guz", "Güzergâh", s.Guzergah, true, "ör. İstanbul → Ankara")
			.Secim("arac", "Kayıtlı araç", araclar, s.AracId, false, true, "Yoksa plakayı yazın", true)
			.Metin("plaka", "Plaka", s.Plaka)
			.Secim("sofor", "Şoför (personel)", personel, s.SoforId, false, true, "Yoksa adını yazın", true)
			.Metin("sad", "Şoför adı", s.Sofor)
			.Sayi("yolcu", "Yolcu sayısı (transfer)", s.YolcuSayisi)
			.Metin("ucus", "Uçuş no (transfer)", s.UcusNo)
			.CokSatir("not", "Not", s.Not);
		// The save callback builds a fresh Sefer from the form and carries the original Id, so one
		// form serves both creating and editing.
		FormPaneli(s.Id == 0 ? "Yeni sefer" : s.No, f, () =>
		{
			var ls = S;
			var y = new Sefer
			{
				Id = s.Id, Tip = f.Secili<SeferTipi>("tip"),
				PlanZamani = f.TarihZorunlu("t").ToDateTime(f.Saat("st") ?? new TimeOnly(8, 0)),
				Guzergah = f.Metin("guz"), AracId = f.SeciliId("arac"), Plaka = f.Metin("plaka"),
				SoforId = f.SeciliId("sofor"), Sofor = f.Metin("sad"), YolcuSayisi = f.Sayi("yolcu") ?? 0,
				UcusNo = f.Metin("ucus"), Not = f.Metin("not")
			};
			// The message shows the number taken from the object that Kaydet returns.
			Bildirim.Goster($"{ls.Kaydet(y).No} kaydedildi. Şimdi durak ekleyin.", BildirimTuru.Olumlu);
			return true;
		}, "Kaydet");
	}

	// ------------------------------------------------------------------ İnceleme
	private void Ac(int id)
	{
		// Detay supplies the trip, its stops and expenses, and the Km, Navlun and Masraf totals
		// shown below.
		var d = S.Detay(id);
		var sef = d.Sefer;
		// All customer names are loaded once per panel build for the stop lines.
		var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
		var panel = Ui.Dikey(
			Ui.Metin(LojistikServisi.TipAd(sef.Tip) + " · " + sef.Guzergah, 14, "Metin", FontWeights.SemiBold),
			Ui.Metin("Plan " + sef.PlanZamani.ToString("dd.MM.yyyy HH\\:mm") + " · " + S.AracAd(sef) + " · şoför " + (sef.SoforId is { } si ? _per.GetValueOrDefault(si, "") : sef.Sofor)
				+ (sef.Tip == SeferTipi.Transfer ? $" · {sef.YolcuSayisi} yolcu" + (sef.UcusNo != "" ? " · uçuş " + sef.UcusNo : "") : ""), 12.5, "Metin2"));
		// The departure line appears only after departure, and its end part only once Bitis is
		// set.
		if (sef.Cikis is not null)
			panel.Children.Add(Ui.Metin("Çıkış " + sef.Cikis?.ToString("dd.MM HH\\:mm") + " · km " + sef.CikisKm
				+ (sef.Bitis is { } bi ? " → bitiş " + bi.ToString("dd.MM HH\\:mm") + " · km " + sef.BitisKm + " (" + d.Km + " km)" : ""), 12.5, "Metin2"));
		if (sef.Not != "")
			panel.Children.Add(Ui.Metin(sef.Not, 12, "Metin3"));
		panel.Children.Add(Ui.Metin("DURAKLAR", 11, "Metin3", FontWeights.SemiBold));
		// Each stop renders as a title line (order, address, customer, price when Fiyat allows)
		// over a detail line (contents, quantities, status, receiver or problem).
		foreach (var l in d.Duraklar)
		{
			var satir = Ui.Dikey(
				Ui.Metin($"{l.Sira}. {l.Adres}" + (l.CariId is { } cid ? " · " + cari.GetValueOrDefault(cid) : "")
					+ (Fiyat && l.NavlunKurus > 0 ? $" · {Para.Yaz(l.NavlunKurus)} + KDV %{l.KdvOran}" : ""), 13, "Metin"),
				Ui.Metin((l.Icerik != "" ? l.Icerik + " · " : "")
					+ (l.Adet > 0 ? $"{l.Adet:0.##} adet · " : "")
					+ (l.Kg > 0 ? $"{l.Kg:0.##} kg · " : "")
					+ LojistikServisi.DurakAd(l.Durum)
					+ (l.TeslimAlan != "" ? " — " + l.TeslimAlan + " " + l.TeslimZamani?.ToString("HH\\:mm") : "")
					+ (l.SorunAciklama != "" ? " — " + l.SorunAciklama : ""), 12, "Metin3"));
			// Deliver and problem buttons appear only while the trip is Yolda and the stop is not
			// yet Teslim.
			if (LYaz && sef.Durum == SeferDurumu.Yolda && l.Durum != DurakDurumu.Teslim)
				satir.Children.Add(Ui.Yatay(
					Ui.Dugme("Teslim edildi", () =>
					{
						// A blank or cancelled answer leaves the stop unchanged and the panel
						// open.
						var alan = Ui.Sor("Teslim", "Teslim alanın adı:");
						if (!string.IsNullOrWhiteSpace(alan))
						{
							S.Teslim(l.Id, alan);
							Ac(id);
						}
					}),
					Ui.Dugme("Sorun", () =>
					{
						var sorun = Ui.Sor("Sorun", "Ne oldu?");
						if (!string.IsNullOrWhiteSpace(sorun))
						{
							S.Sorun(l.Id, sorun);
							Ac(id);
						}
					})));
			// Stops can be edited, deleted or reordered only while the trip is still Planlandi; ▲
			// passes -1 and ▼ passes +1 to DurakTasi.
			if (LYaz && sef.Durum == SeferDurumu.Planlandi)
				satir.Children.Add(Ui.Yatay(
					Ui.Dugme("Düzenle", () => DurakFormu(sef, l)),
					Ui.Dugme("Sil", () =>
					{
						if (Ui.Onayla("Durak sil", l.Adres + " silinsin mi?", "Sil"))
						{
							S.DurakSil(l.Id);
							Ac(id);
						}
					}),
					Ui.Dugme("▲", () => { S.DurakTasi(l.Id, -1); Ac(id); }, "HayaletDugme"),
					Ui.Dugme("▼", () => { S.DurakTasi(l.Id, 1); Ac(id); }, "HayaletDugme")));
			panel.Children.Add(new Border { Child = satir, Margin = new(0, 2, 0, 6) });
		}
		if (d.Duraklar.Count == 0)
			panel.Children.Add(Ui.Metin("Henüz durak yok.", 12, "Metin3"));
		panel.Children.Add(Ui.Metin("MASRAFLAR", 11, "Metin3", FontWeights.SemiBold));
		foreach (var m in d.Masraflar)
			panel.Children.Add(Ui.Metin($"{Tarih.Yaz(m.Tarih)} · {m.Tur} · {Para.Yaz(m.TutarKurus)}"
				+ (m.Litre is { } lt ? $" · {lt:0.##} lt" : "")
				+ (m.Aciklama != "" ? " · " + m.Aciklama : ""), 12, "Metin2"));
		// The difference is computed on the raw amounts before formatting; a navlun of 500000 with
		// masraf of 180000 gives 320000.
		if (Fiyat)
			panel.Children.Add(Ui.Metin($"Navlun {Para.Yaz(d.Navlun)} (KDV hariç) · masraf {Para.Yaz(d.Masraf)} · fark {Para.Yaz(d.Navlun - d.Masraf)}", 13, "Metin", FontWeights.SemiBold));
		panel.Children.Add(Ui.Metin(LojistikServisi.DurumAd(sef.Durum) + (sef.IptalNedeni != "" ? " — " + sef.IptalNedeni : ""), 13, "Metin", FontWeights.SemiBold));
		var btn = new List<Button>();
		// New stops may be added while planned or on the road, and each starts at 20 percent KDV.
		if (LYaz && sef.Durum is SeferDurumu.Planlandi or SeferDurumu.Yolda)
			btn.Add(Ui.Dugme("+ Durak", () => DurakFormu(sef, new SeferDurak { SeferId = sef.Id, KdvOran = 20 })));
		if (LYaz && sef.Durum == SeferDurumu.Planlandi)
		{
			btn.Add(Ui.Dugme("Yola çıktı", () =>
			{
				// The departure km field is prefilled from SonKm for this trip, and a blank entry
				// is sent as 0.
				var f = new Arayuz.Form().Sayi("km", "Çıkış km'si", S.SonKm(sef), true);
				FormPaneli("Yola çıkış · " + sef.No, f, () => { S.Yola(sef.Id, f.Sayi("km") ?? 0); Bildirim.Goster("Sefer yolda.", BildirimTuru.Olumlu); return true; }, "Yola çıktı");
			}, "BirincilDugme"));
			btn.Add(Ui.Dugme("Düzenle", () => Formu(sef)));
			// Cancelling needs a non-blank reason; the panel then closes and the list reloads,
			// because a cancelled trip offers none of these actions.
			btn.Add(Ui.Dugme("İptal", () =>
			{
				var neden = Ui.Sor("Sefer iptali", "Neden:");
				if (!string.IsNullOrWhiteSpace(neden))
				{
					S.Iptal(sef.Id, neden);
					PanelKapat();
					Yenile();
				}
			}));
		}
		// Expenses can be recorded while on the road or after completion.
		if (LYaz && sef.Durum is SeferDurumu.Yolda or SeferDurumu.Tamamlandi)
			btn.Add(Ui.Dugme("+ Masraf", () =>
			{
				var f = new Arayuz.Form().Secim("tur", "Tür", LojistikServisi.MasrafTurleri.Select(x => new Secenek(x, x)).ToList(), "Yakıt", true)
					.Para("tutar", "Tutar", null, true, "TL").Miktar("litre", "Litre (yakıt)").Metin("acik", "Açıklama")
					.Secim("hesap", "Ödendiği kasa / banka", HizmetOrtak.Hesaplar(), null, false, true);
				FormPaneli("Masraf · " + sef.No, f, () =>
				{
					// The litre value comes from MiktarBos and may be null for expenses other than
					// fuel.
					S.MasrafEkle(sef.Id, f.SeciliMetin("tur"), f.Para("tutar"), f.SeciliId("hesap"), f.MiktarBos("litre"), f.Metin("acik"), null);
					Bildirim.Goster("Masraf kaydedildi.", BildirimTuru.Olumlu); return true;
				}, "Kaydet");
			}));
		if (LYaz && sef.Durum == SeferDurumu.Yolda)
			btn.Add(Ui.Dugme("Seferi bitir", () =>
			{
				// End km starts from the departure km. The checkbox is ticked by default and tells
				// Tamamla to issue one sales document per customer.
				var f = new Arayuz.Form().Sayi("km", "Bitiş km'si", sef.CikisKm, true).Onay("fat", "Navlun faturalarını kes (müşteri başına satış belgesi)", true);
				FormPaneli("Bitiş · " + sef.No, f, () =>
				{
					var ara = S.Tamamla(sef.Id, f.Sayi("km") ?? 0, f.Onay("fat"));
					// Km in the message comes from the result that Tamamla returns.
					Bildirim.Goster($"{sef.No} tamamlandı · {ara.Km} km", BildirimTuru.Olumlu);
					return true;
				}, "Bitir");
			}, "BirincilDugme"));
		// The width is set before PanelAc so the panel opens at 640.
		PanelGenislik = 640;
		// The PDF is only built when the export button is clicked, and only users with disa.aktar
		// see it.
		if (Var("disa.aktar"))
			btn.Add(Ui.Dugme("Sefer belgesi…", () =>
				BelgeAktar(() => new SektorBelgeleri(Db, O).SeferBelgesi(sef.Id), "Sefer " + sef.No, "pdf")));
		PanelAc(sef.No, new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, btn.ToArray());
	}

	// ------------------------------------------------------------------ Durak
	private void DurakFormu(Sefer s, SeferDurak d)
	{
		// Zero quantity and weight show as empty fields instead of 0.
		var f = new Arayuz.Form()
			.Metin("adres", "Teslim / bırakış adresi", d.Adres, true)
			.Secim("cari", "Müşteri (ücreti ödeyen)", HizmetOrtak.Cariler(), d.CariId, false, true, "", true)
			.CokSatir("icerik", s.Tip == SeferTipi.Yuk ? "Yük (içerik)" : "Yolcular", d.Icerik)
			.Miktar("adet", "Adet / koli / palet", d.Adet == 0 ? null : d.Adet)
			.Miktar("kg", "Ağırlık (kg)", d.Kg == 0 ? null : d.Kg);
		// Without Fiyat the price fields are not added, and saving keeps the stop's existing price
		// and KDV.
		if (Fiyat) f.Para("navlun", "Ücret (KDV hariç)", d.NavlunKurus == 0 ? null : d.NavlunKurus, false, "Boş bırakılırsa güzergâh ve müşteriye göre fiyat listesinden alınır")
			.Sayi("kdv", "KDV %", d.KdvOran, true).Metin("aractipi", "Araç tipi (fiyat listesi için)", "", false, "ör. Binek, Minibüs; boş = tipsiz fiyat");
		FormPaneli(d.Id == 0 ? "Yeni durak" : "Durak " + d.Sira, f, () =>
		{
			var navlun = Fiyat ? f.Para("navlun") : d.NavlunKurus;
			// A blank KDV field defaults to 20.
			var kdv = Fiyat ? (f.Sayi("kdv") ?? 20) : d.KdvOran;
			var acik = "";
			// A zero price starts a lookup using the first and last points of the route, the
			// chosen customer, the vehicle type and the passenger count. A hit supplies price, KDV
			// and the matched row, and a non-null CariId marks it customer-specific. With no hit
			// the stop is saved at zero.
			if (Fiyat && navlun == 0)
			{
				// önce müşteriye özel, yoksa genel fiyat
				var (nereden, nereye) = LojistikServisi.GuzergahAyir(s.Guzergah);
				if (S.FiyatBul(f.SeciliId("cari"), nereden, nereye, f.Metin("aractipi"), s.YolcuSayisi) is { } bulunan)
				{
					var (fiy, kdv2, lf) = bulunan;
					navlun = fiy;
					kdv = kdv2;
					acik = " · fiyat listesinden " + Para.Yaz(fiy) + (lf.CariId is not null ? " (müşteriye özel)" : "");
				}
			}
			// Sira is not set here, so ordering is left to DurakKaydet.
			S.DurakKaydet(new SeferDurak
			{
				Id = d.Id, SeferId = s.Id, Adres = f.Metin("adres"), CariId = f.SeciliId("cari"), Icerik = f.Metin("icerik"), Adet = f.Miktar("adet"), Kg = f.Miktar("kg"),
				NavlunKurus = navlun, KdvOran = kdv
			});
			Bildirim.Goster("Durak kaydedildi." + acik, BildirimTuru.Olumlu);
			return true;
		}, "Kaydet");
	}

	// ------------------------------------------------------------------ Fiyat listesi
	private void FiyatListesi()
	{
		var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
		var t = new Tablo()
			.Kolon<TransferFiyat>("Müşteri / acente", x => x.CariId is { } id ? cari.GetValueOrDefault(id, "") : "Genel", genislik: 1.3)
			.Kolon<TransferFiyat>("Nereden", x => x.Nereden, genislik: 1.1)
			.Kolon<TransferFiyat>("Nereye", x => x.Nereye, genislik: 1.1)
			.Kolon<TransferFiyat>("Araç tipi", x => x.AracTipi)
			.Kolon<TransferFiyat>("Fiyat", x => x.FiyatKurus, KolonTuru.Para)
			.Kolon<TransferFiyat>("Birim", x => x.KisiBasi ? "kişi başı" : "araç başı", genislik: 0.7)
			.Kolon<TransferFiyat>("KDV %", x => x.KdvOran, KolonTuru.Sayi, 0.5);
		t.Doldur(S.Fiyatlar(false));
		t.Grid.MaxHeight = 460;
		// Rows open for editing only with Fiyat; others can view the list.
		if (Fiyat) t.Acildi += o => FiyatFormu((TransferFiyat)o);
		PanelGenislik = 860;
		var agac = Ui.Dikey(
			Ui.Metin("Durakta ücret boş bırakılırsa sefer güzergâhının ilk ve son noktası ile müşteriye göre fiyat alınır: önce müşteriye (acente / otel) özel satır, yoksa genel. Kişi başı fiyat yolcu sayısıyla çarpılır.", 12, "Metin3"),
			Ui.Bosluk(6), t.Grid);
		PanelAc("Fiyat listesi", agac, Fiyat ? new[] { Ui.Dugme("+ Fiyat", () => FiyatFormu(new TransferFiyat()), "BirincilDugme") } : Array.Empty<Button>());
	}

	private void FiyatFormu(TransferFiyat x)
	{
		// A new price row starts active; an existing row keeps its stored Aktif flag.
		var f = new Arayuz.Form().Secim("cari", "Müşteri / acente / otel (boş = genel)", HizmetOrtak.Cariler(), x.CariId, false, true, "", true)
			.Metin("a", "Nereden", x.Nereden, true, "ör. SAW, Antalya Havalimanı").Metin("b", "Nereye", x.Nereye, true)
			.Metin("tip", "Araç tipi", x.AracTipi, false, "boş = her tip")
			.Para("fiyat", "Fiyat (KDV hariç)", x.FiyatKurus == 0 ? null : x.FiyatKurus, true, "TL")
			.Onay("kisi", "Kişi başı fiyat", x.KisiBasi)
			.Sayi("kdv", "KDV %", x.KdvOran, true)
			.Onay("aktif", "Aktif", x.Id == 0 || x.Aktif).CokSatir("not", "Not", x.Not);
		FormPaneli(x.Id == 0 ? "Yeni fiyat" : x.Nereden + " → " + x.Nereye, f, () =>
		{
			S.FiyatKaydet(new TransferFiyat { Id = x.Id, CariId = f.SeciliId("cari"), Nereden = f.Metin("a"), Nereye = f.Metin("b"), AracTipi = f.Metin("tip"),
				FiyatKurus = f.Para("fiyat"), KisiBasi = f.Onay("kisi"), KdvOran = f.Sayi("kdv") ?? 20, Aktif = f.Onay("aktif"), Not = f.Metin("not") });
			Bildirim.Goster("Fiyat kaydedildi.", BildirimTuru.Olumlu);
			// The list is reopened through the dispatcher so it runs after this save callback has
			// returned.
			Dispatcher.BeginInvoke(FiyatListesi);
			return true;
		}, "Kaydet");
	}

	private void Karlilik()
	{
		// The range covers the current calendar month; in a February of a non-leap year it runs
		// from the 1st to the 28th.
		var a = new DateOnly(Bugun.Year, Bugun.Month, 1);
		var b = a.AddMonths(1).AddDays(-1);
		var t = new Tablo()
			.Kolon<SeferKarlilik>("Sefer", x => x.No)
			.Kolon<SeferKarlilik>("Araç", x => x.Arac)
			.Kolon<SeferKarlilik>("Güzergâh", x => x.Guzergah, genislik: 1.6)
			.Kolon<SeferKarlilik>("Km", x => x.Km, KolonTuru.Sayi)
			.Kolon<SeferKarlilik>("Navlun", x => x.Navlun, KolonTuru.Para)
			.Kolon<SeferKarlilik>("Masraf", x => x.Masraf, KolonTuru.Para)
			.Kolon<SeferKarlilik>("Kâr", x => x.Kar, KolonTuru.Para);
		t.Doldur(S.Karlilik(a, b));
		PanelGenislik = 860;
		PanelAc("Bu ay sefer kârlılığı", t.Grid, Array.Empty<Button>());
	}
}
