/*
 * Opens a side panel that computes an area or volume from up to three measurements, a count and an
 * optional unit price, using the formulas and arithmetic of OlcuHesap. Each change on the form
 * recomputes the result, and the last successful result is kept in a local variable. If a transfer
 * callback is given, a button passes the total and its unit to it and closes the panel; otherwise
 * only a close button is shown.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Ölçü hesabı (m² / m³) — bkz. <see cref="OlcuHesap"/>. Sonucu formdaki
/// bir alana (ör. teklif kaleminin miktarına) aktarılabilir. Hesaplama İŞ
/// YAPMAZ; değer döner.
/// </summary>
public static class OlcuHesaplayici
{
    /// <summary>Ölçü hesaplama panelini açar. <paramref name="aktar"/>
    /// verilirse "Sonucu aktar" düğmesi çıkar (miktar + birim).</summary>
    public static void Ac(Sayfa s, Action<decimal, string>? aktar, bool ornek = false)
    {
        // Options are built with the list index as their value, so the selected value indexes
        // straight back into this list.
        var formuller = OlcuHesap.Formuller;
        var f = new Form()
            .Secim("formul", "Hesap", formuller.Select((x, i) => new Secenek(i, x.Ad)).ToList(), 0, true, true)
            .Metin("a", "Uzunluk", "", false, "ör. 2,50 m · 250 cm · 2500 mm")
            .Metin("b", "Genişlik", "", false)
            .Metin("c", "Yükseklik / kalınlık", "", false, "m³ için")
            .Miktar("adet", "Adet", 1, false)
            .Para("fiyat", "Birim fiyat (isteğe bağlı)", null, false, "TL");
        var sonuc = Ui.Metin("", 15, "Metin", System.Windows.FontWeights.SemiBold, true);
        var detay = Ui.Metin("", 12.5, "Metin2", null, true);
        OlcuSonuc? son = null;

        void Hesapla()
        {
            try
            {
                var fo = formuller[f.Secili<int>("formul")];
                // Only as many measurement fields are read as the formula has inputs: with two
                // inputs, "a" and "b" are used and "c" is ignored; text without a unit is read as
                // metres.
                var olc = new[] { "a", "b", "c" }.Take(fo.Girdiler.Length)
                    .Select(k => OlcuHesap.Metre(f.Metin(k), "m")).ToList();
                // An empty count counts as 1 and an empty price as 0.
                son = OlcuHesap.Hesapla(fo, olc, f.MiktarBos("adet") ?? 1m, f.ParaBos("fiyat") ?? 0);
                // The amount is appended only when the total is above zero, so it stays hidden
                // when no price is entered.
                sonuc.Text = Miktar.Yaz(son.Toplam) + " " + son.Birim
                    + (son.ToplamTutarKurus > 0 ? "   ·   " + Para.Yaz(son.ToplamTutarKurus) : "");
                detay.Text = son.Aciklama;
                f.HatalariTemizle();
            }
            catch (IsKuraliHatasi) { son = null; sonuc.Text = "—"; detay.Text = "Ölçüleri yazın."; }
        }

        f.Degisti += Hesapla;
        var govde = Ui.Dikey(f.Ciz(2), Ui.Kart(Ui.Dikey(Ui.Metin("Sonuç", 12, "Metin3", null, true), sonuc, detay), 14));

        void Aktar()
        {
            if (son is null) throw new IsKuraliHatasi("Önce hesaplayın.");
            // aktar cannot be null here, because the button that calls Aktar is added only when
            // aktar is given.
            aktar!((decimal)son.Toplam, son.Birim);
            s.PanelKapat();
        }

        var dugmeler = new List<System.Windows.Controls.Button>();
        if (aktar is not null) dugmeler.Add(Ui.Dugme("Sonucu aktar", Aktar, "BirincilDugme"));
        dugmeler.Add(Ui.Dugme("Kapat", s.PanelKapat));
        s.PanelGenislik = 520;
        s.PanelAc("Ölçü hesaplama (m² / m³)", govde, dugmeler.ToArray());
        if (ornek) { f.MetinYaz("a", "2,40"); f.MetinYaz("b", "120 cm"); f.MetinYaz("adet", "6"); f.MetinYaz("fiyat", "850,00"); }
        // Runs once at opening so the result area is filled, whether or not sample values were
        // written.
        Hesapla();
    }
}
