using System;
using System.Windows;

namespace WelvoLia.App.Arayuz
{
    public sealed class Satir
    {
        /// <summary>
        /// Display texts, one per column; defaults to an empty array, never null, so readers can
        /// index or loop without a null check.
        /// </summary>
        public string[] Hucre { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Satırın sıralama değerleri.
        /// </summary>
        public object[] Sira { get; init; } = Array.Empty<object>();

        /// <summary>
        /// İsteğe bağlı, hücre bazında renk değerleri.
        /// </summary>
        public string[] Renk { get; init; } = Array.Empty<string>();

        public object? Kaynak { get; init; }
    }

    /// <summary>
    /// Genislik is a relative width, so 1 is the default share; Renk may be null when the column
    /// has no per-cell colour.
    /// </summary>
    public sealed record Kolon(
        string Baslik,
        Func<object, object?> Deger,
        KolonTuru Tur = KolonTuru.Metin,
        double Genislik = 1,
        Func<object, string?>? Renk = null);

    /// <summary>Sütunun türü: hücre biçimi ve hizası; Rozet renkli etiket olarak çizilir.</summary>
    public enum KolonTuru { Metin, Para, Miktar, Sayi, Tarih, TarihSaat, Sure, Rozet }
}
