/*
 * Lists current accounts (customers and suppliers) with their balances, and lets users create,
 * edit and inspect them. Yenile reloads every account sorted by name and pairs each one with a
 * balance from the accounting service. Double-clicking a row opens Ac, a detail panel with the
 * account statement, permission-gated action buttons and any reconciliation records. Duzenle
 * builds a form whose save callback writes a new Cari carrying the original Id through the
 * service. Recording a reconciliation result calls Ac again, so the panel is rebuilt with fresh
 * data.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

public sealed class CarilerSayfasi : Sayfa, IEylemSayfasi
{
    /// <summary>
    /// Rows are (Cari, long balance) tuples. The column lambdas, Yenile's Doldur call and the
    /// Acildi cast must all use this same tuple shape.
    /// </summary>
    private readonly Tablo _t = new();
    public CarilerSayfasi() : base("Cari hesaplar", "Müşteri ve tedarikçiler. Bakiye: + alacağımız, − borcumuz.") { }
    /// <summary>
    /// Each access creates a new MuhasebeServisi over the current Db and O.
    /// </summary>
    private Core.Servisler.MuhasebeServisi M => new(Db, O);
    protected override void Kur()
    {
        // Rows with a positive balance get one tint and rows with a negative balance another. A
        // zero balance returns null, so the row has no colour.
        _t.Kolon<(Cari c, long b)>("Kod", x => x.c.Kod, KolonTuru.Metin)
          .Kolon<(Cari c, long b)>("Ad / unvan", x => x.c.Ad, KolonTuru.Metin, 2.5)
          .Kolon<(Cari c, long b)>("Tür", x => x.c.Tur switch { CariTuru.Musteri => "Müşteri", CariTuru.Tedarikci => "Tedarikçi", _ => "Müşteri + tedarikçi" })
          .Kolon<(Cari c, long b)>("VKN/TCKN", x => x.c.VergiNo)
          .Kolon<(Cari c, long b)>("Telefon", x => x.c.Telefon)
          .Kolon<(Cari c, long b)>("Bakiye", x => x.b, KolonTuru.Para, renk: x => x.b > 0 ? "#223FBF7F" : x.b < 0 ? "#22EF5F57" : null);
        // The opened row arrives as object and is cast back to the tuple. If a different row type
        // were supplied, this cast would throw.
        _t.Acildi += o => Ac((((Cari c, long b))o!).c);
        if (Yazabilir("muhasebe", "muhasebe.yaz")) Eylem("+ Cari", Yeni, "BirincilDugme", "Yeni cari (Ctrl+N)");
        IceAktarEylemi(AktarimTuru.Cari);
        // Each import action has its own type. The caption text is passed only for the
        // opening-balance and payment-history imports.
        IceAktarEylemi(AktarimTuru.CariBakiye, "Açılış bakiyelerini aktar…");
        IceAktarEylemi(AktarimTuru.CariHareket, "Tahsilat/ödeme geçmişini aktar…");
        // The export builds the "cari-bakiye" report with an empty filter, and only when the user
        // runs an export.
        DisaAktarEylemleri(() => new Core.Rapor.RaporServisi(Db, O).Olustur("cari-bakiye", new Core.Rapor.RaporFiltre()));
        Icerik(ListeDuzeni(_t));
    }
    public override void Yenile()
    {
        var m = M;
        // ToList runs the database query first, so CariBakiye is called once per account in
        // memory, on a single service instance. AsNoTracking fits because these rows are only
        // displayed.
        _t.Doldur(Db.Cariler.AsNoTracking().OrderBy(c => c.Ad).ToList().Select(c => (c, m.CariBakiye(c.Id))).ToList());
    }
    /// <summary>
    /// Without write permission, Yeni does nothing and shows no message.
    /// </summary>
    public override void Yeni() { if (Yazabilir("muhasebe", "muhasebe.yaz")) Duzenle(new Cari()); }
    public bool IslemYap(string kod)
    {
        // Only "musteri" and "tedarikci" are handled. For example, "tedarikci" opens a new Cari
        // preset to Tedarikci. These two codes return true even when the user lacks permission and
        // no form opens.
        if (kod is not ("musteri" or "tedarikci")) return false;
        if (Yazabilir("muhasebe", "muhasebe.yaz")) Duzenle(new Cari { Tur = kod == "musteri" ? CariTuru.Musteri : CariTuru.Tedarikci });
        return true;
    }
    private void Duzenle(Cari c)
    {
        // The string keys given here must match the ones the save callback reads. The Aktif box is
        // checked for new accounts (Id 0); otherwise it shows the stored value.
        var f = new Form().Metin("ad", "Ad / unvan", c.Ad, true, "", true)
            .Secim("tur", "Tür", EnumSec<CariTuru>(t => t switch { CariTuru.Musteri => "Müşteri", CariTuru.Tedarikci => "Tedarikçi", _ => "Müşteri + tedarikçi" }), c.Tur)
            .Metin("tel", "Telefon", c.Telefon).Metin("eposta", "E-posta", c.Eposta)
            .Gelismis("Vergi, adres ve açılış bakiyesi")
            .Metin("vno", "VKN / TCKN", c.VergiNo, ipucu: "10 ya da 11 hane")
            .Metin("vd", "Vergi dairesi", c.VergiDairesi)
            .Para("acilis", "Açılış bakiyesi", c.AcilisKurus, ipucu: "+ alacak, − borç")
            .CokSatir("adres", "Adres", c.Adres)
            .CokSatir("aciklama", "Açıklama", c.Aciklama)
            .Onay("aktif", "Aktif", c.Id == 0 || c.Aktif);
        FormPaneli(c.Id == 0 ? "Yeni cari" : "Cariyi düzenle", f, () =>
        {
            M.CariKaydet(new Cari
            {
                Id = c.Id, Ad = f.Metin("ad"), Tur = f.Secili<CariTuru>("tur"),
                VergiNo = f.Metin("vno"), VergiDairesi = f.Metin("vd"), Telefon = f.Metin("tel"), Eposta = f.Metin("eposta"),
                AcilisKurus = f.Para("acilis"), Adres = f.Metin("adres"), Aciklama = f.Metin("aciklama"), Aktif = f.Onay("aktif")
            });
            Bildirim.Goster("Cari kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
        // Drafts are used only for new accounts, never for edits.
        if (c.Id == 0) TaslakKullan(f, "cari");
    }
    private void Ac(Cari c)
    {
        var t = new Tablo();
        // Rows with an empty No show no date. Zero debit or credit amounts are shown as blank
        // cells rather than 0.
        t.Kolon<Core.Servisler.EkstreSatir>("Tarih", x => x.No != "" ? x.Tarih : null, KolonTuru.Tarih)
         .Kolon<Core.Servisler.EkstreSatir>("No", x => x.No)
         .Kolon<Core.Servisler.EkstreSatir>("İşlem", x => x.Tur)
         .Kolon<Core.Servisler.EkstreSatir>("Açıklama", x => x.Aciklama, genislik: 2)
         .Kolon<Core.Servisler.EkstreSatir>("Borç", x => x.Borc != 0 ? x.Borc : null, KolonTuru.Para)
         .Kolon<Core.Servisler.EkstreSatir>("Alacak", x => x.Alacak != 0 ? x.Alacak : null, KolonTuru.Para)
         .Kolon<Core.Servisler.EkstreSatir>("Bakiye", x => x.Bakiye, KolonTuru.Para);
        t.Doldur(M.CariEkstre(c.Id));
        t.Grid.MinHeight = 360;
        // The absolute balance is shown, with a suffix from its sign. For example, −1500 is shown
        // as 1500 with "(borcumuz)", and zero gets no suffix.
        var bak = M.CariBakiye(c.Id);
        var govde = Ui.Dikey(
            Ui.Metin($"{c.Kod} · " + (c.VergiNo != "" ? $"VKN/TCKN {c.VergiNo}" : ""), 12, "Metin3", null, true),
            Ui.Metin($"Bakiye: {Para.Yaz(Math.Abs(bak))} " + (bak > 0 ? "(alacağımız)" : bak < 0 ? "(borcumuz)" : ""), 15, "Metin", System.Windows.FontWeights.SemiBold, true),
            Ui.Bosluk(10), t.Grid);
        var eylemler = new List<System.Windows.Controls.Button>();
        // The PDF statement needs both the report-view and export permissions.
        if (Var("rapor.gor") && Var("disa.aktar"))
            eylemler.Add(Ui.Dugme("Ekstre / mutabakat…", () => BelgeAktar(() => new Core.Cikti.CiktiServisi(Db, O).CariEkstre(c.Id), "Cari ekstre " + c.Ad, "pdf")));
        // The currency-statement button appears only if at least one currency record exists. That
        // is checked each time the panel opens.
        if (Var("disa.aktar") && Db.DovizKayitlari.Any())
            eylemler.Add(Ui.Dugme("Döviz ekstresi…", () =>
            {
                var doviz = Ui.Sor("Döviz ekstresi", "Döviz (USD, EUR, GBP, CHF):", "USD");
                // Cancelling the prompt or entering blank text stops without exporting.
                if (string.IsNullOrWhiteSpace(doviz)) return;
                Kaydet(new Core.Servisler.DovizServisi(Db, O).CariDovizEkstre(c.Id, doviz), "xlsx");
            }));
        eylemler.Add(Ui.Dugme("Görev ekle", () => GorevlerSayfasi.BagliGorev("cari", c.Id, c.Ad + ": "), ipucu: "Bu cariye bağlı görev (arama, tahsilat takibi, ziyaret …)"));
        eylemler.Add(Ui.Dugme("Müşteri 360", () => CrmSayfasi.Musteri360Ac(c.Id), ipucu: "Bakiye, fırsatlar, aktiviteler, ödeme davranışı, risk, garanti ve servis tek pencerede"));
        if (Var("disa.aktar"))
            eylemler.Add(Ui.Dugme("Mutabakat mektubu", () => BelgeAktar(() =>
                new Core.Servisler.FinansAnalizServisi(Db, O).MutabakatMektubu(c.Id, Bugun), "Mutabakat " + c.Ad, "docx"),
                ipucu: "Bugün itibarıyla bakiye + açık belgeler; gönderim mutabakat takibine yazılır"));
        if (Yazabilir("muhasebe", "muhasebe.yaz"))
            eylemler.Add(Ui.Dugme("Risk limiti", () =>
            {
                var analiz = new Core.Servisler.FinansAnalizServisi(Db, O);
                var r = analiz.Risk(c.Id, 0);
                var gir = Ui.Sor("Risk limiti",
                    $"Açık alacak {Para.Yaz(r.AcikAlacak)} + portföydeki çek/senet {Para.Yaz(r.Portfoy)} = {Para.Yaz(r.Toplam)}.\nLimit (TL, 0 = limit yok):",
                    r.Limit > 0 ? Para.Sayi(r.Limit) : "");
                if (gir == null) return;
                // A cancelled prompt has already returned. Blank input is read as 0, which removes
                // the limit, and unreadable text raises IsKuraliHatasi.
                if (!Para.Oku(gir.Trim() == "" ? "0" : gir, out var limit))
                    throw new IsKuraliHatasi("Tutar okunamadı.");
                analiz.RiskLimitiYaz(c.Id, limit);
                Bildirim.Goster(limit > 0 ? "Risk limiti " + Para.Yaz(limit) + "." : "Risk limiti kaldırıldı.", BildirimTuru.Olumlu);
            }));
        if (Yazabilir("muhasebe", "muhasebe.yaz"))
            eylemler.Add(Ui.Dugme("Düzenle", () => Duzenle(c)));
        // Mutabakatlar
        var muts = new Core.Servisler.FinansAnalizServisi(Db, O).Mutabakatlar(c.Id);
        // The reconciliation section is added only when the account has records.
        if (muts.Count > 0)
        {
            var mt = new Tablo()
                .Kolon<Core.Veri.MutabakatKaydi>("Tarih", x => x.Tarih, KolonTuru.Tarih)
                .Kolon<Core.Veri.MutabakatKaydi>("Bakiye", x => x.BakiyeKurus, KolonTuru.Para)
                .Kolon<Core.Veri.MutabakatKaydi>("Durum", x => x.Durum switch
                {
                    Core.Veri.MutabakatDurumu.Mutabik => "Mutabık",
                    Core.Veri.MutabakatDurumu.Itiraz => "İtiraz (" + Para.Yaz(x.KarsiBakiyeKurus ?? 0) + ")",
                    _ => "Gönderildi"
                }, KolonTuru.Rozet, 1.3)
                .Kolon<Core.Veri.MutabakatKaydi>("Not", x => x.Not, genislik: 1.6);
            mt.Doldur(muts);
            mt.Grid.MaxHeight = 160;
            mt.Acildi += x =>
            {
                var kay = (Core.Veri.MutabakatKaydi)x;
                // Only records still in Gonderildi state can be resolved, and only by users with
                // write permission. Double-clicking any other record does nothing.
                if (kay.Durum != Core.Veri.MutabakatDurumu.Gonderildi || !Yazabilir("muhasebe", "muhasebe.yaz")) return;
                var analiz = new Core.Servisler.FinansAnalizServisi(Db, O);
                var mut = Ui.Onayla("Mutabakat sonucu", Tarih.Yaz(kay.Tarih) + " itibarıyla " +
                    Para.Yaz(kay.BakiyeKurus) + " — cari mutabık mı?", "Mutabık");
                // After saving, Ac(c) rebuilds the panel so the statement and reconciliation table
                // are reloaded. The captured c keeps the field values it had when the panel
                // opened.
                if (mut) { analiz.MutabakatSonuc(kay.Id, true); Bildirim.Goster("Mutabık olarak işaretlendi.", BildirimTuru.Olumlu); Ac(c); }
                else
                {
                    var gir = Ui.Sor("İtiraz", "Karşı tarafın bildirdiği bakiye (TL; + bize borçlu):", "");
                    if (gir == null) return;
                    // Unlike the risk limit, blank input is not treated as zero here. It fails to
                    // parse and raises IsKuraliHatasi.
                    if (!Para.Oku(gir, out var karsi)) throw new IsKuraliHatasi("Tutar okunamadı.");
                    // Cancelling the note prompt stores an empty note rather than aborting the
                    // objection.
                    analiz.MutabakatSonuc(kay.Id, false, karsi, Ui.Sor("İtiraz notu", "Açıklama (isteğe bağlı):", "") ?? "");
                    Bildirim.Goster("İtiraz kaydedildi.", BildirimTuru.Olumlu); Ac(c);
                }
            };
            govde.Children.Add(Ui.Bosluk(10));
            govde.Children.Add(Ui.Stil("Mutabakatlar", "BolumBaslik"));
            govde.Children.Add(Ui.Metin("Sonucu girmek için satıra çift tıklayın.", 11.5, "Metin3", null, true));
            govde.Children.Add(mt.Grid);
        }
        // The panel width is set before PanelAc opens the panel.
        PanelGenislik = 820;
        PanelAc(c.Ad, govde, eylemler.ToArray());
    }
}
