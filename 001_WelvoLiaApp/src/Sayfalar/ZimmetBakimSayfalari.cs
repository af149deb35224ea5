/*
 * Two list pages share the Sayfa base and its Db and O members: one shows machine assignments, the
 * other shows maintenance records. Kur sets up the columns and event handlers, and Yenile reloads
 * the rows from MakineServisi. Opening an assignment row shows a read-only panel with PDF buttons
 * for its delivery and return slips. Opening an open maintenance row shows a closing form that
 * passes its values to BakimKapat. That form can also create an expense document when the
 * accounting module is enabled and the user may write to it.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

public sealed class ZimmetlerSayfasi : Sayfa
{
	private readonly Tablo _t = new();
	/// <summary>
	/// The three buttons get the same GroupName in Kur, so only one filter is checked at a time;
	/// Aktif starts checked.
	/// </summary>
	private readonly RadioButton _aktif = new() { Content = "Aktif", IsChecked = true }, _gec = new() { Content = "Geciken" }, _tum = new() { Content = "Geçmiş" };

	public ZimmetlerSayfasi() : base("Zimmetler", "Kimde hangi makine var; geciken iadeler kırmızı. Geçmiş için 'Geçmiş' seçin.") { }

	protected override void Kur()
	{
		foreach (var d in new[] { _aktif, _gec, _tum })
		{
			d.SetResourceReference(StyleProperty, "Segment"); d.GroupName = "zm";
			// Checked fires only for the newly selected button, so each filter switch triggers one
			// reload.
			d.Checked += (_, _) => Yenile();
		}
		// Overdue rows tint the expected-return cell. Durum shows the delivery condition while
		// Bitis is null; otherwise it joins the end type and return condition as "BitisTuru:
		// IadeDurumu".
		_t.Kolon<ZimmetSatir>("Envanter", z => z.Makine.EnvanterNo).Kolon<ZimmetSatir>("Makine", z => z.Makine.Ad, KolonTuru.Metin, 1.8)
			.Kolon<ZimmetSatir>("Personel", z => z.Personel, KolonTuru.Metin, 1.4).Kolon<ZimmetSatir>("Şantiye", z => z.Santiye, KolonTuru.Metin, 1.2)
			.Kolon<ZimmetSatir>("Konum", z => z.Konum).Kolon<ZimmetSatir>("Teslim", z => z.Zimmet.Baslangic, KolonTuru.TarihSaat)
			.Kolon<ZimmetSatir>("Beklenen iade", z => z.Zimmet.BeklenenIade, KolonTuru.Tarih,
				renk: z => z.Gecikti ? "#33EF5F57" : null)
			.Kolon<ZimmetSatir>("Bitiş", z => z.Zimmet.Bitis, KolonTuru.TarihSaat)
			.Kolon<ZimmetSatir>("Durum", z => z.Zimmet.Bitis is null ? z.Zimmet.TeslimDurumu : z.Zimmet.BitisTuru + ": " + z.Zimmet.IadeDurumu);
		_t.Acildi += o =>
		{
			var s = (ZimmetSatir)o; var z = s.Zimmet;
			var f = new Form().SaltOkunur("Makine", s.Makine.EnvanterNo + " · " + s.Makine.Ad).SaltOkunur("Personel", s.Personel)
				.SaltOkunur("Şantiye", s.Santiye).SaltOkunur("Teslim", Tarih.Yaz(z.Baslangic) + " · " + z.TeslimEden)
				.SaltOkunur("Teslim durumu", z.TeslimDurumu)
				.SaltOkunur("Beklenen iade", Tarih.Yaz(z.BeklenenIade) + (s.Gecikti ? "  (GECİKTİ)" : ""))
				.SaltOkunur("Teslim onayı", z.TeslimOnayi ? "Teslim alan onayladı" : "İşaretlenmedi")
				.SaltOkunur("Bitiş", z.Bitis is null ? "Aktif zimmet" : $"{z.BitisTuru} · {Tarih.Yaz(z.Bitis)} · {z.IadeDurumu}")
				.SaltOkunur("Eksik / hasar", (z.EksikAksesuar + " " + z.HasarAciklama).Trim()).SaltOkunur("Açıklama", z.Aciklama, true);
			var d = new List<Button>();
			// A tutanak button is added only when its slip id is set, so the panel may show zero,
			// one or two buttons. The slip number is read from the database at click time.
			if (z.TeslimFisiId is { } tfId) d.Add(Ui.Dugme("Teslim tutanağı (PDF)", () => MakineOrtak.TutanakKaydet(tfId, Db.TeslimFisleri.Where(x => x.Id == tfId).Select(x => x.No).First()), "BirincilDugme"));
			if (z.BitisFisiId is { } bfId) d.Add(Ui.Dugme("İade / devir tutanağı (PDF)", () => MakineOrtak.TutanakKaydet(bfId, Db.TeslimFisleri.Where(x => x.Id == bfId).Select(x => x.No).First())));
			PanelGenislik = 560; PanelAc("Zimmet", f.Ciz(1), d.ToArray());
		};
		DisaAktarEylemleri(k => _t.RaporTablosu("Zimmetler", "", k), _t);
		Icerik(ListeDuzeni(_t, _aktif, _gec, _tum));
	}

	public override void Yenile()
	{
		var m = new MakineServisi(Db, O);
		// Geciken wins over Geçmiş; when neither is checked, the active assignments are shown.
		_t.Doldur(_gec.IsChecked == true ? m.GecikenIadeler() : _tum.IsChecked == true ? m.ZimmetGecmisi() : m.AktifZimmetler());
	}
}

public sealed class BakimSayfasi : Sayfa
{
	private readonly Tablo _t = new();
	private readonly CheckBox _acik = new() { Content = "Yalnız açık olanlar", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
	/// <summary>
	/// Maps machine id to machine for the Makine column. An id that is not in the map shows an
	/// empty cell.
	/// </summary>
	private Dictionary<int, Makine> _m = new();

	public BakimSayfasi() : base("Bakım / arıza", "Servisteki makineler, bakım geçmişi ve masraflar (gider belgesi ön muhasebeye bağlanabilir).") { }

	protected override void Kur()
	{
		_acik.Click += (_, _) => Yenile();
		_t.Kolon<MakineBakim>("Tarih", b => b.Tarih, KolonTuru.Tarih)
			.Kolon<MakineBakim>("Makine", b => _m.TryGetValue(b.MakineId, out var m) ? m.EnvanterNo + " · " + m.Ad : "", KolonTuru.Metin, 2)
			.Kolon<MakineBakim>("Tür", b => b.Tur).Kolon<MakineBakim>("Servis", b => b.Servis).Kolon<MakineBakim>("İşlem", b => b.YapilanIslem, KolonTuru.Metin, 1.6)
			.Kolon<MakineBakim>("Masraf", b => b.MasrafKurus, KolonTuru.Para)
			.Kolon<MakineBakim>("Durum", b => b.Tamamlandi ? "Tamamlandı" : "Serviste", KolonTuru.Rozet, renk: b => b.Tamamlandi ? "#183FBF7F" : "#33E8B339")
			.Kolon<MakineBakim>("Sonraki", b => b.SonrakiBakim, KolonTuru.Tarih);
		_t.Acildi += o => Kapat((MakineBakim)o);
		// Export builds the bakim-masraf report for the range from one year before today up to
		// today.
		DisaAktarEylemleri(() => new RaporServisi(Db, O).Olustur("bakim-masraf", new(Bugun.AddYears(-1), Bugun)));
		Icerik(ListeDuzeni(_t, _acik));
	}

	public override void Yenile()
	{
		// The map is rebuilt before Doldur because the column lambdas read _m while the rows are
		// filled.
		_m = Db.Makineler.AsNoTracking().ToDictionary(x => x.Id);
		_t.Doldur(new MakineServisi(Db, O).Bakimlar(null, _acik.IsChecked == true));
	}

	private void Kapat(MakineBakim b)
	{
		// Clicking a completed record, or clicking without makine write permission, does nothing.
		if (b.Tamamlandi || !Yazabilir("makine", "makine.yaz")) return;
		// mm decides both whether the accounting fields are added to the form and whether their
		// values are sent.
		bool mm = O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz");
		var f = new Form().CokSatir("islem", "Yapılan işlem").Metin("parca", "Değişen parçalar")
			.Para("masraf", "Masraf (KDV hariç)").Secim("kdv", "KDV", KdvOranlari(), 20)
			.Tarih("sonraki", "Sonraki bakım").Secim("konum", "Dönüş konumu", Konumlar(),
				Db.MakineKonumlari.Where(k => k.Tur == KonumTuru.Depo).Select(k => (int?)k.Id).FirstOrDefault());
		if (mm) f.Onay("gider", "Ön muhasebeye gider belgesi oluştur", true).Secim("cari", "Servis (cari)", Cariler(true), null, false, true, "", true);
		FormPaneli("Bakımı kapat", f, () =>
		{
			// When mm is false, the expense flag is sent as false and the cari as null, whatever
			// the form holds.
			new MakineServisi(Db, O).BakimKapat(b.Id, f.Metin("islem"), f.Metin("parca"), f.Para("masraf"),
				f.Secili<int>("kdv"), f.Tarih("sonraki"), f.SeciliId("konum")!.Value,
				mm && f.Onay("gider"), mm ? f.SeciliId("cari") : null);
			Bildirim.Goster("Bakım kapatıldı; makine depoya döndü.", BildirimTuru.Olumlu);
			return true;
		}, "Bakımı kapat");
	}
}
