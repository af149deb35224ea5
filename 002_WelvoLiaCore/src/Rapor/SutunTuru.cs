namespace WelvoLia.Core.Rapor;

/// <summary>Rapor sütununun değer türü: hücrenin nasıl yazılacağını ve toplanıp toplanmayacağını belirler.</summary>
public enum SutunTuru { Metin, Para, Miktar, Sayi, Tarih, TarihSaat, Sure, Yuzde }
