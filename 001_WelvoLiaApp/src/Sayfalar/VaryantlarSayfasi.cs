/*
 * Lists variant groups in a table and opens a colour-by-size stock matrix in a side panel when a
 * row is opened. One form both creates a new group and extends an existing one. With no group it
 * asks for name, category, unit, prices and VAT. With a group it asks only for colours and sizes
 * and copies unit, prices and VAT from one product already in that group. Creating and adding are
 * offered only when the "perakende"/"varyant.yonet" write check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Varyantlı ürün (renk×beden): her renk+beden ayrı Urun olarak aynı varyant grubuna bağlanır.
/// Matris: renk×beden net stok tablosu + stok raporu (PerakendeServisi.VaryantOlustur/Matris).
/// </summary>
public sealed class VaryantlarSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    public VaryantlarSayfasi() : base("Varyantlar (renk / beden)", "Her renk × beden ayrı stok ürünüdür; matris stokları gösterir. Barkod ürün kartından girilir.") { }
    /// <summary>
    /// A new service is built on every access from the page's Db and O, so no service state carries
    /// over between calls.
    /// </summary>
    private PerakendeServisi S => new(Db, O);

    protected override void Kur()
    {
        _t.Kolon<VaryantGrup>("Kod", x => x.Kod, KolonTuru.Metin, 0.7).Kolon<VaryantGrup>("Ürün", x => x.Ad, KolonTuru.Metin, 2).Kolon<VaryantGrup>("Kategori", x => x.Kategori, KolonTuru.Metin, 1);
        _t.Acildi += o => Ac((VaryantGrup)o);
        if (Yazabilir("perakende", "varyant.yonet"))
            Eylem("+ Varyantlı ürün", () => Formu(null));
        DisaAktarEylemleri(() => S.VaryantStokRaporu()); Icerik(ListeDuzeni(_t));
    }
    public override void Yenile() => _t.Doldur(S.VaryantGruplari());
    public override void Yeni() { if (Yazabilir("perakende", "varyant.yonet")) Formu(null); }

    private void Formu(VaryantGrup g)
    {
        var f = new Form();
        if (g is null) f.Metin("ad", "Ürün adı", "", true).Metin("kat", "Kategori");
        f.Metin("renk", "Renkler (virgülle)", "", false, "Siyah, Beyaz, Lacivert").Metin("beden", "Bedenler (virgülle)", "", false, "S, M, L, XL ya da 36, 38, 40");
        // These pricing fields exist only for a new group; when extending, the values come from a
        // sample product of the group instead.
        if (g is null) f.Metin("birim", "Birim", "adet", true).Para("satis", "Satış fiyatı (KDV dahil)", null, true).Para("alis", "Alış fiyatı").Sayi("kdv", "KDV %", 20, true);
        FormPaneli(g is null ? "Varyantlı ürün" : g.Ad + " · varyant ekle", f, () =>
        {
            Urun ord = null;
            if (g is not null)
            {
                // Takes any one product of the group as the pricing template; if the group has no
                // products yet, ord stays null and the form values are used.
                var ornek = Db.UrunVaryantlari.AsNoTracking().Where(x => x.GrupId == g.Id).Select(x => x.UrunId).FirstOrDefault();
                ord = ornek > 0 ? Db.Urunler.AsNoTracking().First(x => x.Id == ornek) : null;
            }
            // VAT falls back to 20 when neither the template nor the form supplies one.
            Bildirim.Goster($"{S.VaryantOlustur(g?.Ad ?? f.Metin("ad"), g?.Kategori ?? f.Metin("kat"), Liste(f.Metin("renk")), Liste(f.Metin("beden")), ord?.Birim ?? f.Metin("birim"), ord?.SatisFiyatKurus ?? f.Para("satis"), ord?.AlisFiyatKurus ?? f.Para("alis"), ord?.KdvOran ?? f.Sayi("kdv") ?? 20, g?.Id).Kod} · varyantlar oluşturuldu.", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Ac(VaryantGrup g)
    {
        var m = S.Matris(g.Id);
        var gr = new Grid();
        gr.ColumnDefinitions.Add(new() { Width = new GridLength(110) });
        foreach (var _ in m.Bedenler) gr.ColumnDefinitions.Add(new() { Width = new GridLength(70) });
        // One extra row holds the size header, so three colours give four rows.
        for (var r = 0; r <= m.Renkler.Count; r++) gr.RowDefinitions.Add(new() { Height = new GridLength(28) });
        void Ekle(UIElement e, int r, int c) { Grid.SetRow(e, r); Grid.SetColumn(e, c); gr.Children.Add(e); }
        // Column 0 is kept for colour names, so sizes start at column 1; an empty size is shown as
        // a dash.
        for (var i = 0; i < m.Bedenler.Count; i++) Ekle(Ui.Metin(m.Bedenler[i] == "" ? "—" : m.Bedenler[i], 12, "Metin3", FontWeights.SemiBold, true), 0, i + 1);
        for (var r = 0; r < m.Renkler.Count; r++)
        {
            Ekle(Ui.Metin(m.Renkler[r] == "" ? "—" : m.Renkler[r], 12.5, "Metin", FontWeights.SemiBold, true), r + 1, 0);
            // Combinations with no cell show a dot, and stock at or below zero is drawn with the
            // "Hata" style.
            for (var c = 0; c < m.Bedenler.Count; c++)
                Ekle(Ui.Metin(m.Hucre.TryGetValue((m.Renkler[r], m.Bedenler[c]), out var h) ? $"{h.Item2:0.##}" : "·", 13, h.Item2 <= 0 ? "Hata" : "Metin", null, true), r + 1, c + 1);
        }
        var eylemler = Yazabilir("perakende", "varyant.yonet") ? new[] { Ui.Dugme("+ Renk / beden", () => Formu(g)) } : Array.Empty<Button>();
        // Width grows 75 per size column and is capped at 900: four sizes give 460, ten would give
        // 910 and are clamped.
        PanelGenislik = Math.Min(900, 160 + 75 * m.Bedenler.Count);
        PanelAc(g.Ad + " · stok matrisi", new ScrollViewer { Content = gr, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto }, eylemler);
    }

    /// <summary>
    /// Splits on commas, trims each part and drops empty ones, so "S, ,M," becomes ["S","M"].
    /// </summary>
    internal static List<string> Liste(string s) => s.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
}
