/*
 * Shows project time entries one week at a time, and lets users delete unbilled entries and add
 * new ones. Kur sets the week's Monday in _bas, turns opening a row into a delete prompt, and
 * builds the buttons that move _bas by a week. Each button then calls Yenile. Yenile reads the
 * seven days starting at _bas, writes the totals into the header text and fills the table. Formu
 * is static and takes the host page, so other pages can open the same entry form with a project
 * already chosen.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;

using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Zaman kaydı. Personel kendi saatini girer; yönetici bütün kayıtları görür.</summary>
public sealed class ZamanSayfasi : Sayfa
{
    /// <summary>
    /// Each access builds a new service on the current Db and O, so no instance is kept between
    /// calls.
    /// </summary>
    private ProjeServisi S => new(Db, O);
    private readonly Tablo _t = Tablo();
    private readonly TextBlock _hafta = Ui.Metin("", 12);

    /// <summary>Haftanın başlangıcı (Pazartesi). Görünüm haftalıktır.</summary>
    private DateOnly _bas;

    public ZamanSayfasi() : base("Zaman kaydı", "Projelere çalışılan saatler. Herkes kendi saatini girer; yönetici bütün kayıtları görür. Faturalanmış saat değiştirilemez.")
    {
    }

    /// <summary>
    /// The billing column shows "Faturalandı" once a document id is set, otherwise "Bekliyor" if
    /// the entry is billable, otherwise a dash.
    /// </summary>
    internal static Tablo Tablo() => new Tablo()
        .Kolon<ZamanSatir>("Tarih", x => x.Kayit.Tarih, KolonTuru.Tarih, 1, null)
        .Kolon<ZamanSatir>("Kişi", x => x.Kisi)
        .Kolon<ZamanSatir>("Proje", x => x.Proje, genislik: 1.8)
        .Kolon<ZamanSatir>("Aşama", x => x.Asama)
        .Kolon<ZamanSatir>("Süre", x => ProjeServisi.Saat(x.Kayit.Dakika))
        .Kolon<ZamanSatir>("Açıklama", x => x.Kayit.Aciklama, genislik: 2)
        .Kolon<ZamanSatir>("Fatura", x => x.Kayit.BelgeId is not null ? "Faturalandı" : x.Kayit.Faturalanir ? "Bekliyor" : "—", KolonTuru.Rozet);

    protected override void Kur()
    {
        // (DayOfWeek + 6) % 7 counts the days since Monday. For Wednesday (3) it gives 9 % 7 = 2,
        // so two days are subtracted. For Sunday (0) it gives 6, so the week still starts on the
        // Monday before.
        _bas = Bugun.AddDays(-((int)Bugun.DayOfWeek + 6) % 7);

        _t.Acildi += o =>
        {
            var z = ((ZamanSatir)o).Kayit;
            // A billed entry is left unchanged without any message, so the billed hours stay as
            // invoiced.
            if (z.BelgeId is not null) return;     // kesilmiş saat değiştirilmez
            if (!Ui.Onayla("Kaydı sil", $"{Tarih.Yaz(z.Tarih)} · {ProjeServisi.Saat(z.Dakika)} silinsin mi?", "Sil", true)) return;
            S.ZamanSil(z.Id);
            Yenile();
        };

        // The add button appears if the user can either enter time or manage projects.
        if (Yazabilir("proje", "zaman.gir") || Yazabilir("proje", "proje.yonet"))
            Eylem("+ Saat", () => Formu(this), "BirincilDugme");

        var geri = Ui.Dugme("◀", () => { _bas = _bas.AddDays(-7); Yenile(); }, stil: "HayaletDugme");
        var bu = Ui.Dugme("Bu hafta", () => { _bas = Bugun.AddDays(-((int)Bugun.DayOfWeek + 6) % 7); Yenile(); }, stil: "HayaletDugme");
        var ileri = Ui.Dugme("▶", () => { _bas = _bas.AddDays(7); Yenile(); }, stil: "HayaletDugme");
        var nav = Ui.Yatay(geri, bu, ileri);
        _hafta.Margin = new Thickness(12, 0, 0, 0);
        _hafta.VerticalAlignment = VerticalAlignment.Center;
        nav.Children.Add(_hafta);

        Icerik(ListeDuzeni(_t, nav));
    }

    public override void Yenile()
    {
        // The range covers Monday through Sunday, because _bas + 6 is the last day included.
        var kayitlar = S.Kayitlar(null, null, _bas, _bas.AddDays(6));
        var benim = kayitlar.Where(x => x.Kayit.KullaniciId == O.Kullanici.Id).Sum(x => x.Kayit.Dakika);
        // The everyone total is appended only when the week holds at least one entry from another
        // user.
        _hafta.Text = $"{Tarih.Yaz(_bas)} – {Tarih.Yaz(_bas.AddDays(6))} · benim toplamım {ProjeServisi.Saat(benim)}"
            + (kayitlar.Any(x => x.Kayit.KullaniciId != O.Kullanici.Id) ? $" · herkes {ProjeServisi.Saat(kayitlar.Sum(x => x.Kayit.Dakika))}" : "");
        _t.Doldur(kayitlar);
    }

    public override void Yeni() => Formu(this);

    internal static void Formu(Sayfa sayfa, int? projeId = null)
    {
        var s = new ProjeServisi(Db, O);
        var projeler = s.Projeler();
        if (projeler.Count == 0)
        {
            Ui.Onayla("Proje yok", "Ekibinde olduğunuz aktif proje yok.", "Tamam", false);
            return;
        }
        // The person picker needs the module to be open and the management permission to be
        // granted.
        var yon = O.ModulAcik("proje") && O.Var("proje.yonet");

        var f = new Form()
            .Secim("proje", "Proje", projeler.Select(x => new Secenek(x.Id, x.Kod + " " + x.Ad)), projeId ?? projeler[0].Id)
            .Tarih("tarih", "Tarih", Bugun)
            .Saat("sure", "Süre (ss:dd)", new TimeOnly(1, 0))
            .Metin("aciklama", "Yapılan iş")
            .Onay("fatura", "Faturalanır");
        if (yon)
        f.Secim("kisi", "Kişi (boş = ben)", Db.Kullanicilar.AsNoTracking().OrderBy(x => x.AdSoyad).Select(x => new Secenek(x.Id, x.AdSoyad)).ToList(),
                null, false, true);

        sayfa.FormPaneliAc("Saat gir", f, () =>
        {
            // An empty duration falls back to one hour. 01:30 gives 1 * 60 + 30 = 90 minutes.
            var sure = f.Saat("sure") ?? new TimeOnly(1, 0);
            s.ZamanEkle(new ZamanKaydi
            {
                ProjeId = f.SeciliId("proje")!.Value,
                Tarih = f.TarihZorunlu("tarih"),
                Dakika = sure.Hour * 60 + sure.Minute,
                Aciklama = f.Metin("aciklama"),
                Faturalanir = f.Onay("fatura"),
                KullaniciId = yon ? f.SeciliId("kisi") ?? 0 : 0,
            });
            Bildirim.Goster("Saat kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }
}
