/*
 * Handles clicks in the settings page's critical-approval section, and also covers MFA enabling,
 * the second-approval toggle and health PDF export. A click on a pending request opens one of
 * three dialogs, depending on whether the current user is the requester, the next approver, or
 * only an observer. Each decision goes to KritikOnayServisi and the page then refreshes.
 * Delegation handlers create or end a delegation through the same service and rebuild the page
 * with Tekrar.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using static WelvoLia.App.Arayuz.Ui;

namespace WelvoLia.App.Sayfalar;

public sealed partial class AyarlarSayfasi : Sayfa
{
    // Bekleyen kritik onay talebine tıklanınca: geri çekme, bilgi, onay ya da ret.
    private void KritikTalepAc(KritikOnayServisi ko, object x)
    {
        var talep = (KritikOnayTalebi)x;
        // Only pending requests react to a click; decided ones are ignored.
        if (talep.Durum != KritikOnayDurumu.Bekliyor) return;

        var adimlar = ko.Adimlar(talep.Id);
        string sira = adimlar.Count == 0
            ? ""
            : "\n\nOnay sırası:\n" + string.Join("\n", adimlar.Select(a => AdimSatiri(ko, a)));

        // The requester can only withdraw, even if they also appear in the chain, and a withdrawal
        // is stored as a rejection with a fixed reason.
        if (talep.TalepEdenId == O.Kullanici!.Id)
        {
            if (Ui.Onayla("Talebi geri çek", $"#{talep.Id} talebiniz geri çekilsin mi?{sira}", "Geri çek", false))
            {
                ko.Reddet(talep.Id, "Talep eden geri çekti");
                Yenile();
            }
            return;
        }

        if (!ko.SiraBende(talep))
        {
            Ui.Onayla("Onay bekliyor",
                $"#{talep.Id} · {talep.Aciklama}\n\nTalep eden: {talep.TalepEden}{sira}\n\nSıradaki karar sizde değil.",
                "Tamam", false);
            return;
        }

        // Approval is final when at most one step is still pending: with three steps of which two
        // are approved, the count is 1. With no steps the count is 0, so a plain second approval
        // is always final.
        bool sonOnay = adimlar.Count(a => a.Durum == OnayAdimDurumu.Bekliyor) <= 1;
        string baslik = adimlar.Count > 0 ? "Onay zinciri" : "İkinci onay";
        string metin = $"#{talep.Id} · {talep.Aciklama}\n\nTalep eden: {talep.TalepEden}{sira}\n\n"
            + (sonOnay
                ? "Son onay sizde: onaylarsanız işlem sizin oturumunuzla hemen uygulanır."
                : "Onaylarsanız talep sıradaki onaylayana geçer; işlem henüz yapılmaz.");
        if (Ui.Onayla(baslik, metin, sonOnay ? "Onayla ve uygula" : "Onayla", false))
        {
            // Onayla's result picks the message: true means the action was applied, false means
            // the request moved on to the next approver.
            string sonuc = ko.Onayla(talep.Id)
                ? $"#{talep.Id} onaylandı ve uygulandı."
                : $"#{talep.Id} onaylandı; sıradaki onaylayana geçti.";
            Bildirim.Goster(sonuc, BildirimTuru.Olumlu);
            Yenile();
            return;
        }

        // Declining the approval dialog leads to this rejection prompt; a blank or whitespace
        // reason leaves the request pending.
        var gerekce = Ui.Sor("Talebi reddet",
            $"#{talep.Id} talebini reddetmek için gerekçe yazın (boş bırakırsanız talep beklemede kalır):", "", false);
        if (!string.IsNullOrWhiteSpace(gerekce))
        {
            ko.Reddet(talep.Id, gerekce);
            Bildirim.Goster($"#{talep.Id} reddedildi.", BildirimTuru.Olumlu);
            Yenile();
        }
    }

    private static string AdimSatiri(KritikOnayServisi ko, OnayTalepAdimi a)
    {
        string durum = a.Durum switch
        {
            OnayAdimDurumu.Onaylandi => "onayladı: " + a.KararVeren,
            OnayAdimDurumu.Reddedildi => "reddetti",
            OnayAdimDurumu.Atlandi => "atlandı",
            _ => "bekliyor"
        };
        return $"{a.Sira}. {ko.AdimMetni(a)} — " + durum;
    }

    private void MfaKoduOnayla(Action<string, string> etkinlestir, string gizli, Form f)
    {
        etkinlestir(gizli, f.Metin("kod"));
        Bildirim.Goster("MFA etkinleştirildi.", BildirimTuru.Olumlu);
        Tekrar();
    }

    private static void IkinciOnayDegisti(KritikOnayServisi ko, System.Windows.Controls.CheckBox ac) =>
        Ui.Guvenli(() =>
        {
            // An indeterminate checkbox (IsChecked null) counts as turning the feature off.
            ko.AcKapat(ac.IsChecked == true);
            Bildirim.Goster(ac.IsChecked == true ? "İkinci onay açıldı." : "İkinci onay kapatıldı.", BildirimTuru.Olumlu);
        });

    private void VekaletSonlandir(KritikOnayServisi ko, IReadOnlyDictionary<int, string> adlar, object x)
    {
        var vekalet = (OnayVekaleti)x;
        if (Ui.Onayla("Vekâleti sonlandır",
                adlar.GetValueOrDefault(vekalet.VerenId, "") + " → " + adlar.GetValueOrDefault(vekalet.VekilId, "") + " vekâleti şimdi bitsin mi?",
                "Sonlandır", false))
        {
            ko.VekaletBitir(vekalet.Id);
            Tekrar();
        }
    }

    private bool VekaletKaydet(KritikOnayServisi ko, Form vf)
    {
        DateOnly bas = vf.TarihZorunlu("bas");
        DateOnly bit = vf.TarihZorunlu("bit");
        ko.VekaletVer(
            O.Var("ayar.yonet") ? vf.Secili<int>("veren") : O.Kullanici!.Id,
            vf.Secili<int>("vekil"),
            bas == Bugun ? O.Saat.Simdi : bas.ToDateTime(TimeOnly.MinValue),
            bit.ToDateTime(new TimeOnly(23, 59)),
            vf.Metin("not"));
        Bildirim.Goster("Vekâlet kaydedildi.", BildirimTuru.Olumlu);
        Tekrar();
        return true;
    }

    private static void SaglikPdfKaydet(List<SaglikOlcumu> olcumler) =>
        Kaydet(SaglikServisi.Rapor(olcumler), "pdf");
}
