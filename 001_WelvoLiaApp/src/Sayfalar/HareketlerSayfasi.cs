/*
 * Lists cash movements (collections, payments and transfers between accounts) in a table, opens a
 * form to record a new one, and shows a read-only detail panel with cancel and receipt actions.
 * Yenile loads account and counterparty name maps into _h and _c before filling the table, and
 * both the column lambdas and Ac read those maps. Form builds its fields by movement type. On
 * save, transfers go to MuhasebeServisi, while other types go to FinansGirisServisi together with
 * the split read from OdemeBlok. Records are cancelled through HareketIptal rather than removed.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

internal static class MuhasebeOrtakListe
{
    public static readonly string[] Yontem = ["Havale/EFT", "Nakit", "Kredi kartı", "Çek", "Senet", "Sanal POS", "Diğer"];
}

public sealed class HareketlerSayfasi : Sayfa, IEylemSayfasi
{
    private readonly Tablo _t = new();
    /// <summary>
    /// Account id to name, rebuilt on every Yenile; a missing id yields null in the table and "" in
    /// the detail panel.
    /// </summary>
    private Dictionary<int, string> _h = [];
    /// <summary>
    /// Counterparty id to name, rebuilt alongside _h in Yenile.
    /// </summary>
    private Dictionary<int, string> _c = [];
    /// <summary>
    /// Set by each non-transfer Form call and read in that form's save callback to split the amount
    /// across accounts.
    /// </summary>
    private OdemeBlok? _ob;

    public HareketlerSayfasi() : base("Tahsilat ve ödemeler", "Belgeye bağlı ya da belgesiz cari tahsilat / ödemeleri ve hesaplar arası virman. Kayıt silinmez; iptal edilir.") { }

    /// <summary>
    /// Builds a fresh service on every access, bound to the current Db and O.
    /// </summary>
    private MuhasebeServisi M => new(Db, O);

    protected override void Kur()
    {
        _t.Kolon<Hareket>("Tarih", h => (object)h.Tarih, KolonTuru.Tarih, 1)
          .Kolon<Hareket>("No", h => h.No, KolonTuru.Metin, 1)
          .Kolon<Hareket>("İşlem", h => MuhasebeServisi.TurAd(h.Tur), KolonTuru.Metin, 1)
          .Kolon<Hareket>("Hesap", h => h.Tur == HareketTuru.Virman
              ? ($"{_h.GetValueOrDefault(h.HesapId)} → {_h.GetValueOrDefault(h.HedefHesapId ?? 0)}")
              : _h.GetValueOrDefault(h.HesapId), KolonTuru.Metin, 1.6)
          .Kolon<Hareket>("Cari", h => h.CariId is { } cid ? _c.GetValueOrDefault(cid) : "", KolonTuru.Metin, 1.8)
          .Kolon<Hareket>("Açıklama", h => h.Aciklama, KolonTuru.Metin, 1.6)
          .Kolon<Hareket>("Tutar", h => (object)h.TutarKurus, KolonTuru.Para, 1)
          .Kolon<Hareket>("Durum", h => h.Iptal ? "İptal" : "Geçerli", KolonTuru.Rozet, 1,
              h => h.Iptal ? "#33EF5F57" : null);
        _t.Acildi += o => Ac((Hareket)o);

        // The create actions are added only when the user has muhasebe write rights.
        if (Yazabilir("muhasebe", "muhasebe.yaz"))
        {
            Eylem("+ Tahsilat", () => Form(HareketTuru.Tahsilat), "BirincilDugme", "Yeni tahsilat (Ctrl+N)");
            Eylem("+ Ödeme", () => Form(HareketTuru.Odeme));
            Eylem("Virman", () => Form(HareketTuru.Virman), "", "Hesaplar arası transfer");
        }
        DisaAktarEylemleri(k => _t.RaporTablosu("Tahsilat ve ödemeler", "", k), _t);
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile()
    {
        _h = Db.Hesaplar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        _c = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Sorted newest first, with id breaking ties on the same date, and capped at 5,000 rows.
        _t.Doldur(Db.Hareketler.AsNoTracking().OrderByDescending(h => h.Tarih).ThenByDescending(h => h.Id).Take(5_000).ToList());
    }

    public override void Yeni()
    {
        if (Yazabilir("muhasebe", "muhasebe.yaz")) Form(HareketTuru.Tahsilat);
    }

    public bool IslemYap(string kod)
    {
        // Unknown codes return false. Known codes return true even when the user lacks write
        // rights and no form opens.
        var tur = kod switch { "tahsilat" => HareketTuru.Tahsilat, "odeme" => HareketTuru.Odeme, "virman" => HareketTuru.Virman, _ => (HareketTuru?)null };
        if (tur is null) return false;
        if (Yazabilir("muhasebe", "muhasebe.yaz")) Form(tur.Value);
        return true;
    }

    private void Form(HareketTuru tur)
    {
        var f = new Form();
        if (tur == HareketTuru.Virman)
        {
            f.Secim("hesap", "Kaynak hesap", Hesaplar(), null, true).Secim("hedef", "Hedef hesap", Hesaplar(), null, true)
             .Para("tutar", "Tutar").Tarih("tarih", "Tarih", Bugun);
        }
        else
        {
            f.Secim("cari", tur == HareketTuru.Tahsilat ? "Kimden (cari)" : "Kime (cari)", Cariler(true), null, false, true, "", true, true)
             .Para("tutar", "Tutar");
            // Offers only open documents on the matching side: a collection lists receivables
            // (Alacak true) and a payment lists payables, each labelled with its remaining
            // balance.
            var belgeler = M.AcikBelgeler().Where(x => x.Alacak == (tur == HareketTuru.Tahsilat))
                .Select(x => new Secenek(x.Belge.Id, $"{x.Belge.No} {x.Belge.BelgeNo} · kalan {Para.Yaz(x.Kalan)}")).ToList();
            f.Secim("belge", "Kapatılacak belge (isteğe bağlı)", belgeler, null, false, true, "", true, true).Tarih("tarih", "Tarih", Bugun);
            // The flag tells the block whether it is handling a collection or a payment.
            _ob = new OdemeBlok(f, tur == HareketTuru.Tahsilat);
        }
        // The advanced section's heading names the site picker only when the picker below is
        // actually added.
        f.Gelismis("Açıklama" + (tur != HareketTuru.Virman && O.ModulAcik("santiye") ? " ve şantiye" : ""));
        if (tur != HareketTuru.Virman && O.ModulAcik("santiye")) f.Secim("santiye", "Şantiye (isteğe bağlı)", Santiyeler());
        f.CokSatir("aciklama", "Açıklama", "");

        FormPaneli(MuhasebeServisi.TurAd(tur), f, () =>
        {
            var h = new Hareket
            {
                Tur = tur, Tarih = f.TarihZorunlu("tarih"), TutarKurus = f.Para("tutar"),
                Aciklama = f.Metin("aciklama"),
            };
            Hareket kaydedilen;
            if (tur == HareketTuru.Virman)
            {
                // The source account is created as required, so a selection is assumed here. The
                // target stays nullable.
                h.HesapId = f.SeciliId("hesap")!.Value;
                h.HedefHesapId = f.SeciliId("hedef");
                kaydedilen = M.OdemeTahsilatKaydet(h);
            }
            else
            {
                h.CariId = f.SeciliId("cari");
                h.BelgeId = f.SeciliId("belge");
                if (O.ModulAcik("santiye")) h.SantiyeId = f.SeciliId("santiye");
                // Oku splits the entered amount. The movement's own account comes from that split,
                // and defaults to 0 when the split names none.
                var parca = _ob!.Oku(h.TutarKurus);
                h.HesapId = parca.HesapId.GetValueOrDefault();
                kaydedilen = new FinansGirisServisi(Db, O).OdemeKaydet(h, parca);
            }
            // With cancel rights, the notice offers an undo that cancels the just-saved record by
            // id and reloads the list. Otherwise a plain notice is shown.
            if (Var("muhasebe.iptal"))
                Bildirim.Eylemli($"{kaydedilen.No} kaydedildi.", "Geri al", () =>
                {
                    M.HareketIptal(kaydedilen.Id, "Kaydedildikten hemen sonra geri alındı");
                    Bildirim.Goster($"{kaydedilen.No} iptal edildi.", BildirimTuru.Olumlu);
                    Yenile();
                });
            else Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
        // Drafts are kept per movement type, for example "hareket:Tahsilat", so a collection draft
        // does not fill a payment form.
        TaslakKullan(f, "hareket:" + tur);
    }

    private void Ac(Hareket h)
    {
        var f = new Form().SaltOkunur("İşlem", MuhasebeServisi.TurAd(h.Tur)).SaltOkunur("Tarih", Tarih.Yaz(h.Tarih))
            .SaltOkunur("Tutar", Para.Yaz(h.TutarKurus)).SaltOkunur("Hesap", _h.GetValueOrDefault(h.HesapId, ""))
            .SaltOkunur("Cari", h.CariId is { } c ? _c.GetValueOrDefault(c, "") : "—").SaltOkunur("Yöntem", h.Yontem)
            .SaltOkunur("Kaydeden", h.Olusturan).SaltOkunur("Kayıt zamanı", Tarih.Yaz(h.OlusturmaZamani))
            .SaltOkunur("Açıklama", h.Aciklama, true);
        // Optional details appear only when filled: a non-empty text or a positive count or
        // amount.
        if (h.KartBanka != "") f.SaltOkunur("Banka / POS", h.KartBanka);
        if (h.Taksit > 0) f.SaltOkunur("Taksit", h.Taksit.ToString());
        if (h.KomisyonKurus > 0) f.SaltOkunur("Komisyon", Para.Yaz(h.KomisyonKurus) + (h.KomisyonBelgeId is { } kbo ? $" (gider belgesi #{kbo})" : ""));
        if (h.Referans != "") f.SaltOkunur("Referans", h.Referans);
        if (h.KarsiIban != "") f.SaltOkunur("Karşı IBAN", h.KarsiIban);
        // The due date is shown only together with a cheque or note number.
        if (h.EvrakNo != "") f.SaltOkunur("Çek / senet no", h.EvrakNo).SaltOkunur("Vade", Tarih.Yaz(h.EvrakVade));
        if (h.IlgiliKisi != "") f.SaltOkunur("İlgili kişi / firma", h.IlgiliKisi);
        if (h.OdemeGrubu != "") f.SaltOkunur("Parçalı ödeme", h.OdemeGrubu);
        if (h.Iptal) f.SaltOkunur("İptal nedeni", h.IptalNedeni, true);

        var dugmeler = new List<System.Windows.Controls.Button>();
        // Cancelling is offered only for live records with cancel rights; a blank reason aborts
        // without changes.
        if (!h.Iptal && Yazabilir("muhasebe", "muhasebe.iptal"))
            dugmeler.Add(Ui.Dugme("İptal et", () =>
            {
                var nedeni = Ui.Sor("Kaydı iptal et", "İptal nedeni (kayıt silinmez):");
                if (string.IsNullOrWhiteSpace(nedeni)) return;
                M.HareketIptal(h.Id, nedeni);
                Bildirim.Goster("İptal edildi.", BildirimTuru.Olumlu);
                PanelKapat();
                Yenile();
            }, "TehlikeDugme"));
        // Receipts exist for collections and payments only, not for transfers.
        if (h.Tur != HareketTuru.Virman && Var("disa.aktar"))
            dugmeler.Add(Ui.Dugme(h.Tur == HareketTuru.Tahsilat ? "Tahsilat makbuzu…" : "Tediye makbuzu…", () =>
                BelgeAktar(() => new SektorBelgeleri(Db, O).Makbuz(h.Id),
                    (h.Tur == HareketTuru.Tahsilat ? "Tahsilat makbuzu " : "Tediye makbuzu ") + h.No)));

        PanelGenislik = 560;
        // The attachments section gets Ac(h) as its callback, so the panel can be rebuilt for the
        // same captured record.
        PanelAc(h.No, Ui.Dikey(f.Ciz(2), FinansEkleri.Bolum(null, h.Id, () => Ac(h))), dugmeler.ToArray());
    }
}
