/*
 * Holds one immutable snapshot of a date, two int counts, four long amounts and three lists, built
 * in one constructor call and read back through init-only properties or positional deconstruction.
 */
namespace WelvoLia.Core.Servisler;

/// <summary>
/// Record equality compares the lists by reference, so two instances with equal list contents but
/// distinct list objects are unequal, and a with-copy shares the same lists.
/// </summary>
public sealed record AdisyonGunSonu
{
    /// <summary>
    /// The lists are stored as passed, without copying or null checks, so later changes the caller
    /// makes to them show through this record.
    /// </summary>
    public AdisyonGunSonu(DateOnly Gun, int Adisyon, int Kisi,
        long Ciro, long Ikram, long Indirim, long IptalTutar,
        List<(string Ad, long Tutar)> Odemeler,
        List<(string Kategori, decimal Miktar, long Tutar)> Kategoriler,
        List<string> Iptaller)
    {
        this.Gun = Gun;
        this.Adisyon = Adisyon;
        this.Kisi = Kisi;
        this.Ciro = Ciro;
        this.Ikram = Ikram;
        this.Indirim = Indirim;
        this.IptalTutar = IptalTutar;
        this.Odemeler = Odemeler;
        this.Kategoriler = Kategoriler;
        this.Iptaller = Iptaller;
    }

    public DateOnly Gun { get; init; }
    public int Adisyon { get; init; }
    public int Kisi { get; init; }
    public long Ciro { get; init; }
    public long Ikram { get; init; }
    public long Indirim { get; init; }
    public long IptalTutar { get; init; }
    public List<(string Ad, long Tutar)> Odemeler { get; init; }
    public List<(string Kategori, decimal Miktar, long Tutar)> Kategoriler { get; init; }
    public List<string> Iptaller { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so positional deconstruction lines up
    /// with construction, and reordering either one silently shifts callers' values.
    /// </summary>
    public void Deconstruct(out DateOnly Gun, out int Adisyon, out int Kisi,
        out long Ciro, out long Ikram, out long Indirim, out long IptalTutar,
        out List<(string Ad, long Tutar)> Odemeler,
        out List<(string Kategori, decimal Miktar, long Tutar)> Kategoriler,
        out List<string> Iptaller)
    {
        Gun = this.Gun;
        Adisyon = this.Adisyon;
        Kisi = this.Kisi;
        Ciro = this.Ciro;
        Ikram = this.Ikram;
        Indirim = this.Indirim;
        IptalTutar = this.IptalTutar;
        Odemeler = this.Odemeler;
        Kategoriler = this.Kategoriler;
        Iptaller = this.Iptaller;
    }
}
