/*
 * Builds one person's finance statement by merging finance movements and expense records into a
 * single date-ordered list that carries three running balances: wage, advance and expense. The
 * links from those records to cash movements and documents are loaded first, so each row can list
 * its accounting references. Rows before the start date only feed the balances. When a start date
 * is given, the first visible row is preceded by a carry-forward row.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Bir personelin <b>finans ekstresi</b>: hakediş/maaş/avans/iade/masraf avansı/mahsup/kesinti + (onaylanmış)
/// masraflar — borç‑alacak bakiyesiyle.
/// Ücretli maaş/prim hareketleri <b>UcretGorur</b> yetkisi ister.</summary>
public sealed partial class PersonelFinansServisi : ServisTemeli
{
    public List<PfEkstreSatir> Ekstre(int personelId, DateOnly? bas = null, DateOnly? bit = null, bool iptallerDahil = false)
    {
        GorDenetle(personelId);
        var ucret = UcretGorur(personelId);
        var kasalar = Db.Hesaplar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Ids are collected first so that links matching either a finance row or an expense row
        // are fetched in a single query.
        var fIds = Db.PersonelFinansHareketleri.AsNoTracking().Where(x => x.PersonelId == personelId).Select(x => x.Id).ToList();
        var mIds = Db.PersonelMasraflari.AsNoTracking().Where(x => x.PersonelId == personelId).Select(x => x.Id).ToList();
        var baglar = Db.PersonelFinansBaglari.AsNoTracking().Where(b => fIds.Contains(b.FinansId) || (b.MasrafId != null && mIds.Contains(b.MasrafId.Value))).ToList();
        var hIds = baglar.Where(b => b.HareketId != null).Select(b => b.HareketId!.Value).Distinct().ToList();
        var bIds = baglar.Where(b => b.BelgeId != null).Select(b => b.BelgeId!.Value).Distinct().ToList();
        var hrNo = Db.Hareketler.AsNoTracking().Where(x => hIds.Contains(x.Id)).ToDictionary(x => x.Id, x => (x.No, x.Iptal));
        var blNo = Db.Belgeler.AsNoTracking().Where(x => bIds.Contains(x.Id)).ToDictionary(x => x.Id, x => (x.No, x.Durum));
        // Formats each matching link as a cash-movement or document number, drops links that carry
        // neither, and joins the rest with commas.
        string MuhasebeBaglari(Func<PersonelFinansBag, bool> p)
        { var pa = baglar.Where(p).Select(b => b.HareketId != null ? $"Kasa: {hrNo.GetValueOrDefault(b.HareketId.Value).No}" : b.BelgeId != null ? $"Pazar yerinden: {blNo.GetValueOrDefault(b.BelgeId.Value).No}" : "").Where(s => s != "").ToList(); return string.Join(", ", pa); }
        // Kat is 0 for finance rows and 1 for expenses, so on the same date finance rows sort
        // first.
        var list = new List<(DateOnly Tarih, int Kat, int Id, string No, string Tur, string Aciklama, long Tutar, long? Ucret, long? Avans, long? Masraf, string Durum, string Muhasebe, int? FinansId, int? MasrafId, bool Iptal)>();
        foreach (var x in Db.PersonelFinansHareketleri.AsNoTracking().Where(x => x.PersonelId == personelId).ToList())
        {
            // Wage-type rows are hidden entirely when the caller lacks wage visibility, so they
            // also stay out of every balance.
            if (!ucret && UcretTuru(x.Tur)) continue;
            if (x.Iptal && !iptallerDahil) continue;
            // h, a and o feed the wage, advance and expense balances; a column stays null when the
            // type does not affect it.
            long? h = null, a = null, o = null; var t = x.TutarKurus;
            switch (x.Tur)
            {
                case PfTur.HakEdis: case PfTur.Yardim: h = t; break;
                case PfTur.MaasAvansi: case PfTur.MaasOdemesi: h = -t; break;
                // A deduction of 500 with AvansaMahsup set lowers both the wage and advance
                // balances by 500.
                case PfTur.Kesinti: h = -t; if (x.AvansaMahsup) a = -t; break;
                case PfTur.MasrafAvansi: case PfTur.HarcirahAvansi: case PfTur.DigerAvans: a = t; break;
                case PfTur.AvansIadesi: a = -t; break;
                case PfTur.AvansMahsup: a = -t; o = -t; break;
                case PfTur.MasrafOdemesi: o = -t; break;
            }
            var ack = x.Aciklama;
            if (x.DonemYil != null && x.DonemAy != null) ack = $"{Tarih.AyAdi(x.DonemAy.Value)} {x.DonemYil}" + (ack != "" ? " · " + ack : "");
            if (x.HesapId != null) ack += (ack != "" ? " · " : "") + kasalar.GetValueOrDefault(x.HesapId.Value, "");
            if (x.Odeyen != "") ack += " · ödeyen: " + x.Odeyen;
            // Cancelled rows keep their amount but add null to every balance, so they are listed
            // without moving any total.
            list.Add((x.Tarih, 0, x.Id, x.No, TurAd(x.Tur), ack, t, x.Iptal ? null : h, x.Iptal ? null : a, x.Iptal ? null : o, x.Iptal ? "İptal: " + x.IptalNedeni : "", MuhasebeBaglari(b => b.FinansId == x.Id), x.Id, null, x.Iptal));
        }
        foreach (var x in Db.PersonelMasraflari.AsNoTracking().Where(x => x.PersonelId == personelId).ToList())
        {
            if (x.Durum == MasrafDurum.Iptal && !iptallerDahil) continue;
            long? a = null, o = null;
            // Only approved expenses move balances: spending from an advance lowers the advance,
            // and out-of-pocket spending raises the expense balance.
            if (x.Durum == MasrafDurum.Onaylandi)
            {
                if (x.Kaynak == MasrafKaynak.Avanstan) a = -x.TutarKurus; // avansı mahsup eder
                else if (x.Kaynak == MasrafKaynak.Cebinden) o = x.TutarKurus; // personele borç
            }
            var ack = KategoriAd(x.Kategori) + " · " + KaynakAd(x.Kaynak) + (x.Satici != "" ? " · " + x.Satici : "") + (x.Aciklama != "" ? " · " + x.Aciklama : "");
            var dur = DurumAd(x.Durum) + (x.Durum == MasrafDurum.Reddedildi && x.RedNedeni != "" ? ": " + x.RedNedeni : "");
            list.Add((x.Tarih, 1, x.Id, x.No, "Masraf", ack, x.TutarKurus, null, a, o, dur, MuhasebeBaglari(b => b.MasrafId == x.Id), null, x.Id, x.Durum == MasrafDurum.Iptal));
        }
        // The date, Kat, Id ordering keeps the running balances deterministic.
        list = list.OrderBy(x => x.Tarih).ThenBy(x => x.Kat).ThenBy(x => x.Id).ToList();
        long hb = 0, ab = 0, ob = 0;
        var satirlar = new List<PfEkstreSatir>();
        foreach (var x in list)
        {
            // Totals are accumulated before the date filter, so rows outside the range still count
            // toward the carry-forward.
            hb += x.Ucret ?? 0; ab += x.Avans ?? 0; ob += x.Masraf ?? 0;
            if (bas != null && x.Tarih < bas) continue; if (bit != null && x.Tarih > bit) continue;
            // Subtracts the current row from the already-updated totals. If the total was 1000 and
            // the row adds 200, hb is 1200 and the carry-forward is 1000. If no row falls in
            // range, no carry-forward row is added.
            if (bas != null && satirlar.Count == 0) satirlar.Add(new PfEkstreSatir(bas.Value, "", "Devir", "Önceki dönemden devreden bakiye", 0, null, null, null, hb - (x.Ucret ?? 0), ab - (x.Avans ?? 0), ob - (x.Masraf ?? 0), "", "", null, null, false));
            satirlar.Add(new PfEkstreSatir(x.Tarih, x.No, x.Tur, x.Aciklama, x.Tutar, x.Ucret, x.Avans, x.Masraf, hb, ab, ob, x.Durum, x.Muhasebe, x.FinansId, x.MasrafId, x.Iptal));
        }
        return satirlar;
    }
}
