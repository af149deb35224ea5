namespace WelvoLia.Core.Veri;

/// <summary>Hazır giyim / çanta modeli; renk-beden ürünleri varyant grubundan gelir.</summary>
[Denetlenir]
public sealed class UretimModel : Varlik
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Sezon { get; set; } = "";
    public int? VaryantGrupId { get; set; }
    public long HedefMaliyetKurus { get; set; }   // adet başı
    public bool Aktif { get; set; } = true;
    public string Not { get; set; } = "";
}

/// <summary>Modelin bir adedi için malzeme (ürünün stok biriminde) ve fire yüzdesi.</summary>
public sealed class ModelMalzeme : Varlik
{
    public int ModelId { get; set; }
    public int UrunId { get; set; }
    public decimal AdetBasi { get; set; }
    public decimal FireYuzde { get; set; }
}

/// <summary>Model üretim emri; maliyet = malzeme + fason.</summary>
[Denetlenir]
public sealed class ModelEmir : Varlik
{
    public string No { get; set; } = "";
    public int ModelId { get; set; }
    public int? CariId { get; set; }
    public DateOnly Tarih { get; set; }
    public DateOnly? Termin { get; set; }
    public ModelEmirDurumu Durum { get; set; }
    public long MalzemeKurus { get; set; }
    public long FasonKurus { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>Emrin renk × beden hücresi.</summary>
public sealed class ModelEmirAdet : Varlik
{
    public int EmirId { get; set; }
    public string Renk { get; set; } = "";
    public string Beden { get; set; } = "";
    public int? UrunId { get; set; }              // varyant ürünü
    public int Planlanan { get; set; }
    public int Kesilen { get; set; }
    public int Biten { get; set; }
    public int Fire { get; set; }
}

/// <summary>Fasona (dış atölyeye) gönderim ve dönüşü.</summary>
public sealed class ModelFason : Varlik
{
    public int EmirId { get; set; }
    public string Asama { get; set; } = "";
    public int FasoncuCariId { get; set; }
    public long BirimFiyatKurus { get; set; }
    public int KdvOran { get; set; } = 20;
    public DateOnly Gonderim { get; set; }
    public int Gonderilen { get; set; }
    public int Donen { get; set; }
    public int Fire { get; set; }
    public DateOnly? Donus { get; set; }
    public int? BelgeId { get; set; }             // fason alış belgesi
}
