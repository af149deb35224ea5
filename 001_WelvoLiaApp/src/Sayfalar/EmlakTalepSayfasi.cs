/*
 * Lists open customer property requests in a table, each row showing the customer's name and how
 * many portfolio listings match it. Yenile reloads a customer-name map and per-request match
 * counts, which the column lambdas read, then fills the table. Opening a row builds a detail panel
 * listing the matching portfolio entries with their scores. Formu creates or edits a request and
 * reports the match count after saving. The new-request action and the edit button appear only
 * when the user has the emlak write permission.
 */
using System.Windows;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>Emlak — müşteri talepleri ("şu özellikte ev/arsa bakıyorum")</summary>
public sealed class EmlakTalepSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    /// <summary>
    /// Maps customer id to name and is replaced on each Yenile; a row whose customer is absent
    /// shows an empty name.
    /// </summary>
    private Dictionary<int, string> _c = new();
    /// <summary>
    /// Maps request Id to its number of matching listings, built in Yenile by grouping all matches;
    /// a request with no match is absent and shows 0.
    /// </summary>
    private Dictionary<int, int> _say = new();

    public EmlakTalepSayfasi() : base("Müşteri talepleri", "Alıcı ve kiracı talepleri (tür, bölge, fiyat aralığı, m², oda). Her talebin portföyle eşleşmesi puanla gösterilir.") { }

    /// <summary>
    /// Builds a new service on every read, so each use gets a fresh instance over the same Db and
    /// O.
    /// </summary>
    private EmlakServisi S => new(Db, O);
    private bool EYaz => Yazabilir("emlak", "emlak.yaz");

    protected override void Kur()
    {
        _t.Kolon<EmlakTalep>("No", t => t.No, genislik: .7)
          .Kolon<EmlakTalep>("Müşteri", t => _c.GetValueOrDefault(t.CariId, ""), genislik: 1.4)
          .Kolon<EmlakTalep>("İlan", t => EmlakServisi.IlanAd(t.Ilan), KolonTuru.Rozet)
          .Kolon<EmlakTalep>("Tür", t => t.Turler == "" ? "hepsi" : t.Turler)
          .Kolon<EmlakTalep>("Bölge", t => t.Bolgeler == "" ? "hepsi" : t.Bolgeler, genislik: 1.4)
          .Kolon<EmlakTalep>("En çok", t => t.EnCokKurus, KolonTuru.Para)
          .Kolon<EmlakTalep>("Eşleşen", t => _say.GetValueOrDefault(t.Id), KolonTuru.Sayi)
          .Kolon<EmlakTalep>("Durum", t => EmlakServisi.TalepAd(t.Durum), KolonTuru.Rozet);
        _t.Acildi += o => Ac((EmlakTalep)o);

        if (EYaz) Eylem("+ Talep", () => Formu(new EmlakTalep()));
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile()
    {
        var s = S;
        // Both maps must be filled before Doldur, because the Müşteri and Eşleşen columns read
        // them while rendering.
        _c = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        _say = s.Eslesmeler().GroupBy(x => x.Talep.Id).ToDictionary(x => x.Key, x => x.Count());
        _t.Doldur(s.Talepler(acik: true));
    }

    public override void Yeni()
    {
        if (EYaz) Formu(new EmlakTalep());
    }

    private void Formu(EmlakTalep t)
    {
        var f = new Form()
            .Secim("cari", "Müşteri", HizmetOrtak.Cariler(), t.CariId == 0 ? null : t.CariId, true, true, "", true)
            .Secim("ilan", "Aradığı", new[]
            {
                new Secenek(IlanTuru.Satilik, EmlakServisi.IlanAd(IlanTuru.Satilik)),
                new Secenek(IlanTuru.Kiralik, EmlakServisi.IlanAd(IlanTuru.Kiralik)),
            }, t.Ilan)
            .CokluSecim("tur", "Mülk türü (boş = hepsi)", EmlakServisi.Turler.Select(x => new Secenek(x, x)),
                t.Turler.Split(',', StringSplitOptions.RemoveEmptyEntries))
            .Metin("bolge", "Bölgeler (ilçe / mahalle, virgülle)", t.Bolgeler)
            .Para("enaz", "En az fiyat", t.EnAzKurus, zorunlu: false)
            .Para("encok", "En çok fiyat", t.EnCokKurus, zorunlu: false)
            .Miktar("m2", "En az m²", t.EnAzM2, zorunlu: false)
            .Metin("oda", "Oda (virgülle, ör. 2+1, 3+1)", t.Odalar)
            .Secim("durum", "Durum", new[]
            {
                new Secenek(EmlakTalepDurumu.Acik, EmlakServisi.TalepAd(EmlakTalepDurumu.Acik)),
                new Secenek(EmlakTalepDurumu.Kapandi, EmlakServisi.TalepAd(EmlakTalepDurumu.Kapandi)),
                new Secenek(EmlakTalepDurumu.Vazgecti, EmlakServisi.TalepAd(EmlakTalepDurumu.Vazgecti)),
            }, t.Durum)
            .CokSatir("not", "Not", t.Not);

        FormPaneli(t.Id == 0 ? "Yeni talep" : t.No, f, () =>
        {
            var s = S;
            var kayit = new EmlakTalep
            {
                Id = t.Id,
                CariId = f.SeciliId("cari")!.Value,
                Ilan = f.Secili<IlanTuru>("ilan"),
                Turler = string.Join(",", f.CokluSecili("tur").Cast<string>()),
                Bolgeler = f.Metin("bolge"),
                EnAzKurus = f.ParaBos("enaz"),
                EnCokKurus = f.ParaBos("encok"),
                EnAzM2 = f.MiktarBos("m2"),
                Odalar = f.Metin("oda"),
                Durum = f.Secili<EmlakTalepDurumu>("durum"),
                Not = f.Metin("not"),
            };
            var kayitli = s.TalepKaydet(kayit);
            // Counts matches using the saved record's Id, which for a new request is the one
            // TalepKaydet assigned.
            var n = S.Eslesmeler(talepId: kayitli.Id).Count;
            Bildirim.Goster($"{kayitli.No} kaydedildi · {n} portföy eşleşiyor", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Ac(EmlakTalep t)
    {
        var alt = Ui.Dikey(
            Ui.Metin(_c.GetValueOrDefault(t.CariId) + " · " + EmlakServisi.IlanAd(t.Ilan), 14, "Metin", FontWeights.SemiBold),
            Ui.Metin($"Tür: {(t.Turler == "" ? "hepsi" : t.Turler)} · bölge: {(t.Bolgeler == "" ? "hepsi" : t.Bolgeler)} · oda: {(t.Odalar == "" ? "hepsi" : t.Odalar)}" +
                     (t.EnAzM2 is { } m ? $" · en az {m:0.##} m²" : "") +
                     $" · fiyat {(t.EnAzKurus is { } a ? Para.Yaz(a) : "—")} – {(t.EnCokKurus is { } c ? Para.Yaz(c) : "—")}", 12.5, "Metin2"),
            Ui.Metin("EŞLEŞEN PORTFÖY", 11, "Metin3", FontWeights.SemiBold));

        var eslesen = S.Eslesmeler(talepId: t.Id);
        // The Ui.Dikey result is cast to StackPanel so each match can be appended as its own line,
        // listing any unmet criteria after its score.
        foreach (var e in eslesen)
            ((System.Windows.Controls.StackPanel)alt).Children.Add(Ui.Metin(
                $"{e.Portfoy.No} {e.Portfoy.Baslik} · {Para.Yaz(e.Portfoy.FiyatKurus)} · puan {e.Puan}" +
                (e.Uymayan.Count > 0 ? " · uymayan: " + string.Join(", ", e.Uymayan) : ""), 12.5, "Metin2"));
        if (eslesen.Count == 0)
            ((System.Windows.Controls.StackPanel)alt).Children.Add(Ui.Metin("Eşleşen portföy yok.", 12, "Metin3"));

        PanelGenislik = 620;
        PanelAc(t.No, new System.Windows.Controls.ScrollViewer { Content = alt, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto },
            dugmeler: EYaz ? [Ui.Dugme("Düzenle", () => Formu(t))] : []);
    }
}
