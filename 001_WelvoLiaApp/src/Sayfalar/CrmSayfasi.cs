/*
 * A WPF page for sales and customer relations. A combo box picks one of six views, and each
 * refresh builds a new panel from CrmServisi queries and places it in a content host. The account
 * and user name caches are reloaded on every refresh so table columns can turn ids into names.
 * Opening a row leads to a side panel: opportunity detail with quote versions and stage changes,
 * task completion, closing a service request, or the customer 360 view. Most writes go through
 * CrmServisi and are followed by Yenile so the shown view matches the stored data.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

// ════════════════════════════════════════════════════════════ CrmSayfasi
public sealed class CrmSayfasi : Sayfa
{
    /// <summary>
    /// The order of these labels is load-bearing: Yenile's switch maps indexes 0 to 4 to the first
    /// five entries, and its default branch serves the last one. Inserting or reordering an entry
    /// changes which view each case builds.
    /// </summary>
    readonly ComboBox _gor = new() { Width = 260, ItemsSource = new[] { "Fırsat hattı", "Görevler", "Hedef ve komisyon", "Kazanma / kaybetme", "Kayıp erken uyarısı", "Garanti ve servis" }, SelectedIndex = 0 };
    /// <summary>
    /// Yenile replaces this host's Content as a whole on each refresh, so no view keeps state from
    /// an earlier one.
    /// </summary>
    readonly ContentControl _ic = new();
    /// <summary>
    /// Maps account id to name, refilled at the start of every Yenile. Columns use
    /// GetValueOrDefault, so an id that is not in the map shows as an empty string.
    /// </summary>
    Dictionary<int, string> _cari = new();
    Dictionary<int, string> _kul = new();

    public CrmSayfasi() : base("Satış ve müşteri", "Fırsatlar, teklif sürümleri ve müşteri ilişkileri. Teklif = fırsata bağlı taslak satış belgesi; kazanılınca son sürüm faturalaşır.") { }
    /// <summary>
    /// Each access builds a new CrmServisi from the page's Db and O, so no service instance is kept
    /// between calls.
    /// </summary>
    CrmServisi C => new(Db, O);

    protected override void Kur()
    {
        // Any change of view rebuilds the whole content through Yenile, run inside Ui.Guvenli.
        _gor.SelectionChanged += (_, _) => Ui.Guvenli(Yenile);
        Ui.AutomationAdi(_gor, "Görünüm");
        // The same permission check guards the toolbar buttons, Yeni and every row action that
        // writes, so users without it only get read and export.
        if (Yazabilir("muhasebe", "muhasebe.yaz"))
        {
            Eylem("+ Fırsat", () => FirsatFormu(new Firsat()), "BirincilDugme", "Yeni satış fırsatı (Ctrl+N)");
            Eylem("+ Görev / aktivite", () => AktiviteFormu(null), "", "");
        }
        // Export receives a delegate, so the report is built when the user exports rather than
        // when the page is set up.
        DisaAktarEylemleri(() => C.FirsatRaporu());
        Icerik(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Ui.Dikey(_gor, Ui.Bosluk(10), _ic) });
    }

    public override void Yeni() { if (Yazabilir("muhasebe", "muhasebe.yaz")) FirsatFormu(new Firsat()); }

    public override void Yenile()
    {
        // Reloaded here instead of once in Kur, so accounts and users added after the page opened
        // still resolve to names.
        _cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        _kul = Db.Kullanicilar.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        var panel = new StackPanel();
        switch (_gor.SelectedIndex)
        {
            case 0:
            {
                var firsatlar = C.Firsatlar(false);
                // Only the summary line leaves out won and lost opportunities; the table below is
                // filled with the full list returned by Firsatlar(false).
                var acik = firsatlar.Where(x => x.Asama != FirsatAsamasi.Kazanildi && x.Asama != FirsatAsamasi.Kaybedildi).ToList();
                // The weighted figure divides by 100 per opportunity before summing: an estimate
                // of 150000 kuruş at 35% adds 150000 * 35 / 100 = 52500.
                panel.Children.Add(Ui.Metin($"Açık fırsat {acik.Count} · toplam {Para.Yaz(acik.Sum(x => x.TahminiTutarKurus))} · olasılık ağırlıklı {Para.Yaz(acik.Sum(x => x.TahminiTutarKurus * x.Olasilik / 100))} (TAHMİN)", 13, "Metin", FontWeights.SemiBold, true));
                var tablo = new Tablo()
                    .Kolon<Firsat>("No", x => x.No, KolonTuru.Metin, 1, null)
                    .Kolon<Firsat>("Aşama", x => CrmServisi.AsamaAd(x.Asama), KolonTuru.Rozet, 1, x => x.Asama == FirsatAsamasi.Kazanildi ? "#223FBF7F" : x.Asama == FirsatAsamasi.Kaybedildi ? "#33EF5F57" : null)
                    .Kolon<Firsat>("Cari", x => _cari.GetValueOrDefault(x.CariId, ""), KolonTuru.Metin, 1.6, null)
                    .Kolon<Firsat>("Başlık", x => x.Baslik, KolonTuru.Metin, 2, null)
                    .Kolon<Firsat>("Tahmini", x => x.TahminiTutarKurus, KolonTuru.Para, 1, null)
                    .Kolon<Firsat>("Olasılık %", x => x.Olasilik, KolonTuru.Sayi, 0.6, null)
                    .Kolon<Firsat>("Temsilci", x => x.TemsilciId is { } k ? _kul.GetValueOrDefault(k, "") : "", KolonTuru.Metin, 1, null)
                    .Kolon<Firsat>("Beklenen", x => x.BeklenenTarih, KolonTuru.Tarih, 1, null);
                tablo.Doldur(firsatlar);
                // Opening an opportunity row shows its detail panel through FirsatAc.
                tablo.Acildi += o => FirsatAc((Firsat)o);
                panel.Children.Add(tablo.Grid);
                break;
            }
            case 1:
            {
                var tablo = new Tablo()
                    .Kolon<Aktivite>("Zaman", x => x.Zaman, KolonTuru.TarihSaat, 1, null)
                    .Kolon<Aktivite>("Cari", x => _cari.GetValueOrDefault(x.CariId, ""), KolonTuru.Metin, 1.5, null)
                    .Kolon<Aktivite>("Konu", x => x.Konu, KolonTuru.Metin, 2, null)
                    .Kolon<Aktivite>("Sorumlu", x => x.SorumluId is { } k ? _kul.GetValueOrDefault(k, "") : "", KolonTuru.Metin, 1, null);
                tablo.Doldur(C.BekleyenGorevler());
                tablo.Acildi += o =>
                {
                    // For users without write permission, opening a task row does nothing.
                    if (!Yazabilir("muhasebe", "muhasebe.yaz")) return;
                    var a = (Aktivite)o;
                    if (Ui.Onayla("Görev", $"{a.Konu}\n{a.Not}", "Tamamlandı"))
                    {
                        // The flag is set on the listed object and saved through the service, and
                        // the list is then rebuilt from BekleyenGorevler.
                        a.Tamamlandi = true;
                        C.AktiviteKaydet(a);
                        Yenile();
                    }
                };
                panel.Children.Add(Ui.Metin("Zamanı gelmiş, tamamlanmamış görevler. Tamamlamak için çift tıklayın.", 11.5, "Metin3", null, true));
                panel.Children.Add(tablo.Grid);
                break;
            }
            case 2:
            {
                // Today's date is read once, so the table, the target form's closure and the
                // caption all use the same year and month, even if the form is saved later.
                var bugun = Bugun;
                var tablo = new Tablo()
                    .Kolon<HedefDurumu>("Temsilci", x => x.Temsilci, KolonTuru.Metin, 1.6, null)
                    .Kolon<HedefDurumu>("Hedef", x => x.Hedef, KolonTuru.Para, 1, null)
                    .Kolon<HedefDurumu>("Gerçekleşen", x => x.Gerceklesen, KolonTuru.Para, 1, null)
                    .Kolon<HedefDurumu>("%", x => x.Oran, KolonTuru.Miktar, 1, null)
                    .Kolon<HedefDurumu>("Komisyon", x => x.Komisyon, KolonTuru.Para, 1, null)
                    .Kolon<HedefDurumu>("Kazanılan", x => x.Kazanilan, KolonTuru.Sayi, 1, null)
                    .Kolon<HedefDurumu>("Kaybedilen", x => x.Kaybedilen, KolonTuru.Sayi, 1, null);
                tablo.Doldur(C.HedefDurumlari(bugun.Year, bugun.Month));
                // Entering targets needs the kullanici.yonet permission, which is separate from
                // the muhasebe write check used elsewhere.
                if (O.Var("kullanici.yonet"))
                    panel.Children.Add(Ui.Dugme("Hedef / komisyon gir…", () =>
                    {
                        var f = new Form()
                            .Secim("k", "Temsilci", Db.Kullanicilar.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.AdSoyad).Select(x => new Secenek(x.Id, x.AdSoyad)).ToList(), null, true, true, "", false, false)
                            .Para("h", "Bu ayın hedefi (KDV hariç)", null, true, "TL")
                            .Miktar("o", "Komisyon %", 0m, false, "");
                        // The ! asserts that a representative was chosen. The target is stored for
                        // the month captured in bugun, not the month at the moment of saving.
                        FormPaneli("Hedef ve komisyon", f, () => { C.HedefYaz(f.SeciliId("k")!.Value, bugun.Year, bugun.Month, f.Para("h"), f.Miktar("o")); Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu); return true; });
                    }, "BirincilDugme", "", null));
                panel.Children.Add(Ui.Metin($"{Tarih.AyAdi(bugun.Month)} {bugun.Year}. Gerçekleşen: bu ay kazanılan fırsatların faturası (KDV hariç). Komisyon bilgi amaçlıdır; bordro yerine geçmez.", 11.5, "Metin3", null, true));
                panel.Children.Add(tablo.Grid);
                break;
            }
            case 3:
            {
                // Returns the won count, the lost count, the win rate and a list of (reason,
                // count, amount) rows for lost opportunities.
                var (k, kb, oran, neden) = C.KazanmaKaybetme(Bugun.Year);
                panel.Children.Add(Ui.Metin($"{Bugun.Year}: kazanılan {k} · kaybedilen {kb} · kazanma oranı %{oran}", 13, "Metin", FontWeights.SemiBold, true));
                foreach (var (nedenAd, adet, tutar) in neden)
                    panel.Children.Add(Ui.Metin($"• {nedenAd}: {adet} fırsat ({Para.Yaz(tutar)})", 12.5, "Metin2", null, true));
                // An empty reason list gets an explicit message instead of leaving the section
                // blank.
                if (neden.Count == 0) panel.Children.Add(Ui.Metin("Bu yıl kaybedilen fırsat yok.", 12.5, "Metin3", null, true));
                break;
            }
            case 4:
            {
                var tablo = new Tablo()
                    .Kolon<KayipUyarisi>("Cari", x => x.Cari, KolonTuru.Metin, 1.6, null)
                    .Kolon<KayipUyarisi>("Önceki 90 gün", x => x.Onceki90, KolonTuru.Para, 1, null)
                    .Kolon<KayipUyarisi>("Son 90 gün", x => x.Son90, KolonTuru.Para, 1, null)
                    .Kolon<KayipUyarisi>("Son alımdan beri (gün)", x => x.SonSatisGun, KolonTuru.Sayi, 1, null)
                    .Kolon<KayipUyarisi>("Neden", x => x.Neden, KolonTuru.Metin, 2.4, null);
                tablo.Doldur(C.KayipUyarilari());
                // Opening a warning row goes straight to the customer 360 panel for that account.
                tablo.Acildi += o => Musteri360Ac(((KayipUyarisi)o).CariId);
                panel.Children.Add(Ui.Metin("Satışı belirgin düşen ya da alışkın olduğu aralığın iki katından uzun süredir alım yapmayan müşteriler. Öneridir.", 11.5, "Metin3", null, true));
                panel.Children.Add(tablo.Grid);
                break;
            }
            default:
            {
                var tablo = new Tablo()
                    .Kolon<Garanti>("Cari", x => _cari.GetValueOrDefault(x.CariId, ""), KolonTuru.Metin, 1.5, null)
                    .Kolon<Garanti>("Ürün / iş", x => x.Urun, KolonTuru.Metin, 2, null)
                    .Kolon<Garanti>("Seri no", x => x.SeriNo, KolonTuru.Metin, 1, null)
                    .Kolon<Garanti>("Bitiş", x => x.Bitis, KolonTuru.Tarih, 1, null);
                // The 30-day window passed here matches the section heading added below.
                tablo.Doldur(C.BitecekGarantiler(30));
                var talepler = new Tablo()
                    .Kolon<ServisTalebi>("No", x => x.No, KolonTuru.Metin, 1, null)
                    .Kolon<ServisTalebi>("Cari", x => _cari.GetValueOrDefault(x.CariId, ""), KolonTuru.Metin, 1.5, null)
                    .Kolon<ServisTalebi>("Şikâyet", x => x.Sikayet, KolonTuru.Metin, 2.4, null)
                    .Kolon<ServisTalebi>("Garanti", x => x.GarantiKapsaminda ? "Kapsamında" : "", KolonTuru.Rozet, 1, null)
                    .Kolon<ServisTalebi>("Durum", x => x.Durum, KolonTuru.Rozet, 1, null);
                // Only the 300 requests with the highest Id are shown, newest first by Id.
                talepler.Doldur(Db.ServisTalepleri.AsNoTracking().OrderByDescending(x => x.Id).Take(300).ToList());
                talepler.Acildi += o =>
                {
                    if (!Yazabilir("muhasebe", "muhasebe.yaz")) return;
                    var t = (ServisTalebi)o;
                    // Requests already in the Kapandı state cannot be reopened from this table.
                    if (t.Durum == "Kapandı") return;
                    // A null answer from the prompt cancels. A blank answer sets the status to
                    // İşlemde, and any text closes the request with that text passed along.
                    var ne = Ui.Sor("Servis talebini kapat", $"{t.No}: {t.Sikayet}\nYapılan iş (boş bırakılırsa 'İşlemde' olarak işaretlenir):");
                    if (ne is null) return;
                    C.ServisDurum(t.Id, string.IsNullOrWhiteSpace(ne) ? "İşlemde" : "Kapandı", ne);
                    Yenile();
                };
                panel.Children.Add(Ui.Stil("30 gün içinde garantisi bitecekler", "BolumBaslik"));
                panel.Children.Add(tablo.Grid);
                panel.Children.Add(Ui.Bosluk(10));
                panel.Children.Add(Ui.Stil("Servis talepleri", "BolumBaslik"));
                panel.Children.Add(talepler.Grid);
                panel.Children.Add(Ui.Metin("Garanti ve servis talebi müşteri kartındaki \"Müşteri 360\" penceresinden eklenir.", 11.5, "Metin3", null, true));
                break;
            }
        }
        // The new panel replaces the previous view in a single assignment.
        _ic.Content = panel;
    }

    /// <summary>
    /// Serves both creation (Id 0) and editing. The incoming object supplies the initial values,
    /// and its Id chooses the title and whether a draft is offered.
    /// </summary>
    void FirsatFormu(Firsat f0)
    {
        var f = new Form()
            .Secim("cari", "Cari", Cariler(true), f0.CariId == 0 ? null : f0.CariId, true, true, "", true, false)
            .Metin("baslik", "Başlık", f0.Baslik, true, "", true)
            .Para("tutar", "Tahmini tutar", f0.Id == 0 ? null : f0.TahminiTutarKurus, false, "TL")
            .Tarih("beklenen", "Beklenen karar tarihi", f0.BeklenenTarih, false)
            .Secim("temsilci", "Temsilci", Db.Kullanicilar.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.AdSoyad).Select(x => new Secenek(x.Id, x.AdSoyad)).ToList(), f0.TemsilciId ?? O.Kullanici.Id, false, true, "", false, false)
            .Metin("kaynak", "Kaynak", f0.Kaynak, false, "web, tavsiye, fuar …", false)
            .CokSatir("aciklama", "Açıklama", f0.Aciklama, "");
        FormPaneli(f0.Id == 0 ? "Yeni fırsat" : f0.No, f, () =>
        {
            // Only the form fields and f0.Id are put into the object sent to FirsatKaydet. The !
            // assumes an account was selected.
            C.FirsatKaydet(new Firsat { Id = f0.Id, CariId = f.SeciliId("cari")!.Value, Baslik = f.Metin("baslik"), TahminiTutarKurus = f.Para("tutar"), BeklenenTarih = f.Tarih("beklenen"), TemsilciId = f.SeciliId("temsilci"), Kaynak = f.Metin("kaynak"), Aciklama = f.Metin("aciklama") });
            Bildirim.Goster("Fırsat kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
        // Draft support under the key firsat applies only to new opportunities, never to edits.
        if (f0.Id == 0) TaslakKullan(f, "firsat");
    }

    void FirsatAc(Firsat fr)
    {
        var panel = new StackPanel();
        // The loss reason is added to the header only when it is non-empty.
        panel.Children.Add(Ui.Metin($"{_cari.GetValueOrDefault(fr.CariId)} · {CrmServisi.AsamaAd(fr.Asama)} · %{fr.Olasilik} · {Para.Yaz(fr.TahminiTutarKurus)}{(fr.KayipNedeni != "" ? $" · kayıp nedeni: {fr.KayipNedeni}" : "")}", 13, "Metin", FontWeights.SemiBold, true));
        // The code treats the last element of this list as the latest version: it is used for the
        // diff and for the invoice total shown when marking the opportunity won.
        var sur = C.TeklifSurumleri(fr.Id);
        if (sur.Count > 0)
        {
            var tablo = new Tablo()
                .Kolon<TeklifSurumu>("Sürüm", x => x.SurumNo, KolonTuru.Sayi, 0.5, null)
                .Kolon<TeklifSurumu>("Tarih", x => x.Tarih, KolonTuru.Tarih, 1, null)
                .Kolon<TeklifSurumu>("Toplam", x => x.ToplamKurus, KolonTuru.Para, 1, null)
                .Kolon<TeklifSurumu>("Not", x => x.Not, KolonTuru.Metin, 2, null);
            tablo.Doldur(sur);
            tablo.Acildi += o => AnaPencere.Git("muhasebe/belgeler", ((TeklifSurumu)o).BelgeId);
            // The height is capped so a long version history does not push the diff and activities
            // out of the panel.
            tablo.Grid.MaxHeight = 200;
            panel.Children.Add(Ui.Bosluk(8));
            panel.Children.Add(Ui.Stil("Teklif sürümleri", "BolumBaslik"));
            panel.Children.Add(tablo.Grid);
            // A diff needs at least two versions; it compares the second-to-last with the last.
            if (sur.Count > 1)
            {
                var fark = C.TeklifKarsilastir(sur[^2].Id, sur[^1].Id);
                var ft = new Tablo().Kolon<TeklifFarki>("Kalem", x => x.Kalem, KolonTuru.Metin, 1.6, null).Kolon<TeklifFarki>($"Sürüm {sur[^2].SurumNo}", x => x.Eski, KolonTuru.Metin, 1.4, null).Kolon<TeklifFarki>($"Sürüm {sur[^1].SurumNo}", x => x.Yeni, KolonTuru.Metin, 1.4, null).Kolon<TeklifFarki>("Değişim", x => x.Degisim, KolonTuru.Metin, 1, null);
                ft.Doldur(fark);
                panel.Children.Add(Ui.Stil("Son iki sürümün farkı", "BolumBaslik"));
                panel.Children.Add(ft.Grid);
            }
        }
        // Lists at most the 15 most recent activities linked to this opportunity.
        foreach (var a in Db.Aktiviteler.AsNoTracking().Where(x => x.FirsatId == fr.Id).OrderByDescending(x => x.Zaman).ToList().Take(15))
            panel.Children.Add(Ui.Metin($"{a.Zaman:dd.MM.yyyy HH:mm} · {a.Tur} · {a.Konu}{(a.Not != "" ? $" — {a.Not}" : "")}", 12, "Metin2", null, true));
        var butonlar = new System.Collections.Generic.List<Button>();
        // Stage, quote and edit actions appear only for open opportunities and users who may
        // write. Müşteri 360 is always offered.
        if (fr.Asama is not FirsatAsamasi.Kazanildi and not FirsatAsamasi.Kaybedildi && Yazabilir("muhasebe", "muhasebe.yaz"))
        {
            butonlar.Add(Ui.Dugme("Teklif bağla…", () =>
            {
                // yalnız bu carinin henüz teklif olarak bağlanmamış taslak satış belgeleri
                var t = Db.Belgeler.AsNoTracking().Where(x => x.Tur == BelgeTuru.Satis && x.Durum == BelgeDurumu.Taslak && x.CariId == fr.CariId).OrderByDescending(x => x.Id).ToList()
                    .Where(x => !Db.TeklifSurumleri.Any(s => s.BelgeId == x.Id)).ToList();
                // With no candidates, a business-rule exception is thrown that tells the user how
                // to prepare a draft.
                if (t.Count == 0) throw new IsKuraliHatasi("Bu carinin bağlanmamış taslak satış belgesi yok. Belgeler › Yeni satış faturası › \"Taslak olarak kaydet\" ile teklifi hazırlayın.");
                // Only the first ten candidates are listed. The answer must parse and lie between
                // 1 and min(10, count): with 3 drafts, only 1 to 3 pass. A cancel or any other
                // input returns without a change.
                if (!int.TryParse(Ui.Sor("Teklif sürümü", string.Join("\n", t.Take(10).Select((x, i) => $"{i + 1}) {x.No} · {Tarih.Yaz(x.Tarih)} · {Para.Yaz(x.GenelKurus)}")) + "\nNumarasını yazın:", "1"), out int s) || s < 1 || s > Math.Min(10, t.Count)) return;
                // A cancelled note prompt is stored as an empty note.
                C.TeklifEkle(fr.Id, t[s - 1].Id, Ui.Sor("Sürüm notu", "Not (isteğe bağlı):") ?? "");
                Bildirim.Goster("Teklif sürümü eklendi.", BildirimTuru.Olumlu);
                PanelKapat();
                Yenile();
            }, "BirincilDugme", "", null));
            butonlar.Add(Ui.Dugme("Aşama…", () =>
            {
                // Trim after ?. lets a cancelled prompt become null. Any answer other than 1 to 5
                // maps to a null stage and aborts.
                var cev = Ui.Sor("Aşama", "1) Görüşme  2) Teklif verildi  3) Pazarlık  4) KAZANILDI  5) KAYBEDİLDİ")?.Trim();
                var a = cev switch { "1" => FirsatAsamasi.Gorusme, "2" => FirsatAsamasi.TeklifVerildi, "3" => FirsatAsamasi.Pazarlik, "4" => FirsatAsamasi.Kazanildi, "5" => FirsatAsamasi.Kaybedildi, _ => (FirsatAsamasi?)null };
                if (a is null) return;
                // A reason is asked only for a loss; cancelling stores an empty reason.
                var neden = a == FirsatAsamasi.Kaybedildi ? Ui.Sor("Kaybetme nedeni", "Neden? (fiyat, süre, rakip, bütçe …)") ?? "" : "";
                if (a == FirsatAsamasi.Kazanildi)
                {
                    // The confirmation text uses the version list loaded when the panel opened. It
                    // names the last version's total, or says that only the opportunity closes.
                    var son = sur.Count > 0 ? $"Son teklif sürümü ({Para.Yaz(sur[^1].ToplamKurus)}) kesin satış faturasına çevrilecek." : "Bağlı teklif yok; yalnız fırsat kapanır.";
                    if (!Ui.Onayla("Kazanıldı", son, "Kazanıldı")) return;
                }
                var s = C.AsamaDegistir(fr.Id, a.Value, neden, true);
                // A non-null KazanilanBelgeId in the result means the quote was turned into an
                // invoice, and the message says so.
                Bildirim.Goster(s.KazanilanBelgeId is not null ? "Fırsat kazanıldı; teklif faturalaştı." : "Aşama güncellendi.", BildirimTuru.Olumlu);
                // The detail panel is closed and the list refreshed, so the new stage shows in the
                // table.
                PanelKapat();
                Yenile();
            }));
            butonlar.Add(Ui.Dugme("Aktivite ekle", () => AktiviteFormu(fr)));
            butonlar.Add(Ui.Dugme("Düzenle", () => FirsatFormu(fr)));
        }
        butonlar.Add(Ui.Dugme("Müşteri 360", () => Musteri360Ac(fr.CariId)));
        // The width is set before PanelAc so the panel opens at 820.
        PanelGenislik = 820;
        PanelAc($"{fr.No} · {fr.Baslik}", panel, butonlar.ToArray());
    }

    /// <summary>
    /// Called with null from the toolbar, or with an opportunity from its detail panel. In the
    /// second case the account is preselected and the activity is linked through FirsatId.
    /// </summary>
    void AktiviteFormu(Firsat? fr)
    {
        var f = new Form()
            .Secim("cari", "Cari", Cariler(true), fr?.CariId, true, true, "", true, false)
            .Secim("tur", "Tür", Sayfa.EnumSec<AktiviteTuru>(x => x switch { AktiviteTuru.Arama => "Arama", AktiviteTuru.Toplanti => "Toplantı", AktiviteTuru.Eposta => "E-posta", AktiviteTuru.Ziyaret => "Ziyaret", AktiviteTuru.Not => "Not", _ => "Görev / hatırlatma" }), AktiviteTuru.Arama, true, true, "", false, false)
            .Metin("konu", "Konu", "", true, "", false)
            .Tarih("tarih", "Tarih", Bugun, true)
            .Saat("saat", "Saat", TimeOnly.FromDateTime(DateTime.Now), false)
            .Secim("sorumlu", "Sorumlu", Db.Kullanicilar.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.AdSoyad).Select(x => new Secenek(x.Id, x.AdSoyad)).ToList(), O.Kullanici.Id, false, true, "", false, false)
            .CokSatir("not", "Not", "", "");
        FormPaneli(fr is null ? "Aktivite / görev" : fr.No + " · aktivite", f, () =>
        {
            // A missing time falls back to 09:00: date 5 with no time saves 5 at 09:00. The time
            // field starts at the current clock time.
            C.AktiviteKaydet(new Aktivite { CariId = f.SeciliId("cari")!.Value, FirsatId = fr?.Id, Tur = f.Secili<AktiviteTuru>("tur"), Konu = f.Metin("konu"), Not = f.Metin("not"), SorumluId = f.SeciliId("sorumlu"), Zaman = f.TarihZorunlu("tarih").ToDateTime(f.Saat("saat") ?? new TimeOnly(9, 0)) });
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    /// <summary>Müşteri 360: bir cariye dokunan her şey tek pencerede.</summary>
    public static void Musteri360Ac(int cariId)
    {
        // This method is static, so it hosts its panel on the main window's active page. With no
        // window or no page, nothing opens.
        if (AnaPencere.Mevcut?.AktifSayfa is not { } sy) return;
        // A separate service is built from the static Sayfa.Db and Sayfa.O, because no instance
        // members are available here.
        var m = new CrmServisi(Sayfa.Db, Sayfa.O).Musteri(cariId);
        var panel = new StackPanel();
        panel.Children.Add(Ui.Metin($"Bakiye {Para.Yaz(m.Bakiye)} (+ bize borçlu) · açık alacak {Para.Yaz(m.AcikAlacak)} · vadesi geçen {Para.Yaz(m.VadesiGecen)}", 13, "Metin", FontWeights.SemiBold, true));
        panel.Children.Add(Ui.Metin($"Son 12 ay satış {Para.Yaz(m.Son12AySatis)} · tahsilat {Para.Yaz(m.Son12AyTahsilat)} · son satış {Tarih.Yaz(m.SonSatis)} · açık fırsat {m.AcikFirsat} ({Para.Yaz(m.AcikFirsatTutari)})", 12.5, "Metin2", null, true));
        // The risk line appears only when a limit is set, and it switches to warning style once
        // the limit is exceeded.
        if (m.Risk.Limit > 0) panel.Children.Add(Ui.Uyari($"Risk {Para.Yaz(m.Risk.Toplam)} / limit {Para.Yaz(m.Risk.Limit)}" + (m.Risk.Asti ? " — LİMİT AŞILDI" : ""), m.Risk.Asti ? "uyari" : "bilgi"));
        if (m.Davranis is { } dd) panel.Children.Add(Ui.Metin($"Ödeme davranışı: ortalama {dd.OrtalamaGecikmeGun} gün gecikme, zamanında %{dd.ZamanindaOran} — {dd.Not}", 12.5, "Metin2", null, true));
        panel.Children.Add(Ui.Bosluk(8));
        panel.Children.Add(Ui.Stil("Fırsatlar", "BolumBaslik"));
        foreach (var f in m.Firsatlar.Take(10)) panel.Children.Add(Ui.Metin($"{f.No} · {CrmServisi.AsamaAd(f.Asama)} · {f.Baslik} · {Para.Yaz(f.TahminiTutarKurus)}", 12, "Metin2", null, true));
        panel.Children.Add(Ui.Stil("Son aktiviteler", "BolumBaslik"));
        // The open-task suffix is added only for activities of type Gorev that are not completed.
        foreach (var a in m.SonAktiviteler.Take(10)) panel.Children.Add(Ui.Metin($"{a.Zaman:dd.MM.yyyy} · {a.Konu}{(a.Tamamlandi || a.Tur != AktiviteTuru.Gorev ? "" : " (açık görev)")}", 12, "Metin2", null, true));
        panel.Children.Add(Ui.Stil("Garanti ve servis", "BolumBaslik"));
        foreach (var g in m.Garantiler.Take(10)) panel.Children.Add(Ui.Metin($"{g.Urun} {g.SeriNo} · bitiş {Tarih.Yaz(g.Bitis)}", 12, "Metin2", null, true));
        foreach (var t in m.ServisTalepleri.Take(10)) panel.Children.Add(Ui.Metin($"{t.No} · {t.Durum} · {t.Sikayet}", 12, "Metin2", null, true));
        var dugmeler = new System.Collections.Generic.List<Button>();
        // The permission is read from Sayfa.U.O, because the instance check Yazabilir is not
        // reachable from a static method.
        if (Sayfa.U.O.Var("muhasebe.yaz") && Sayfa.U.O.ModulAcik("muhasebe"))
        {
            dugmeler.Add(Ui.Dugme("Garanti ekle", () =>
            {
                // The warranty start defaults to today on the shared clock, and the end to two
                // years later.
                var f = new Form().Metin("urun", "Ürün / iş", "", true, "", false).Metin("seri", "Seri no", "", false, "", false).Tarih("bas", "Başlangıç", Sayfa.U.O.Saat.Bugun, true).Tarih("bit", "Bitiş", Sayfa.U.O.Saat.Bugun.AddYears(2), true).CokSatir("kosul", "Koşullar", "", "");
                sy.PanelAc("Garanti", Ui.Dikey(f.Ciz(2), Ui.Dugme("Kaydet", () =>
                {
                    new CrmServisi(Sayfa.Db, Sayfa.O).GarantiKaydet(new Garanti { CariId = cariId, Urun = f.Metin("urun"), SeriNo = f.Metin("seri"), Baslangic = f.TarihZorunlu("bas"), Bitis = f.TarihZorunlu("bit"), Kosullar = f.Metin("kosul") });
                    // After saving, the 360 panel is opened again, so its sections are reloaded
                    // from the service.
                    Bildirim.Goster("Garanti kaydedildi.", BildirimTuru.Olumlu); Musteri360Ac(cariId);
                }, "BirincilDugme", "", null)));
            }));
            dugmeler.Add(Ui.Dugme("Servis talebi aç", () =>
            {
                var s = Ui.Sor("Servis talebi", "Şikâyet / talep:");
                // A blank or cancelled complaint opens nothing.
                if (string.IsNullOrWhiteSpace(s)) return;
                // Links the first of the customer's warranties whose end date is today or later.
                // With none, gar is null.
                var gar = m.Garantiler.FirstOrDefault(g => g.Bitis >= Sayfa.U.O.Saat.Bugun)?.Id;
                var t = new CrmServisi(Sayfa.Db, Sayfa.O).ServisAc(cariId, gar, s);
                // Whether the request counts as under warranty is read from the returned request,
                // not from gar.
                Bildirim.Goster($"{t.No} açıldı{(t.GarantiKapsaminda ? " (garanti kapsamında)." : ".")}", BildirimTuru.Olumlu);
                Musteri360Ac(cariId);
            }));
        }
        // The width is set on the hosting page before its panel opens.
        sy.PanelGenislik = 820;
        sy.PanelAc("Müşteri 360 · " + m.Cari.Ad, panel, dugmeler.ToArray());
    }
}
