/*
 * Lists stored personal documents in a table filtered by a search box, adds a new one from a
 * chosen file, and opens a side panel to save a copy or delete it. Kur builds the columns and
 * wires the table's open event, the search box and, with write permission, the add action. Yenile
 * reloads the rows through the service with the trimmed search text. Ekle checks the file size
 * before showing the form and reads the file bytes only when the form is saved. Ac fetches a
 * document's bytes only when the user saves a copy.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.Win32;

namespace WelvoLia.App.Sayfalar;

public sealed class KsBelgeSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly TextBox _ara = new() { MinWidth = 220 };
    public KsBelgeSayfasi() : base("Belge kasası", "Garanti belgesi, sigorta poliçesi, sözleşme, makbuz… PDF / görsel / Office dosyası (en çok 20 MB). Firma şifreleme anahtarı varsa şifreli saklanır. Bitiş tarihi olan belgeler hatırlatılır.") { }

    /// <summary>
    /// Re-evaluated through Ks.S(Db, O) on every use rather than held in a field.
    /// </summary>
    private KisiselServisi S => Ks.S(Db, O);
    /// <summary>
    /// One permission check gates both the add action in Kur and the delete button in Ac.
    /// </summary>
    private bool BYaz => Yazabilir("kisisel", "kisisel.belge");

    protected override void Kur()
    {
        _t.Kolon<KsBelge>("Belge", x => x.Ad, genislik: 1.5);
        _t.Kolon<KsBelge>("Kategori", x => x.Kategori);
        _t.Kolon<KsBelge>("Etiketler", x => x.Etiketler);
        // The end date is highlighted when it falls within HatirlatGun days of today or has
        // already passed: with today 1 June and HatirlatGun 30, an end date of 25 June is on or
        // before 1 July, so it is coloured.
        _t.Kolon<KsBelge>("Bitiş", x => x.BitisTarihi is { } d ? Tarih.Yaz(d) : "—",
            renk: x => x.BitisTarihi is { } d && d <= O.Saat.Bugun.AddDays(x.HatirlatGun) ? "#33E8B339" : null);
        _t.Kolon<KsBelge>("Dosya", x => x.DosyaAd);
        // Shown in whole kilobytes with no decimals, so a 1 500-byte file reads as 1 KB.
        _t.Kolon<KsBelge>("Boyut", x => $"{x.Boyut / 1024:N0} KB");
        _t.Kolon<KsBelge>("Şifreli", x => x.Sifreli ? "Evet" : "Hayır", KolonTuru.Rozet);
        _t.Acildi += o => Ac((KsBelge)o);
        _ara.TextChanged += (_, _) => Yenile();
        if (BYaz) Eylem("+ Belge ekle", Ekle, "BirincilDugme");
        Icerik(ListeDuzeni(_t, _ara));
    }

    public override void Yenile() => _t.Doldur(S.Belgeler(_ara.Text.Trim(), ""));

    private void Ekle()
    {
        var d = new OpenFileDialog { Filter = "Belgeler|*.pdf;*.png;*.jpg;*.jpeg;*.docx;*.xlsx" };
        if (d.ShowDialog() != true) return;
        var fi = new FileInfo(d.FileName);
        // The size limit is checked before the form opens, so an oversized file is rejected
        // without asking for its details.
        if (fi.Length > KisiselServisi.EnBuyukBelgeBayt) { Bildirim.Goster("Dosya 20 MB'den büyük.", BildirimTuru.Uyari); return; }
        var f = new Form()
            .Metin("ad", "Belge adı", Path.GetFileNameWithoutExtension(fi.Name), zorunlu: true)
            .Metin("kat", "Kategori", "", ipucu: "Garanti, sigorta, sözleşme, kimlik dışı resmî belge…")
            .Metin("et", "Etiketler")
            .Tarih("bit", "Bitiş / yenileme tarihi")
            .Sayi("hg", "Kaç gün önce hatırlat", 30, false)
            .CokSatir("not", "Not");
        FormPaneli("Belge ekle · " + fi.Name, f, () =>
        {
            // The record returned by BelgeEkle decides, through its Sifreli flag, which message is
            // shown.
            var sifreli = S.BelgeEkle(new KsBelge
            {
                Ad = f.Metin("ad"), Kategori = f.Metin("kat"), Etiketler = f.Metin("et"),
                DosyaAd = fi.Name, BitisTarihi = f.Tarih("bit"), HatirlatGun = f.Sayi("hg") ?? 30, Not = f.Metin("not")
            }, File.ReadAllBytes(fi.FullName)).Sifreli;
            Bildirim.Goster(sifreli ? "Belge şifreli olarak kaydedildi." : "Belge kaydedildi (bu firmada şifreleme anahtarı yok).", BildirimTuru.Olumlu);
            return true;
        }, "Kaydet", Ui.Metin("Belge bu bilgisayardaki firma veritabanında saklanır; buluta ya da yapay zekâya izniniz olmadan gönderilmez.", 12, "Metin3"));
    }

    private void Ac(KsBelge b)
    {
        var g = Ui.Dikey(
            Ui.Metin(b.Ad, 14, "Metin", FontWeights.SemiBold),
            Ui.Metin($"{b.Kategori} · {b.DosyaAd} · {b.Boyut / 1024:N0} KB{(b.BitisTarihi is { } bitis ? " · bitiş " + Tarih.Yaz(bitis) : "")}"),
            Ui.Metin(b.Not));
        var secenekler = new List<Button>
        {
            Ui.Dugme("Kaydet…", () =>
            {
                var d = new SaveFileDialog { FileName = b.DosyaAd };
                if (d.ShowDialog() != true) return;
                File.WriteAllBytes(d.FileName, S.BelgeOku(b.Id));
                Bildirim.Goster("Belge kaydedildi.", BildirimTuru.Olumlu);
            }, "BirincilDugme")
        };
        if (BYaz)
            secenekler.Add(Ui.Dugme("Sil", () =>
            {
                // Deletion runs only after confirmation; the panel is then closed and the list
                // reloaded so the row disappears.
                if (Ui.Onayla("Belgeyi sil", "“" + b.Ad + "” kalıcı olarak silinsin mi? İşlem geçmişine yazılır.", "Sil", true))
                {
                    S.BelgeSil(b.Id);
                    PanelKapat();
                    Yenile();
                }
            }, "TehlikeDugme"));
        PanelAc("Belge", g, secenekler.ToArray());
    }
}
