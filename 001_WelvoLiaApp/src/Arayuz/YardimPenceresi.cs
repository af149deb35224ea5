/*
 * Shows a help window for the current screen. The static Ac keeps at most one instance open, and
 * the constructor builds a search box, a guide list on the left and a reading pane on the right.
 * Yukle fills the list either from a search or from the guides for the screen key. Typing restarts
 * a 350 ms timer, so Yukle runs once the user pauses, and each call cancels the previous one
 * through a shared CancellationTokenSource so an older reply cannot overwrite a newer one. Picking
 * a guide calls Goster, which lays the guide body out as headings, numbered items, notes and
 * paragraphs.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Altyapi;

namespace WelvoLia.App.Arayuz;

/// <summary>
/// Yardım merkezi penceresi: açık ekranla ilgili rehberleri gösterir ve rehberlerde arama yapar. İnternet yoksa daha önce
/// açılmış rehberler gösterilir.
/// </summary>
public sealed class YardimPenceresi : Window
{
	/// <summary>
	/// Holds the window that Ac opened last. The Closed handler clears it only while it still
	/// points to that window, so a newer window opened in between is not lost.
	/// </summary>
	private static YardimPenceresi? _acik;

	/// <summary>Açık bir yardım penceresi varsa kapatılır ve yenisi açılır.</summary>
	public static void Ac(string ekran, string ekranAdi)
	{
		// A window that is already hidden or closed is simply replaced, without calling Close.
		if (_acik is { IsVisible: true }) _acik.Close();
		// The per-user local application data folder, handed to YardimIstemcisi as its data
		// folder.
		string veri = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIVODOR Yazilim Muhasebe");
		// MIVODOR_YARDIM, yardım adresini (ör. bu makinedeki yerine geçen sunucu) değiştirir; boşsa ya da yoksa varsayılan adres.
		var yardim = Environment.GetEnvironmentVariable("MIVODOR_YARDIM");
		_acik = new YardimPenceresi(new YardimIstemcisi(veri, string.IsNullOrEmpty(yardim) ? "https://mivodor.example/" : yardim, (HttpMessageHandler?)null), ekran, ekranAdi);
		_acik.Show();
	}

	private readonly YardimIstemcisi _y;
	private readonly string _ekran;
	private readonly string _ekranAdi;
	private readonly TextBox _ara = new() { MinHeight = 36, FontSize = 14 };
	private readonly StackPanel _liste = new();
	private readonly StackPanel _okuma = new();
	private readonly TextBlock _durum;
	private readonly ScrollViewer _sol;
	private readonly ScrollViewer _sag;
	/// <summary>
	/// Source for the Yukle that is running now; a new one is made on every call, and the Closed
	/// handler cancels it.
	/// </summary>
	private CancellationTokenSource? _cts;

	private YardimPenceresi(YardimIstemcisi y, string ekran, string ekranAdi)
	{
		_y = y;
		_ekran = ekran;
		_ekranAdi = ekranAdi;

		// An empty screen name falls back to a fixed product title.
		Title = "Yardım Merkezi — " + (ekranAdi == "" ? "MIVODOR ONE" : ekranAdi);
		Width = 940;
		Height = 640;
		MinWidth = 640;
		MinHeight = 420;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		var ana = Application.Current.MainWindow;
		// The owner is set only to a visible main window that is not this window; otherwise there
		// is no owner, and CenterOwner has nothing to center on.
		Owner = ana is { IsVisible: true } && !ReferenceEquals(ana, this) ? ana : null;
		SetResourceReference(BackgroundProperty, "Zemin");
		FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
		_durum = Ui.Metin("", 12, "Metin3", sar: true);

		// Her tuşta bir sorgu gitmesin diye arama 350 ms bekletilir.
		Ui.AutomationAdi(_ara, "Yardımda ara");
		var zam = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
		// The timer is stopped before loading, so one pause in typing gives one Yukle rather than
		// one every 350 ms.
		zam.Tick += async (_, _) => { zam.Stop(); await Yukle(); };
		_ara.TextChanged += (_, _) =>
		{
			// Stop followed by Start restarts the countdown: four quick keystrokes give a single
			// load, 350 ms after the last one.
			zam.Stop();
			zam.Start();
		};

		var ust = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
		ust.Children.Add(Ui.Metin("Size nasıl yardımcı olabiliriz?", 18, "Metin", FontWeights.SemiBold));
		ust.Children.Add(Ui.Bosluk(8));
		ust.Children.Add(Ui.IpucluKutu(_ara, "Sorunuzu yazın: personel nasıl eklenir, rezervasyon nasıl iptal edilir…"));
		ust.Children.Add(Ui.Bosluk(4));
		ust.Children.Add(_durum);

		var govde = new Grid { Margin = new Thickness(20, 4, 20, 8) };
		govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
		govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
		govde.ColumnDefinitions.Add(new ColumnDefinition());
		_sol = new ScrollViewer { Content = _liste, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		_sag = new ScrollViewer { Content = _okuma, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

		govde.Children.Add(Ui.Kart(_sol, 10));
		var kart = Ui.Kart(_sag, 20);
		Grid.SetColumn(kart, 2);
		govde.Children.Add(kart);

		// Sorun hiçbir rehberde çıkmadıysa destek talebi açılır; program sürümü ve ekran adı eşlik eder.
		var eylemler = Ui.Yatay(
			Ui.Dugme("Destek talebi oluştur", () => Tarayici(_y.DestekAdresi(_ekranAdi, Uygulama.Surum, "")),
				ipucu: "Mevcut MIVODOR destek sistemi; günlük ya da firma verisi gönderilmez"),
			new Border { Width = 8 },
			Ui.Dugme("Yardım Merkezi'ni tarayıcıda aç", () => Tarayici(_y.TamAdres("yardim")), stil: "HayaletDugme"));
		eylemler.Margin = new Thickness(20, 0, 20, 16);

		var kok = new DockPanel();
		DockPanel.SetDock(ust, Dock.Top);
		kok.Children.Add(ust);
		DockPanel.SetDock(eylemler, Dock.Bottom);
		kok.Children.Add(eylemler);
		// Added last with no dock, so the body fills the space left between the top area and the
		// bottom buttons.
		kok.Children.Add(govde);
		Content = kok;

		PreviewKeyDown += (_, e) =>
		{
			if (e.Key == Key.Escape) Close();
		};
		Loaded += async (_, _) =>
		{
			_ara.Focus();
			// At load the box is empty, so the first Yukle shows the guides for the screen key.
			await Yukle();
		};
		Closed += (_, _) =>
		{
			_cts?.Cancel();
			if (ReferenceEquals(_acik, this)) _acik = null;
		};
	}

	private async Task Yukle()
	{
		// Cancels any earlier load before starting this one, so only the newest query may fill the
		// list.
		_cts?.Cancel();
		_cts = new CancellationTokenSource();
		var ct = _cts.Token;
		// Two or more characters after trimming start a search; a blank query or a single
		// character shows the screen's guides.
		var q = _ara.Text.Trim();
		_durum.Text = "Yükleniyor…";
		YardimSonuc sonuc;
		try
		{
			sonuc = q.Length >= 2 ? await _y.Ara(q, ct) : await _y.Ekran(_ekran, ct);
		}
		catch (OperationCanceledException) { return; }
		// A superseded call that finishes without throwing is still dropped here, before it
		// touches the list.
		if (ct.IsCancellationRequested) return;

		// The old list stays on screen while loading and is cleared only once the new result is in
		// hand.
		_liste.Children.Clear();
		var baslik = q.Length >= 2 ? $"“{q}” için sonuçlar" : (_ekranAdi == "" ? "Bu ekranla ilgili rehberler" : $"{_ekranAdi} rehberleri");
		_liste.Children.Add(Ui.Metin(baslik, 12, "Metin3", FontWeights.SemiBold));
		_liste.Children.Add(Ui.Bosluk(6));
		foreach (var m in sonuc.Makaleler)
		{
			var satir = new StackPanel();
			satir.Children.Add(Ui.Metin(m.Baslik, 13.5, "Metin", FontWeights.SemiBold));
			if (m.Ozet != "") satir.Children.Add(Ui.Metin(m.Ozet, 12, "Metin2", sar: true));
			var dugme = new Button
			{
				Content = satir,
				HorizontalContentAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(0, 0, 0, 6),
				Padding = new Thickness(10, 8, 10, 8),
			};
			dugme.SetResourceReference(StyleProperty, "HayaletDugme");
			var mm = m;
			dugme.Click += (_, _) => Goster(mm);
			_liste.Children.Add(dugme);
		}

		if (sonuc.Makaleler.Count == 0)
		{
			_liste.Children.Add(Ui.Metin(q.Length >= 2
					? "Bu arama için rehber bulunamadı. Farklı kelimelerle deneyin ya da destek talebi oluşturun."
					: "Bu ekran için henüz rehber yok. Yukarıdan arayabilirsiniz.",
				12.5, "Metin2", sar: true));
			// The reading pane is also cleared, so a guide from an earlier query does not stay
			// open beside an empty result.
			_okuma.Children.Clear();
		}
		else
		{
			// The first guide in the result opens on its own.
			Goster(sonuc.Makaleler[0]);
		}
		// The status line is filled only for offline results, with a different text depending on
		// whether any guides came back.
		_durum.Text = sonuc.Cevrimdisi
			? (sonuc.Makaleler.Count > 0 ? "İnternet bağlantısı yok — daha önce açılmış rehberler gösteriliyor." : "İnternet bağlantısı yok ve bu konu daha önce açılmamış.")
			: "";
	}

	private void Goster(YardimMakale m)
	{
		_okuma.Children.Clear();
		_okuma.Children.Add(Ui.Metin(m.Kategori, 11.5, "Metin3", sar: true));
		_okuma.Children.Add(Ui.Metin(m.Baslik, 20, "Metin", FontWeights.SemiBold));
		// A zero or negative value hides the update line.
		if (m.Guncelleme > 0)
		{
			// Values above 100,000,000,000 are read as Unix milliseconds, and smaller ones as
			// seconds times 1000. For example, 1,700,000,000 seconds becomes 1,700,000,000,000 ms.
			var t = DateTimeOffset.FromUnixTimeMilliseconds(m.Guncelleme > 100_000_000_000 ? m.Guncelleme : m.Guncelleme * 1000).LocalDateTime;
			_okuma.Children.Add(Ui.Metin("Son güncelleme: " + t.ToString("d MMMM yyyy", new CultureInfo("tr-TR")), 11.5, "Metin3"));
		}
		_okuma.Children.Add(Ui.Bosluk(10));

		// Bloklar splits the body into blocks, and Tur picks the layout for each block.
		foreach (var b in YardimIstemcisi.Bloklar(m.Govde))
		{
			switch (b.Tur)
			{
				case "Baslik":
					_okuma.Children.Add(Ui.Bosluk(6));
					_okuma.Children.Add(Ui.Metin(Temiz(b.Metin), 15, "Metin", FontWeights.SemiBold));
					_okuma.Children.Add(Ui.Bosluk(4));
					break;
				case "Madde":
				{
					var satir = new Grid { Margin = new Thickness(4, 2, 0, 2) };
					satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
					satir.ColumnDefinitions.Add(new ColumnDefinition());
					// The item number sits in a 26-pixel column, and the wrapped text takes the
					// rest.
					satir.Children.Add(Ui.Metin(b.No, 13, "Metin3"));
					var metin = Ui.Metin(Temiz(b.Metin), 13, "Metin", sar: true);
					Grid.SetColumn(metin, 1);
					satir.Children.Add(metin);
					_okuma.Children.Add(satir);
					break;
				}
				case "Not":
				{
					var kutu = new Border
					{
						BorderThickness = new Thickness(3, 0, 0, 0),
						Padding = new Thickness(12, 6, 8, 6),
						Margin = new Thickness(0, 6, 0, 6),
						Child = Ui.Metin(Temiz(b.Metin), 12.5, "Metin2", sar: true),
					};
					kutu.SetResourceReference(Border.BorderBrushProperty, "Vurgu");
					_okuma.Children.Add(kutu);
					break;
				}
				// Any other Tur value, including unknown ones, is shown as a plain paragraph.
				default:
					_okuma.Children.Add(Ui.Metin(Temiz(b.Metin), 13, "Metin", sar: true));
					_okuma.Children.Add(Ui.Bosluk(6));
					break;
			}
		}

		_okuma.Children.Add(Ui.Bosluk(12));
		_okuma.Children.Add(Ui.Dugme("Bu rehberi tarayıcıda aç", () => Tarayici(_y.TamAdres(m.Url)), stil: "HayaletDugme"));
		// Scrolls back up, since the pane may still be scrolled down from the previous guide.
		_sag.ScrollToTop();
	}

	/// <summary>
	/// Removes only "**" and backticks; any other markup stays as literal text.
	/// </summary>
	private static string Temiz(string s) => s.Replace("**", "").Replace("`", "");

	private static void Tarayici(string url)
	{
		if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
		    !url.StartsWith("http://127.0.0.1", StringComparison.Ordinal)) return;
		// UseShellExecute lets the system open the address in the default browser; any exception
		// is swallowed.
		try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
		catch { /* tarayıcı açılmıyorsa uygulama çalışmayı sürdürür */ }
	}
}
