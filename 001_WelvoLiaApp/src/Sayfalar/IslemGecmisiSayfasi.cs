/*
 * Shows the audit trail of record changes for a date range in a table. Kur sets the default range
 * and wires the pickers so each date change reloads through Yenile, which passes the dates and
 * search text to KullaniciServisi.IslemGecmisi. Opening a row shows a read-only side panel where
 * Guzel renders the stored before and after values, and the export actions reuse the same table.
 */
using System.Text.Json;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

public sealed class IslemGecmisiSayfasi : Sayfa
{
    private readonly Tablo _t;
    private readonly DatePicker _bas, _bit;

    public IslemGecmisiSayfasi() : base("İşlem geçmişi", "Kim, ne zaman, neyi değiştirdi (önceki ve sonraki değerler). Kayıtlar silinemez; gizli alanlar *** gösterilir.")
    {
        _t = new Tablo();
        _bas = new DatePicker { Width = 130 };
        _bit = new DatePicker { Width = 130 };
    }

    protected override void Kur()
    {
        // The defaults are set before the change handlers are attached, so these assignments do
        // not trigger reloads themselves.
        _bas.SelectedDate = DateTime.Today.AddDays(-30);
        _bit.SelectedDate = DateTime.Today;
        _bas.SelectedDateChanged += (_, _) => Yenile();
        _bit.SelectedDateChanged += (_, _) => Yenile();

        _t.Kolon<IslemKaydi>("Zaman", x => x.Zaman, KolonTuru.TarihSaat)
          .Kolon<IslemKaydi>("Kullanıcı", x => x.KullaniciAd)
          .Kolon<IslemKaydi>("İşlem", x => x.Islem)
          .Kolon<IslemKaydi>("Kayıt", x => x.Varlik + " #" + x.KayitId, genislik: 1.3)
          .Kolon<IslemKaydi>("Açıklama", x => x.Aciklama, genislik: 2.6);

        _t.Acildi += o =>
        {
            var k = (IslemKaydi)o;
            var form = new Form().SaltOkunur("Zaman", Tarih.Yaz(k.Zaman))
                .SaltOkunur("Kullanıcı", k.KullaniciAd)
                .SaltOkunur("İşlem", k.Islem)
                .SaltOkunur("Kayıt", k.Varlik + " #" + k.KayitId)
                .SaltOkunur("Açıklama", k.Aciklama, true)
                .SaltOkunur("Önceki", Guzel(k.Onceki), true)
                .SaltOkunur("Sonraki", Guzel(k.Sonraki), true);
            PanelGenislik = 640; PanelAc("İşlem ayrıntısı", form.Ciz());
        };
        DisaAktarEylemleri(k => _t.RaporTablosu("İşlem geçmişi", "", k), _t);

        Icerik(ListeDuzeni(_t, Ui.Metin("Tarih:"), _bas, _bit));
    }

    private static string Guzel(string j)
    {
        // An empty stored value shows a dash; invalid JSON, or JSON whose root is not an object,
        // falls into the catch and is shown as the raw text.
        if (j == "") return "—";
        try
        {
            using var d = JsonDocument.Parse(j);
            // Each top-level property becomes one line, so {"Ad":"Kalem","Adet":3} gives "Ad:
            // Kalem" and "Adet: 3".
            return string.Join("\n", d.RootElement.EnumerateObject().Select(p => $"{p.Name}: {p.Value}"));
        }
        catch { return j; }
    }

    public override void Yenile()
    {
        // A cleared picker passes null for that bound instead of a date.
        _t.Doldur(new KullaniciServisi(Db, O).IslemGecmisi(_bas.SelectedDate is { } a ? DateOnly.FromDateTime(a) : null,
                                                            _bit.SelectedDate is { } b ? DateOnly.FromDateTime(b) : null, AramaKutusu?.Text));
    }
}
