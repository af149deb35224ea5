/*
 * Type and status values for an adisyon; nothing else here.
 */
namespace WelvoLia.Core.Veri;

public enum AdisyonTuru { Masa, Paket, GelAl }
public enum AdisyonDurumu { Acik, Kapandi, Iptal }
