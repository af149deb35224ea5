using WelvoLia.Core.Guvenlik;

namespace WelvoLia.Core.Platform;

/// <summary>Sol menünün lisansa ve seçili sisteme göre iskeleti. Tek kaynak.
///
/// <para>"firma" seçiliyken etkin sistemlerin tümünün grupları tek menüde birleşir; öbür sistemler
/// <see cref="EkranKatalogu.SistemMenu"/>'deki kendi gruplarını kullanır.</para></summary>
public static class MenuSecimi
{
    /// <summary>Bir ekran tanımını bu oturum görebilir mi? Tek doğruluk.</summary>
    public static bool Yetkili(EkranKaydi e, Oturum o, bool personelBagli)
        => (e.Modul == "" || o.ModulAcik(e.Modul)) && (e.Yetki == "" || o.Var(e.Yetki))
        // Kartsız hesabın "Personelim" ekranı kapalı.
        && !(e.Anahtar == "personel/hesabim" && !personelBagli)
        // "Depolar" yalnız stok, makine ya da atölye modülü açıksa görünür.
        && !(e.Anahtar == "tanim/depolar" && !o.ModulAcik("stok") && !o.ModulAcik("makine") && !o.ModulAcik("atolye"));

    /// <summary>Seçilen sistemin menü grupları (grup, ekran anahtarları). "firma" dışındaki sistemler
    /// <see cref="EkranKatalogu.SistemMenu"/>'deki tanımı döndürür (tanım yoksa <c>null</c>); "firma" ise etkin
    /// sistemlerin gruplarını birleştirir.</summary>
    public static (string Grup, string[] Ekranlar)[]? Gruplar(EtkinSistem s, IReadOnlyList<EtkinSistem> etkin)
    {
        var menu = EkranKatalogu.SistemMenu;
        var sistem = s.Sistem.Kod;
        // Other systems return their table unchanged. A null result makes Duzen fall back to the
        // whole catalog.
        if (sistem != "firma")
            return menu.TryGetValue(sistem, out var anahtarTanimi) ? anahtarTanimi : null;

        var sira = new List<string>();
        var g = new Dictionary<string, List<string>>();
        // Groups keep their first-seen order, and a screen already listed in the same group is
        // skipped. The same screen may still appear in two groups.
        void Ekle(string grup, IEnumerable<string> ekr) { if (!g.TryGetValue(grup, out var l)) { g[grup] = l = []; sira.Add(grup); } foreach (var x in ekr) if (!l.Contains(x)) l.Add(x); }
        // The empty group is created first so it always leads the menu.
        Ekle("", ["genel"]);

        // Menü tanımı olan etkin sistemlerin grupları ("" ve "GENEL" dışında).
        var tanimli = etkin.Where(e => menu.ContainsKey(e.Sistem.Kod)).ToList();
        // "GENEL" is held back here so it lands after the catalog groups added below.
        foreach (var e in tanimli)
            foreach (var (grup, ekranlar) in menu[e.Sistem.Kod])
                if (grup is not ("" or "GENEL"))
                    Ekle(grup, ekranlar);

        // Menü tanımı olmayan sistemler: modüllerine bağlı katalog ekranları, katalog grubuna göre.
        foreach (var m in etkin.Where(e => e.Sistem.Kod is not ("firma" or "klasik") && !menu.ContainsKey(e.Sistem.Kod)))
        {
            // Dependent modules count too, so their screens appear under this system.
            var mod = m.Sistem.Moduller.Concat(m.Sistem.Bagimli).ToHashSet();
            // Screens with an empty Modul are left out because they belong to the general box.
            foreach (var q in EkranKatalogu.Hepsi.Where(x => x.Modul != "" && mod.Contains(x.Modul)).GroupBy(x => x.Grup))
                Ekle(q.Key, q.Select(x => x.Anahtar));
        }

        // "GENEL" grubu en sonda.
        foreach (var r in tanimli)
            foreach (var (grup, ekranlar) in menu[r.Sistem.Kod])
                if (grup == "GENEL")
                    Ekle(grup, ekranlar);

        // In the empty group only "genel" survives, even if a catalog group with an empty name
        // added more screens.
        return [.. sira.Select(x => (x, g[x].Where(k => x != "" || k == "genel").ToArray()))];
    }

    /// <summary>Menü düzeni: (grup, ekran anahtarı) çiftleri, yalnız yetkili ekranlar.</summary>
    public static List<(string Grup, string Anahtar)> Duzen(EtkinSistem? aktif, IReadOnlyList<EtkinSistem> etkin, Oturum o, bool personelBagli)
    {
        // Keys missing from the catalog are dropped silently.
        if (aktif is not null && Gruplar(aktif, etkin) is { } gruplar)
            return [.. gruplar.SelectMany(g => g.Ekranlar.Where(k => EkranKatalogu.Bul(k) is { } e && Yetkili(e, o, personelBagli)).Select(k => (Grup: g.Grup, Anahtar: k)))];

        // Grup tanımı yoksa katalogdaki yetkili ekranlar; etkin sistem yoksa yalnız genel-kutu (boş Modul) ekranları.
        return [.. EkranKatalogu.Hepsi.Where(e => Yetkili(e, o, personelBagli) && (aktif is not null || e.Modul == "")).Select(e => (Grup: e.Grup, Anahtar: e.Anahtar))];
    }

    /// <summary>Çekirdek modüller: "firma" için etkin sistemlerin tüm modülleri, öbürleri için sistemin kendi modülleri.</summary>
    public static IReadOnlyCollection<string> Cekirdek(EtkinSistem? aktif, IReadOnlyList<EtkinSistem> etkin)
        => aktif is null ? [] : aktif.Sistem.Kod == "firma" ? [.. etkin.SelectMany(e => e.Sistem.Moduller).Distinct()] : aktif.Sistem.Moduller;

    /// <summary>Kabuk kimliği: sistemin kendi kodu; <c>firma</c> ise tek etkin sistem varsa onun kodu, yoksa <c>null</c>.</summary>
    public static string? KabukSistemi(EtkinSistem? aktif, IReadOnlyList<EtkinSistem> etkin) => aktif?.Sistem.Kod switch
    {
        null => null,
        "firma" => etkin.Count == 1 ? etkin[0].Sistem.Kod : null,
        var kod => kod,
    };

    /// <summary>İlk giriş sistemi: varsa "firma", yoksa ilk etkin sistem.</summary>
    public static EtkinSistem? Baslangic(IReadOnlyList<EtkinSistem> etkin)
    {
        var firma = Sistemler.FirmaGeneli(etkin);
        // Null when no system is enabled.
        return firma ?? (etkin.Count >= 1 ? etkin[0] : null);
    }

    public static (Kabuk Kabuk, EtkinSistem? Aktif, List<string> EkranAnahtarlari) Hesapla(Oturum o, bool personelBagli, EtkinSistem? aktif = null)
    {
        var etkin = Sistemler.Etkin(o.Lisans.Icerik);
        // Can stay null, and Duzen then shows only empty-Modul screens.
        aktif ??= Baslangic(etkin);
        var duzen = Duzen(aktif, etkin, o, personelBagli);
        // Distinct is needed because one screen may appear under several groups.
        return (KabukDuzeni.Kur(duzen, KabukSistemi(aktif, etkin), Cekirdek(aktif, etkin)), aktif, [.. duzen.Select(x => x.Anahtar).Distinct()]);
    }
}
