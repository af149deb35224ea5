namespace WelvoLia.Core.Veri;

/// <summary>Tüm kayıtların tabanı: tamsayı birincil anahtar.</summary>
public abstract class Varlik
{
    public int Id { get; set; }
}

/// <summary>Değişiklikleri işlem geçmişine yazılan varlık.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class DenetlenirAttribute : Attribute;

/// <summary>Silinemeyen varlık; geçmiş korunur (taslak belge hariç).</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SilinemezAttribute : Attribute;

/// <summary>İşlem geçmişinde değeri "***" olarak yazılan alan.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class GizliAlanAttribute : Attribute;
