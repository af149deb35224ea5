/*
 * Renders a booking calendar as a WPF grid with one row per unit and one column per night,
 * starting at the picked date and running for 14, 21 or 31 nights. Kur builds the toolbar, legend
 * and layout, and hooks the date picker and span box so that a change calls Yenile. Yenile
 * rebuilds the whole grid from K.Takvim and the day summary from K.Bugunku, then swaps the grid
 * into the content holder. Each booking becomes a coloured bar across its nights that opens its
 * folio when clicked. A free night becomes a cell that opens a booking form prefilled for that
 * unit and night.
 */
#nullable disable

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar
{
	/// <summary>Rezervasyon takvimi: satırda birimler, sütunda gece günleri; rezervasyonlar çubuk biçiminde, boş hücrelere tıklayınca yeni rezervasyon.</summary>
	public sealed class KonaklamaTakvimSayfasi : KonaklamaSayfa
	{
		/// <summary>
		/// The Turkish culture is used only to format the short weekday names in the header strip.
		/// </summary>
		private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

		private readonly DatePicker _bas;
		private readonly ComboBox _gun;
		/// <summary>
		/// Holds whatever Yenile last built, either the scrollable grid or the empty-state panel.
		/// </summary>
		private readonly ContentControl _kap;
		private readonly TextBlock _ozet;

		public KonaklamaTakvimSayfasi() : base("Rezervasyon takvimi", "Birimler satırda, geceler sütunda. Boş hücreye tıklayın: o birim ve gece için rezervasyon; dolu bloğa tıklayın: folyo.")
		{
			_bas = new DatePicker { Width = 150 };
			_gun = new ComboBox { Width = 110 };
			_kap = new ContentControl();
			_ozet = Ui.Metin("", 12.5, "Metin2", null, true);
		}

		protected override void Kur()
		{
			// By default the window starts one day before today, so last night's stays still show.
			_bas.SelectedDate = Sayfa.Bugun.AddDays(-1).ToDateTime(TimeOnly.MinValue);
			_gun.ItemsSource = new[] { new Secenek(14, "14 gün"), new Secenek(21, "21 gün"), new Secenek(31, "31 gün") };
			_gun.SelectedIndex = 0;
			// The handlers are attached after the initial date and index are set, so those first
			// assignments do not trigger a refresh.
			_bas.SelectedDateChanged += (_, _) => Yenile();
			_gun.SelectionChanged += (_, _) => Yenile();
			if (RezYaz) Eylem("+ Rezervasyon", Yeni, "BirincilDugme");
			Eylem("◀", () => Kaydir(-7), "", "7 gün geri");
			// Resets the start to yesterday, as the default does. The refresh comes through
			// SelectedDateChanged, so nothing is rebuilt if the date is already yesterday.
			Eylem("Bugün", () => _bas.SelectedDate = Sayfa.Bugun.AddDays(-1).ToDateTime(TimeOnly.MinValue));
			Eylem("▶", () => Kaydir(7), "", "7 gün ileri");

			DockPanel d = new();
			WrapPanel ust = new() { Margin = new Thickness(0, 0, 0, 10) };
			ust.Children.Add(Ui.Metin("Başlangıç  ", 12.5, "Metin2", null, false));
			ust.Children.Add(_bas);
			ust.Children.Add(Ui.Metin("    ", 12, "Metin", null, true));
			ust.Children.Add(_gun);
			// Durum açıklamaları
			foreach ((string ad, RezervasyonDurumu d2) in new[] { ("Opsiyon", RezervasyonDurumu.Opsiyon), ("Onaylı", RezervasyonDurumu.Onayli), ("Konaklıyor", RezervasyonDurumu.GirisYapildi), ("Ayrıldı", RezervasyonDurumu.CikisYapildi) })
			{
				// The legend chips use the same status colours as the booking bars.
				Border ip = new() { Background = Firca(KonaklamaOrtak.Renk(d2)), CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(12, 0, 0, 0) };
				ip.Child = Ui.Metin(ad, 11.5, "Metin", null, false);
				ip.VerticalAlignment = VerticalAlignment.Center;
				ust.Children.Add(ip);
			}
			DockPanel.SetDock(ust, Dock.Top);
			d.Children.Add(ust);
			DockPanel.SetDock(_ozet, Dock.Top);
			_ozet.Margin = new Thickness(0, 0, 0, 10);
			d.Children.Add(_ozet);
			// This is added last and without a dock, so it fills the space left under the toolbar
			// and summary.
			d.Children.Add(_kap);
			Icerik(d);
		}

		/// <summary>
		/// With no date picked, the shift starts from today rather than yesterday. For example,
		/// Kaydir(7) gives today plus 7 days.
		/// </summary>
		private void Kaydir(int gun) => _bas.SelectedDate = (_bas.SelectedDate ?? Sayfa.Bugun.ToDateTime(TimeOnly.MinValue)).AddDays(gun);

		private static SolidColorBrush Firca(string argb)
		{
			// A new brush is built for each call. Freezing it makes it read-only.
			SolidColorBrush b = (SolidColorBrush)new BrushConverter().ConvertFromString(argb)!;
			b.Freeze();
			return b;
		}

		public override void Yeni()
		{
			// The default draft is a one-night stay from today to tomorrow for two adults, with no
			// unit chosen.
			if (RezYaz) RezFormu(new Rezervasyon { Giris = Sayfa.Bugun, Cikis = Sayfa.Bugun.AddDays(1), Yetiskin = 2 });
		}

		public override void Yenile()
		{
			DateOnly bas = DateOnly.FromDateTime(_bas.SelectedDate ?? Sayfa.Bugun.ToDateTime(TimeOnly.MinValue));
			// If nothing is selected, or the option's value is not an int, the span falls back to
			// 14 nights.
			int gun = (_gun.SelectedItem as Secenek)?.Deger as int? ?? 14;
			List<TakvimSatir> satirlar = K.Takvim(bas, gun);
			GunOzet bg = K.Bugunku();
			_ozet.Text = $"Bugün: {bg.Gelecek.Count} giriş bekleniyor · {bg.Ayrilacak.Count} çıkış · {bg.Konaklayan.Count} konaklayan · {bg.BosBirim} boş birim · {bg.Kirli.Count} temizlenecek";
			if (satirlar.Count == 0)
			{
				StackPanel bos = Ui.Dikey(Ui.Uyari("Henüz oda / birim tanımlanmadı. Önce Odalar ve birimler ekranından birimlerinizi ekleyin.", "bilgi"));
				// The link to the units screen appears only when the user can write to those
				// modules.
				if (Yazabilir("konaklama", "konaklama.fiyat")) bos.Children.Add(Ui.Dugme("Odalar ve birimler", () => AnaPencere.Git("konaklama/birimler"), "BirincilDugme"));
				_kap.Content = bos;
				return;
			}

			Grid g = new() { SnapsToDevicePixels = true };
			const double sutW = 46;
			// Column 0 is 150 px for unit labels, then 46 px per night. For 14 nights that gives
			// 150 + 14 × 46 = 794 px.
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
			for (int i = 0; i < gun; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(sutW) });
			// Row 0 is the 40 px night header, then 34 px per unit.
			g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
			foreach (TakvimSatir _ in satirlar) g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });

			// Başlık şeridi: her gece
			for (int i = 0; i < gun; i++)
			{
				DateOnly gece = bas.AddDays(i);
				bool bugun = gece == Sayfa.Bugun;
				bool haftaSonu = gece.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
				Border bas2 = new() { BorderThickness = new Thickness(0, 0, 1, 1), Child = Ui.Dikey(Ui.Metin(gece.Day.ToString(), 13, bugun ? "VurguKoyu" : "Metin", FontWeights.SemiBold, false), Ui.Metin(gece.ToString("ddd", Tr), 10.5, "Metin3", null, false)) };
				((StackPanel)bas2.Child).HorizontalAlignment = HorizontalAlignment.Center;
				bas2.Padding = new Thickness(0, 3, 0, 0);
				bas2.SetResourceReference(Border.BorderBrushProperty, "Kenar");
				// Today's highlight takes precedence over the weekend shading.
				bas2.SetResourceReference(Border.BackgroundProperty, bugun ? "VurguYumusak" : haftaSonu ? "Yuzey2" : "Yuzey");
				Grid.SetColumn(bas2, i + 1);
				g.Children.Add(bas2);
			}

			for (int s = 0; s < satirlar.Count; s++)
			{
				TakvimSatir satir = satirlar[s];
				KonaklamaBirim b = satir.Birim;
				// Rows are offset by one because row 0 is the header.
				int r = s + 1;

				Border birim = new() { BorderThickness = new Thickness(0, 0, 1, 1), Padding = new Thickness(8, 0, 6, 0), Child = Ui.Yatay(Ui.Metin(b.No, 13, "Metin", FontWeights.SemiBold, false), Ui.Metin("  " + b.Tip, 11, "Metin3", null, false)) };
				((StackPanel)birim.Child).VerticalAlignment = VerticalAlignment.Center;
				birim.SetResourceReference(Border.BorderBrushProperty, "Kenar");
				birim.ToolTip = $"{b.No} · {b.Tip} · {b.Kapasite}+{b.EkYatak} kişi · {KonaklamaServisi.BirimDurumAd(b.Durum)}";
				birim.Background = Firca(KonaklamaOrtak.BirimRenk(b.Durum));
				Grid.SetRow(birim, r);
				g.Children.Add(birim);

				// Doluluk çubukları
				bool[] dolu = new bool[gun];
				foreach (TakvimRez t in satir.Rezervasyonlar)
				{
					int yaz = 0, son = gun;
					// The stay is clipped to the window. i0 is the check-in index and i1 is the
					// exclusive check-out index. For example, with the window starting on the 10th
					// and a stay from the 8th to the 12th, i0 = max(0, −2) = 0 and i1 = min(14, 2)
					// = 2, so the bar covers the nights of the 10th and 11th. The check-out night
					// stays free.
					int i0 = Math.Max(yaz, t.Giris.DayNumber - bas.DayNumber);
					int i1 = Math.Min(son, t.Cikis.DayNumber - bas.DayNumber);
					// A stay that lies wholly outside the window gives i1 ≤ i0 and is skipped.
					if (i1 <= i0) continue;
					for (int k = i0; k < i1; k++) dolu[k] = true;
					Border cubuk = new()
					{
						Background = Firca(KonaklamaOrtak.Renk(t.Durum)),
						CornerRadius = new CornerRadius(5),
						Margin = new Thickness(2, 4, 2, 4),
						Padding = new Thickness(6, 0, 4, 0),
						Cursor = Cursors.Hand,
						Child = Ui.Metin(t.Misafir + (t.Bakiye > 0 && t.Durum != RezervasyonDurumu.Opsiyon ? "  •" : ""), 11.5, "Metin", null, false)
					};
					((TextBlock)cubuk.Child).VerticalAlignment = VerticalAlignment.Center;
					((TextBlock)cubuk.Child).TextTrimming = TextTrimming.CharacterEllipsis;
					cubuk.ToolTip = $"{t.No} · {t.Misafir}\n{Tarih.Yaz(t.Giris)} – {Tarih.Yaz(t.Cikis)} · {KonaklamaServisi.DurumAd(t.Durum)}" + (t.Bakiye > 0 ? "\nAçık bakiye " + Para.Yaz(t.Bakiye) : "");
					// The id is copied into a local so the click closure keeps this booking's
					// value.
					int id = t.Id;
					cubuk.MouseLeftButtonUp += (_, e) =>
					{
						// Marks the click handled so ancestors of the bar do not react to it as
						// well.
						e.Handled = true;
						Ui.Guvenli(() => FolyoAc(id));
					};
					Grid.SetRow(cubuk, r);
					Grid.SetColumn(cubuk, i0 + 1);
					Grid.SetColumnSpan(cubuk, i1 - i0);
					// The empty cells are added after the bars and are hit-testable. Without this
					// z-order they would draw over the bars and catch their clicks.
					Panel.SetZIndex(cubuk, 2);
					g.Children.Add(cubuk);
				}

				for (int i = 0; i < gun; i++)
				{
					// A transparent brush rather than none keeps the cell hit-testable, so it can
					// receive clicks.
					Border hucre = new() { BorderThickness = new Thickness(0, 0, 1, 1), Background = Brushes.Transparent };
					hucre.SetResourceReference(Border.BorderBrushProperty, "Kenar");
					Grid.SetRow(hucre, r);
					Grid.SetColumn(hucre, i + 1);
					g.Children.Add(hucre);
					// A new booking can start only on a free night, when the user has booking
					// rights, and when the unit is not set to Kapali.
					if (!dolu[i] && RezYaz && b.Durum != BirimDurumu.Kapali)
					{
						DateOnly gece = bas.AddDays(i);
						int bid = b.Id;
						// Free nights earlier than yesterday stay inert.
						if (gece >= Sayfa.Bugun.AddDays(-1))
						{
							hucre.Cursor = Cursors.Hand;
							hucre.ToolTip = b.No + " · " + Tarih.Yaz(gece) + " için rezervasyon";
							// Adults are capped at the unit's capacity. For example, a unit with
							// capacity 1 gets 1 adult.
							hucre.MouseLeftButtonUp += (_, _) => Ui.Guvenli(() => RezFormu(new Rezervasyon { BirimId = bid, Giris = gece, Cikis = gece.AddDays(1), Yetiskin = Math.Min(2, b.Kapasite) }));
						}
					}
				}
			}

			// The grid is wrapped in a scroll viewer because wide spans and long unit lists can
			// exceed the page.
			_kap.Content = new ScrollViewer { Content = g, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		}
	}
}
