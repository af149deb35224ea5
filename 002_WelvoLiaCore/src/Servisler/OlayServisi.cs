/*
 * Finds conditions that need attention across the business modules, records them as events with a
 * unique text key, and runs the active automation rules on those events. Tara scans the modules
 * the current user may see and queues one Olay per new key, using Yayinla for each. It then saves
 * all new events in a single SaveChanges. Isle reads the unprocessed events and the active rules.
 * For each matching event and rule pair it creates a task or a notification, then logs an
 * OlayIslem record so the pair is not run again. Run Tara before Isle so that new events get
 * processed; TaraVeIsle runs them in that order.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler
{
    /// <summary>Olay izleme, bildirim ve otomasyon. Olay tarayıcısı idempotent
    /// (Olay.Anahtar benzersiz) — her çağrı hedefi tekrar tarar, zaman zaman çalıştırın.</summary>
    public sealed class OlayServisi(Veri.FirmaDb db, Oturum o) : ServisTemeli(db, o)
    {
        /// <summary>
        /// Catalog of event types: code, display label and a third text value (empty for delivery
        /// problems). KuralKaydet only accepts rules whose OlayTuru appears here.
        /// </summary>
        public static readonly OlayTuruTanim[] Turler =
        [
            new("belge.vade_gecti", "Satış belgesinin vadesi geçti (tahsil edilmedi)", "muhasebe"),
            new("odeme.vade_yaklasti", "Alış belgesinin ödeme vadesine 3 gün kaldı", "muhasebe"),
            new("belge.satis", "Satış kesinleşti (son 7 gün; kuralda en az tutar seçilebilir)", "muhasebe"),
            new("tahsilat.alindi", "Tahsilat alındı (son 7 gün)", "muhasebe"),
            new("stok.kritik", "Ürün kritik stok seviyesinin altına indi", "stok"),
            new("isemri.gecikti", "İş emrinin teslim tarihi geçti", "atolye"),
            new("teslimat.sorun", "Teslimatta sorun bildirildi", ""),
            new("sertifika.bitiyor", "Personel sertifikası 30 gün içinde bitiyor", "personel"),
            new("makine.bakim", "Makine bakımı gecikti", "makine")
        ];

        /// <summary>
        /// An unknown code comes back unchanged, so "x.y" yields "x.y" rather than null.
        /// </summary>
        public static string TurAd(string t) => Turler.FirstOrDefault(x => x.Tur == t)?.Ad ?? t;

        /// <summary>
        /// Both conditions must hold: the module must be open and the user must hold the
        /// permission. If either fails, Tara skips that whole section and produces no events for
        /// it.
        /// </summary>
        private bool Acik(string modul, string yetki) => O.ModulAcik(modul) && O.Var(yetki);

        /// <summary>Tekil olay yazar; aynı anahtarlı olay varsa hiçbir şey yapmaz.</summary>
        public bool Yayinla(string anahtar, string tur, string kayitTur, int? kayitId, string ozet,
                            long tutarKurus = 0, int? cariId = null)
        {
            // The key is the event's identity for deduplication, so a blank key is refused rather
            // than stored.
            if (string.IsNullOrWhiteSpace(anahtar)) throw ServisTemeli.Hata("Olay anahtarı boş olamaz.");
            // Checking Local as well as the database catches events added earlier in the same Tara
            // run but not yet saved. Without it, two identical keys in one scan would both be
            // added.
            if (Db.Olaylar.Any(x => x.Anahtar == anahtar) || Db.Olaylar.Local.Any(x => x.Anahtar == anahtar)) return false;
            Db.Olaylar.Add(new Olay
            {
                Anahtar = ServisTemeli.Temiz(anahtar, 200),
                Tur = tur,
                KayitTur = kayitTur,
                KayitId = kayitId,
                Zaman = Simdi,
                Ozet = ServisTemeli.Temiz(ozet, 500),
                TutarKurus = tutarKurus,
                CariId = cariId
            });
            // The event is only added to the context here. The caller must call SaveChanges; Tara
            // does this once at its end.
            return true;
        }

        /// <summary>Tüm modüllerde olay tarar; üretilen olay sayısını döndürür
        /// (aynı anahtar iki kez üretilmez).</summary>
        public int Tara()
        {
            var b = Bugun;
            // Counts only the events actually added, not every candidate the scan visits.
            var n = 0;
            void Yaz(string anahtar, string tur, string kayitTur, int? id, string oz, long tutar = 0, int? cari = null)
            {
                if (Yayinla(anahtar, tur, kayitTur, id, oz, tutar, cari)) n++;
            }

            if (Acik("muhasebe", "muhasebe.gor"))
            {
                foreach (var az in new MuhasebeServisi(Db, O).AcikBelgeler())
                {
                    // Overdue sales use the due date in the key. If the due date is moved, the key
                    // changes and a fresh event can be raised for the same document.
                    if (az.Belge.Tur == BelgeTuru.Satis && az.Belge.Vade is { } vs && vs < b)
                        Yaz($"belge:{az.Belge.Id}:vade:{vs:yyyyMMdd}", "belge.vade_gecti", "Belge", az.Belge.Id,
                            $"{az.Belge.No} vadesi {Tarih.Yaz(vs)} geçti, kalan {Para.Yaz(az.Kalan)}", az.Kalan, az.Belge.CariId);
                    // The window is inclusive at both ends: a purchase due today or in 3 days
                    // qualifies, but one due in 4 days does not.
                    if (az.Belge.Tur == BelgeTuru.Alis && az.Belge.Vade is { } vd && vd >= b && vd <= b.AddDays(3))
                        Yaz($"belge:{az.Belge.Id}:odeme:{vd:yyyyMMdd}", "odeme.vade_yaklasti", "Belge", az.Belge.Id,
                            $"{az.Belge.No} ödemesi {Tarih.Yaz(vd)}, kalan {Para.Yaz(az.Kalan)}", az.Kalan, az.Belge.CariId);
                }
                // Sales and collections from the last seven days are rescanned every day. Their
                // keys carry no date, so each record raises an event at most once.
                var yediGun = b.AddDays(-7);
                foreach (var x in Db.Belgeler.AsNoTracking()
                    .Where(x => x.Tur == BelgeTuru.Satis && x.Durum == BelgeDurumu.Kesin && x.Tarih >= yediGun)
                    .Select(x => new { x.Id, x.No, x.GenelKurus, x.CariId }).ToList())
                    Yaz($"belge:{x.Id}:kesin", "belge.satis", "Belge", x.Id,
                        $"{x.No} satış {Para.Yaz(x.GenelKurus)}", x.GenelKurus, x.CariId);
                foreach (var h in Db.Hareketler.AsNoTracking()
                    .Where(x => x.Tur == HareketTuru.Tahsilat && !x.Iptal && x.Tarih >= yediGun)
                    .Select(x => new { x.Id, x.No, x.TutarKurus, x.CariId }).ToList())
                    Yaz($"hareket:{h.Id}", "tahsilat.alindi", "Hareket", h.Id,
                        $"{h.No} tahsilat {Para.Yaz(h.TutarKurus)}", h.TutarKurus, h.CariId);
            }
            if (Acik("stok", "stok.gor"))
            {
                // The key includes today's date, so a product that stays below its minimum raises
                // one new event per day.
                foreach (var (u, qv) in new StokServisi(Db, O).KritikStoklar())
                    Yaz($"stok:{u.Id}:kritik:{b:yyyyMMdd}", "stok.kritik", "Urun", u.Id,
                        $"{u.Ad}: {qv:0.##} {u.Birim} (min {u.MinStok:0.##})", 0, u.TedarikciCariId);
            }
            if (Acik("atolye", "atolye.gor"))
            {
                // Work orders that are delivered, cancelled or ready are excluded; any other state
                // past its target date counts as late.
                foreach (var i in Db.IsEmirleri.AsNoTracking()
                    .Where(x => x.HedefTeslim < b && x.Durum != IsEmriDurumu.TeslimEdildi && x.Durum != IsEmriDurumu.Iptal && x.Durum != IsEmriDurumu.Hazir)
                    .Select(x => new { x.Id, x.No, x.HedefTeslim, x.CariId }).ToList())
                    Yaz($"isemri:{i.Id}:gecikti:{i.HedefTeslim:yyyyMMdd}", "isemri.gecikti", "IsEmri", i.Id,
                        $"{i.No} teslim tarihi {Tarih.Yaz(i.HedefTeslim)} geçti", 0, i.CariId);
            }
            // Delivery problems are scanned when any one of the three modules is visible to the
            // user.
            if (Acik("atolye", "atolye.gor") || Acik("santiye", "santiye.gor") || Acik("stok", "stok.gor"))
            {
                foreach (var t in Db.Teslimatlar.AsNoTracking()
                    .Where(x => x.Durum == TeslimatDurumu.Sorunlu)
                    .Select(x => new { x.Id, x.No, x.SorunAciklama, x.CariId }).ToList())
                    Yaz($"teslimat:{t.Id}:sorun:{Kisa(t.SorunAciklama)}", "teslimat.sorun", "TeslimatKaydi", t.Id,
                        $"{t.No}: {t.SorunAciklama}", 0, t.CariId);
            }
            if (Acik("personel", "personel.gor"))
            {
                // Certificates with a negative KalanGun are filtered out, so only those still
                // within their remaining days are reported.
                foreach (var u in new PersonelIcServisi(Db, O).BitecekSertifikalar(30).Where(x => x.KalanGun >= 0))
                    Yaz($"sertifika:{u.SertifikaId}:{u.Bitis:yyyyMMdd}", "sertifika.bitiyor", "Sertifika", u.SertifikaId,
                        $"{u.Personel}: {u.Sertifika} {Tarih.Yaz(u.Bitis)} bitiyor");
            }
            if (Acik("makine", "makine.gor"))
            {
                foreach (var m in Db.Makineler.AsNoTracking()
                    .Where(x => x.Aktif && x.SonrakiBakim < b)
                    .Select(x => new { x.Id, x.Ad, x.SonrakiBakim }).ToList())
                    Yaz($"makine:{m.Id}:bakim:{m.SonrakiBakim:yyyyMMdd}", "makine.bakim", "Makine", m.Id,
                        $"{m.Ad} bakımı {Tarih.Yaz(m.SonrakiBakim)} gecikti");
            }
            // Saving once at the end writes all queued events together, and nothing is written
            // when no new key was found.
            if (n > 0) Db.SaveChanges();
            return n;
        }

        /// <summary>
        /// Takes the first 6 bytes of the SHA-256 of the UTF-8 text, giving a 12-character hex
        /// string.
        /// </summary>
        private static string Kisa(string s) =>
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s)), 0, 6);

        /// <summary>Bekleyen olayları eşleşen kurallara göre işler (üretim veya bildirim).
        /// Her olay×kural tek sefer: OlayIslem ile kilitlenir (yeniden denemede tekrarlamaz).</summary>
        public int Isle(int enCok = 300)
        {
            // Rules are loaded once, without tracking, and reused for every event in this run.
            var kurallar = Db.OtomasyonKurallari.AsNoTracking().Where(x => x.Aktif).ToList();
            // Oldest events come first, up to enCok of them. An event with 5 failed attempts is no
            // longer picked until YenidenDene resets it.
            var olaylar = Db.Olaylar.Where(x => !x.Islendi && x.Deneme < 5).OrderBy(x => x.Id).Take(enCok).ToList();
            var b = 0;
            foreach (var ol in olaylar)
            {
                try
                {
                    // Each event is handled separately. An exception for one event is caught below
                    // and recorded, and the loop moves on to the next event.
                    Db.Islem(() =>
                    {
                        // A MinTutarKurus of 0 means no threshold. With a minimum of 100000, an
                        // event of 50000 is skipped. A null CariId matches events for every
                        // account.
                        foreach (var k in kurallar.Where(u => u.OlayTuru == ol.Tur
                            && (u.MinTutarKurus == 0 || ol.TutarKurus >= u.MinTutarKurus)
                            && (u.CariId == null || u.CariId == ol.CariId)))
                        {
                            // A rule already logged for this event is skipped, so a retried event
                            // only runs the rules that have no record yet.
                            if (Db.OlayIslemleri.Any(x => x.OlayId == ol.Id && x.KuralId == k.Id)) continue;
                            // {no} is replaced with the related record's id, or with an empty
                            // string when there is none.
                            var sablon = k.Sablon.Replace("{ozet}", ol.Ozet)
                                .Replace("{tutar}", Para.Yaz(ol.TutarKurus)).Replace("{no}", ol.KayitId?.ToString() ?? "");
                            string sonuc;
                            // Any Eylem other than "gorev" takes the notification branch.
                            if (k.Eylem == "gorev")
                            {
                                var iliski = BaglantiTur(ol.KayitTur);
                                // The title is the template cut to 200 characters, or the type
                                // label if that comes out empty. A link is set only when
                                // BaglantiTur recognises the record type.
                                var g = new GorevServisi(Db, O).Kaydet(new Gorev
                                {
                                    Baslik = ServisTemeli.Temiz(sablon, 200) is { Length: > 0 } bas ? bas : TurAd(ol.Tur),
                                    Aciklama = $"Otomasyon: {k.Ad}\nOlay: {TurAd(ol.Tur)}\n{ol.Ozet}",
                                    AtananId = k.AtananId,
                                    Son = SonTarih(k.SonGun),
                                    Oncelik = ol.Tur is "belge.vade_gecti" or "isemri.gecikti" or "teslimat.sorun"
                                        ? GorevOnceligi.Yuksek : GorevOnceligi.Normal,
                                    BaglantiTur = iliski,
                                    BaglantiId = iliski == "" ? null : ol.KayitId
                                }, null);
                                sonuc = "görev " + g.No;
                            }
                            else
                            {
                                // The notification key combines the rule id and the event id, so
                                // each pair has its own key.
                                Bildir($"otomasyon:{k.Id}:{ol.Id}", "gorev", k.Ad, sablon);
                                sonuc = "bildirim";
                            }
                            Db.OlayIslemleri.Add(new OlayIslem { OlayId = ol.Id, KuralId = k.Id, Zaman = Simdi, Sonuc = sonuc });
                        }
                        // The event is fetched again through the tracked set so that the processed
                        // flag and the cleared error can be saved.
                        var n = Db.Olaylar.First(x => x.Id == ol.Id);
                        n.Islendi = true;
                        n.Hata = "";
                        Db.SaveChanges();
                    });
                    b++;
                }
                catch (Exception e)
                {
                    // On failure the attempt count rises and the message is stored, cut to 500
                    // characters. After the fifth failure the filter in the event query excludes
                    // the event.
                    var n = Db.Olaylar.First(x => x.Id == ol.Id);
                    n.Deneme++;
                    n.Hata = ServisTemeli.Temiz(e.Message, 500);
                    Db.SaveChanges();
                }
            }
            // Only events that finished without an exception are counted.
            return b;
        }

        /// <summary>Verilen gün sayısı sonrasında saat 17; bir saatten yakınsa iki saat sonrası.</summary>
        private DateTime SonTarih(int gun)
        {
            // Negative day counts are clamped to 0. With gun 2 the deadline is 17:00 two days from
            // now. With gun 0 at 16:30, 17:00 is not more than an hour ahead, so the result is
            // 18:30.
            var t = Simdi.Date.AddDays(Math.Max(0, gun)).AddHours(17);
            return t > Simdi.AddHours(1) ? t : Simdi.AddHours(2);
        }

        /// <summary>
        /// An unrecognised record type maps to "", and Isle then leaves BaglantiId null.
        /// </summary>
        private static string BaglantiTur(string kayitTur) => kayitTur switch
        {
            "Belge" => "belge",
            "Hareket" => "hareket",
            "Urun" => "urun",
            "IsEmri" => "isemri",
            "TeslimatKaydi" => "teslimat",
            "Makine" => "makine",
            "Sertifika" => "sertifika",
            _ => ""
        };

        /// <summary>Toplu tarama + işleme.</summary>
        public (int Tarama, int Islendi) TaraVeIsle() => (Tara(), Isle());

        // --- Kurallar ---
        public OtomasyonKurali KuralKaydet(OtomasyonKurali k)
        {
            // Saving a rule is gated by O.GenelYaz with the "ayar.yonet" permission.
            O.GenelYaz("ayar.yonet");
            if (string.IsNullOrWhiteSpace(k.Ad)) throw ServisTemeli.Hata("Kurala ad verin.");
            if (Turler.All(x => x.Tur != k.OlayTuru)) throw ServisTemeli.Hata("Olay türünü seçin.");
            if (k.Eylem is not ("gorev" or "bildirim")) throw ServisTemeli.Hata("Eylem görev ya da bildirim olmalı.");
            // SonGun must lie in 0–365 and the amount threshold cannot be negative.
            if (k.MinTutarKurus < 0 || k.SonGun is < 0 or > 365)
                throw ServisTemeli.Hata("Tutar eksi olamaz; görev süresi 0–365 gün.");
            if (k.AtananId is { } atananX && !Db.Kullanicilar.Any(x => x.Id == atananX && x.Aktif))
                throw ServisTemeli.Hata("Atanan kullanıcı aktif değil.");
            if (k.CariId != null) Bul<Cari>(k.CariId, "Cari");
            // Id 0 creates a new rule stamped with the current user as creator; any other Id loads
            // the existing rule through Bul.
            var r = k.Id == 0 ? Db.OtomasyonKurallari.Add(new OtomasyonKurali { OlusturanId = O.Kullanici.Id }).Entity
                              : Bul<OtomasyonKurali>(k.Id, "Kural");
            r.Ad = ServisTemeli.Temiz(k.Ad, 100);
            r.OlayTuru = k.OlayTuru;
            r.MinTutarKurus = k.MinTutarKurus;
            r.CariId = k.CariId;
            r.Eylem = k.Eylem;
            r.AtananId = k.AtananId;
            // An empty template falls back to "{ozet}", so the event summary becomes the text.
            r.Sablon = ServisTemeli.Temiz(k.Sablon, 300) is { Length: > 0 } sb ? sb : "{ozet}";
            r.SonGun = k.SonGun;
            r.Aktif = k.Aktif;
            Db.SaveChanges();
            return r;
        }

        public List<OtomasyonKurali> Kurallar() => Db.OtomasyonKurallari.AsNoTracking().OrderBy(x => x.Ad).ToList();
        public List<Olay> SonOlaylar(int n = 300) => Db.Olaylar.AsNoTracking().OrderByDescending(x => x.Id).Take(n).ToList();
        /// <summary>
        /// Events that have no processing records do not appear as keys in the result.
        /// </summary>
        public Dictionary<int, List<OlayIslem>> Islemler(IEnumerable<int> olayIdler)
        {
            var ids = olayIdler.ToList();
            return Db.OlayIslemleri.AsNoTracking().Where(x => ids.Contains(x.OlayId)).ToList()
                .GroupBy(x => x.OlayId).ToDictionary(x => x.Key, x => x.ToList());
        }
        /// <summary>
        /// Resetting both fields makes Isle pick the event up again. Rules already logged for it
        /// are still skipped at the OlayIslem check.
        /// </summary>
        public void YenidenDene(int olayId) { O.GenelYaz("ayar.yonet"); var o = Bul<Olay>(olayId, "Olay"); o.Deneme = 0; o.Islendi = false; Db.SaveChanges(); }
    }
}
