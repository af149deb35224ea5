namespace WelvoLia.Core.Cikti;

/// <summary>Çıktı dosyasının biçimi.</summary>
public enum CiktiBicimi { Xlsx, Docx, Pdf, Csv }

/// <summary>Listeden dışa aktarmada hangi satırların alınacağı.</summary>
public enum DisaKapsam { Gorunen, Secililer, Tumu }
