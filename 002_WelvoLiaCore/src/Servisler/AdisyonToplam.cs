namespace WelvoLia.Core.Servisler;

/// <summary>Adisyonun tutarları (kuruş): ikram hariç ara toplam, ikram, indirim, servis, genel toplam, ödenen.</summary>
public sealed record AdisyonToplam(long Ara, long Ikram, long Indirim, long Servis, long Genel, long Odenen)
{
    public long Kalan => Genel - Odenen;
}
