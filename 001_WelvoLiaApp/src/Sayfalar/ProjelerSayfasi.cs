/*
 * Lists customer projects with hours, budget use, unbilled amounts, revenue, cost and profit, and
 * opens a side panel per project for its team, phases and billing actions. Row data comes from the
 * project service's summaries, and opening a row routes through Ac. Every read and write goes
 * through ProjeServisi, which S builds fresh over the shared Db and O on each access. Permission
 * checks decide which buttons appear, and after a phase invoice the panel closes and the list
 * reloads so the totals change.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Projeler — ekip, aşama, faturalama.</summary>
public sealed class ProjelerSayfasi : Arayuz.Sayfa
{
    /// <summary>
    /// Yenile fills this table only with ProjeOzet rows, so the handlers below can cast each row to
    /// that type.
    /// </summary>
    private readonly Tablo _t = new();

    public ProjelerSayfasi() : base("Projeler", "Müşteri projeleri: ekip ve saat ücretleri, aşamalar, saat bütçesi, faturalanmamış saatler, maliyet ve kâr.") { }

    /// <summary>
    /// A new service is created on every access, so each save or billing callback gets its own
    /// instance.
    /// </summary>
    private ProjeServisi S => new(Db, O);
    /// <summary>
    /// Project-management write permission; it gates creating, editing, team and phase actions.
    /// </summary>
    private bool PYon => Yazabilir("proje", "proje.yonet");

    protected override void Kur()
    {
        // The budget column is tinted once use reaches 80 and more strongly at 100, so 85 gets the
        // lighter tint and 120 the stronger. Profit is tinted only when negative.
        _t.Kolon<ProjeOzet>("Kod", x => x.Proje.Kod, genislik: 0.7)
          .Kolon<ProjeOzet>("Proje", x => x.Proje.Ad, genislik: 1.8)
          .Kolon<ProjeOzet>("Müşteri", x => x.Cari, genislik: 1.4)
          .Kolon<ProjeOzet>("Durum", x => ProjeServisi.DurumAd(x.Proje.Durum), KolonTuru.Rozet)
          .Kolon<ProjeOzet>("Ücret", x => x.Proje.UcretTuru == ProjeUcretTuru.Sabit ? "Sabit" : "Saatlik")
          .Kolon<ProjeOzet>("Saat", x => ProjeServisi.Saat(x.ToplamDk))
          .Kolon<ProjeOzet>("Bütçe %", x => x.ButceSaatYuzde, KolonTuru.Sayi,
                            renk: x => x.ButceSaatYuzde is >= 100 ? "#33EF5F57" : x.ButceSaatYuzde is >= 80 ? "#33FFC83D" : null)
          .Kolon<ProjeOzet>("Faturalanmamış", x => x.Faturalanmamis, KolonTuru.Para)
          .Kolon<ProjeOzet>("Gelir", x => x.Gelir, KolonTuru.Para)
          .Kolon<ProjeOzet>("Maliyet", x => x.Maliyet, KolonTuru.Para)
          .Kolon<ProjeOzet>("Kâr", x => x.Kar, KolonTuru.Para, renk: x => x.Kar < 0 ? "#33EF5F57" : null);
        // A double-clicked or opened row shows that project's detail panel.
        _t.Acildi += o => Ac(((ProjeOzet)o).Proje);
        // New projects start today with a VAT rate of 20.
        if (PYon) Eylem("+ Proje", () => Formu(new Proje { Baslangic = Bugun, KdvOran = 20 }), stil: "BirincilDugme");
        DisaAktarEylemleri(() => S.Rapor());
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile() => _t.Doldur(S.Ozetler(true));
    /// <summary>
    /// Runs the same permission check as the toolbar button, because this entry point can be
    /// reached separately.
    /// </summary>
    public override void Yeni() { if (PYon) Formu(new Proje { Baslangic = Bugun, KdvOran = 20 }); }

    /// <summary>
    /// A read-only list of users sorted by full name, used for the owner and team pickers.
    /// </summary>
    private static List<Secenek> Kullanicilar() =>
        Db.Kullanicilar.AsNoTracking().OrderBy(x => x.AdSoyad).Select(x => new Secenek(x.Id, x.AdSoyad)).ToList();

    /// <summary>
    /// Serves both creating (Id 0) and editing. Zero amounts and hours are shown as blank fields
    /// rather than 0.
    /// </summary>
    private void Formu(Proje p)
    {
        var f = new Form()
            .Metin("ad", "Proje adı", p.Ad, true)
            .Secim("cari", "Müşteri", HizmetOrtak.Cariler(), p.CariId == 0 ? null : p.CariId, true, true)
            .Secim("tur", "Ücret türü", new[] { new Secenek(ProjeUcretTuru.Saatlik, "Saatlik (saat faturalanır)"), new Secenek(ProjeUcretTuru.Sabit, "Sabit bedel (aşama faturası)") }, p.UcretTuru)
            .Para("ucret", "Saat ücreti (KDV hariç)", p.SaatUcretKurus == 0 ? null : p.SaatUcretKurus)
            .Para("bedel", "Sözleşme bedeli (sabitte, KDV hariç)", p.ButceKurus == 0 ? null : p.ButceKurus)
            .Miktar("butce", "Saat bütçesi", p.ButceSaat == 0 ? null : p.ButceSaat, ipucu: "%80 ve aşımda bildirim")
            .Sayi("kdv", "KDV %", p.KdvOran, true)
            .Tarih("bas", "Başlangıç", p.Baslangic, true).Tarih("bit", "Bitiş", p.Bitis)
            .Secim("durum", "Durum", Enum.GetValues<ProjeDurumu>().Select(x => new Secenek(x, ProjeServisi.DurumAd(x))), p.Durum)
            .Secim("sorumlu", "Sorumlu", Kullanicilar(), p.SorumluId ?? O.Kullanici.Id, false, true)
            .CokSatir("aciklama", "Açıklama", p.Aciklama);
        // Saving builds a new Proje with the original Id. A blank VAT falls back to 20, and the
        // customer is read with ! because that field is required.
        FormPaneli((p.Id == 0 ? "Yeni proje" : p.Kod), f,
            () =>
            {
                var k = S.ProjeKaydet(new Proje
                {
                    Id = p.Id, Ad = f.Metin("ad"), CariId = f.SeciliId("cari")!.Value,
                    UcretTuru = f.Secili<ProjeUcretTuru>("tur"), SaatUcretKurus = f.Para("ucret"),
                    ButceKurus = f.Para("bedel"), ButceSaat = f.Miktar("butce"), KdvOran = f.Sayi("kdv") ?? 20,
                    Baslangic = f.TarihZorunlu("bas"), Bitis = f.Tarih("bit"),
                    Durum = f.Secili<ProjeDurumu>("durum"), SorumluId = f.SeciliId("sorumlu"),
                    Aciklama = f.Metin("aciklama"),
                });
                Bildirim.Goster(k.Kod + " kaydedildi.", BildirimTuru.Olumlu); return true;
            });
    }

    private void Ac(Proje p)
    {
        // One service instance is kept for the reads that build this panel.
        var s = S;
        var icerik = Ui.Dikey(
            Ui.Metin(p.Ad + " · " + (p.UcretTuru == ProjeUcretTuru.Sabit ? "sabit " + Para.Yaz(p.ButceKurus) : "saatlik " + Para.Yaz(p.SaatUcretKurus)), 13, "Metin"),
            Ui.Bosluk(6), Ui.Metin("EKİP", 11.5, "Metin3", FontWeights.SemiBold));
        // A member rate of zero or less is shown as "project rate".
        foreach (var (e, ad) in s.Ekip(p.Id))
            icerik.Children.Add(Ui.Metin($"{ad} · ücret {(e.SaatUcretKurus > 0 ? Para.Yaz(e.SaatUcretKurus) : "proje ücreti")} · iç maliyet {Para.Yaz(e.SaatMaliyetKurus)}", 12.5, "Metin2"));
        icerik.Children.Add(Ui.Bosluk(6));
        icerik.Children.Add(Ui.Metin("AŞAMALAR", 11.5, "Metin3", FontWeights.SemiBold));
        // Billing needs both project billing and accounting write rights. The same flag gates
        // phase billing and hours billing.
        var yon = Yazabilir("proje", "proje.fatura") && Yazabilir("muhasebe", "muhasebe.yaz");
        foreach (var a in s.Asamalar(p.Id))
        {
            // The status label puts invoiced before completed before ongoing, so an invoiced phase
            // always shows "invoiced".
            icerik.Children.Add(Ui.Metin($"{a.Sira}. {a.Ad} · teslim {Tarih.Yaz(a.Teslim)} · {Para.Yaz(a.TutarKurus)} · " +
                (a.BelgeId is not null ? "faturalandı" : a.Tamamlandi ? "tamamlandı" : "devam"), 12.5, "Metin2"));
            // Only phases that are not yet invoiced and have a positive amount get a billing
            // button.
            if (yon && a.BelgeId is null && a.TutarKurus > 0)
            {
                var aid = a.Id;
                var fb = Ui.Dugme("Aşamayı faturala", () =>
                {
                    if (Ui.Onayla("Aşama faturası", $"{a.Ad}: {Para.Yaz(a.TutarKurus)} + KDV satış belgesi kesilsin mi?", "Faturala", false))
                    {
                        // Closing and refreshing after the invoice keeps the panel and list from
                        // showing the phase as still billable.
                        var d = S.AsamaFaturala(aid);
                        Bildirim.Goster(d.No + " kesildi.", BildirimTuru.Olumlu); PanelKapat(); Yenile();
                    }
                }, "HayaletDugme");
                fb.HorizontalAlignment = HorizontalAlignment.Left;
                icerik.Children.Add(fb);
            }
        }
        var butonlar = new List<Button>
        {
            Ui.Dugme("+ Saat", () => SaatFormu(p.Id), "BirincilDugme"),
            Ui.Dugme("Saatler", () => Saatler(p)),
        };
        if (PYon)
        {
            butonlar.Add(Ui.Dugme("Düzenle", () => Formu(p)));
            butonlar.Add(Ui.Dugme("+ Ekip", () => Ekip(p)));
            butonlar.Add(Ui.Dugme("+ Aşama", () => Asama(p)));
        }
        // Hours billing applies only to hourly projects. It asks for a cut-off date, default
        // today, and bills up to it.
        if (yon && p.UcretTuru == ProjeUcretTuru.Saatlik)
            butonlar.Add(Ui.Dugme("Saatleri faturala", () =>
            {
                var f = new Form().Tarih("son", "Bu tarihe kadar", Bugun, true);
                FormPaneli("Saat faturası", f, () =>
                {
                    var d = S.SaatleriFaturala(p.Id, f.TarihZorunlu("son"));
                    Bildirim.Goster(d.No + " kesildi · " + Para.Yaz(d.GenelKurus), BildirimTuru.Olumlu); return true;
                }, "Faturala");
            }));
        // The time report needs both export and project-view permissions.
        if (Var("disa.aktar") && Var("proje.gor"))
            butonlar.Add(Ui.Dugme("Zaman raporu…", () => BelgeAktar(() => new Core.Cikti.SektorBelgeleri(Db, O).ProjeZamanRaporu(p.Id), "Proje zaman raporu " + p.Kod)));
        PanelAc(p.Kod + " · " + p.Ad, new ScrollViewer { Content = icerik, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, butonlar.ToArray());
    }

    /// <summary>
    /// A blank rate means the member bills at the project's rate, as the detail panel shows.
    /// </summary>
    private void Ekip(Proje p)
    {
        var f = new Form()
            .Secim("kisi", "Kişi", Kullanicilar(), zorunlu: true)
            .Para("ucret", "Saat ücreti (boş = proje ücreti)").Para("maliyet", "Saat iç maliyeti");
        FormPaneli("Ekip · " + p.Kod, f,
            () => { S.EkipKaydet(p.Id, f.SeciliId("kisi")!.Value, f.Para("ucret"), f.Para("maliyet")); Bildirim.Goster("Ekip güncellendi.", BildirimTuru.Olumlu); return true; });
    }

    private void Asama(Proje p)
    {
        // Only the phase name is required. A phase saved without a positive amount never gets a
        // billing button.
        var f = new Form().Metin("ad", "Aşama", "", zorunlu: true).Tarih("teslim", "Teslim").Para("tutar", "Bedel (KDV hariç)");
        FormPaneli("Aşama · " + p.Kod, f,
            () => { S.AsamaKaydet(new ProjeAsama { ProjeId = p.Id, Ad = f.Metin("ad"), Teslim = f.Tarih("teslim"), TutarKurus = f.Para("tutar") }); Bildirim.Goster("Aşama eklendi.", BildirimTuru.Olumlu); return true; });
    }

    private void Saatler(Proje p)
    {
        // Reuses the time page's table layout for this project's time entries. The panel width is
        // set before opening so that it applies.
        var t = ZamanSayfasi.Tablo();
        t.Doldur(S.Kayitlar(p.Id));
        PanelGenislik = 860;
        PanelAc("Saatler · " + p.Kod, t.Grid);
    }

    /// <summary>Zaman kaydı — Zaman sayfasından da çağrılır.</summary>
    internal void SaatFormu(int? projeId) => ZamanSayfasi.Formu(this, projeId);
}
