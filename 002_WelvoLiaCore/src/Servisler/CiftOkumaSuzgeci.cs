using System;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Aynı kodun kısa aralıkla iki kez okunmasını tek okumaya indirgeyen
/// saf mantık.
/// </summary>
public sealed class CiftOkumaSuzgeci
{
    private readonly TimeSpan _a;
    private string _son="";
    private DateTime _zaman=DateTime.MinValue;

    public CiftOkumaSuzgeci(TimeSpan? aralik=null)=>
        _a=aralik??TimeSpan.FromSeconds(2);

    /// <summary>true → yeni okuma; false → aralık içinde aynı kodun tekrarı.</summary>
    public bool Kabul(string kod,DateTime simdi)
    {
        // A different code, or the same code once the interval has passed, is accepted. The first
        // call always passes, because the last code starts empty and the time starts at MinValue.
        if(kod==_son&&simdi-_zaman<_a)return false;
        // Only accepted reads move the window, so repeats inside the interval do not extend it.
        _son=kod;_zaman=simdi;
        return true;
    }
}
