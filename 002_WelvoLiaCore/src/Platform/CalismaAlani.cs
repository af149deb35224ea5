namespace WelvoLia.Core.Platform;

// Çalışma alanı modeli: bir kabuk hedefi altındaki ekranlar gruplanır ve
// her ekranın bir Seviyesi vardır.

/// <summary>Bir çalışma alanındaki görünüm gruplaması.</summary>
public sealed record AlanGrubu(string Baslik, List<AlanEkrani> Ekranlar);

/// <summary>Bir kabuk hedefi için <b>çalışma alanı</b> tanımı.</summary>
public sealed record CalismaAlani(KabukHedefi Hedef, List<AlanGrubu> Gruplar)
{
    public IEnumerable<AlanEkrani> Ekranlar => Gruplar.SelectMany(g => g.Ekranlar);

    /// <summary>Modül sekme şeridi: Seviye-1 ekranlar (en fazla 6). Seviye-1 yoksa
    /// ilk ekran tek başına sekme olur.</summary>
    public List<string> Sekmeler
    {
        get
        {
            // Tabs follow group order, then screen order; a seventh Seviye-1 screen falls into
            // Digerleri.
            var s = Ekranlar.Where(e => e.Seviye == 1).Select(e => e.Anahtar).Take(6).ToList();
            // With no Seviye-1 screen, the first screen becomes the only tab; an area with no
            // screens yields an empty list.
            if (s.Count == 0)
            {
                var ilk = Ekranlar.FirstOrDefault();
                if (ilk is not null) s.Add(ilk.Anahtar);
            }
            return s;
        }
    }

    /// <summary><i>Diğerleri</i> menüsü: Sekmelerde yer almayan modül ekranları.</summary>
    public List<AlanEkrani> Digerleri
    {
        // Membership is tested against the tab keys, so when two screens share a key, every screen
        // with that key leaves the menu once one of them is a tab.
        get { var s = Sekmeler; return Ekranlar.Where(e => !s.Contains(e.Anahtar)).ToList(); }
    }

    /// <summary>Tek ekranlı modül mü?</summary>
    public bool TekEkran => Ekranlar.Count() == 1;
}
