namespace WelvoLia.Core.Ortak;

/// <summary>
/// Sistemin "şimdisi"; tarihe bağlı kod testlerde sabit bir saatle çalışabilsin diye.
/// </summary>
public interface ISaat
{
    DateTime Simdi { get; }
    /// <summary>
    /// Default for implementers; the classes below define their own Bugun, which callers through
    /// ISaat still reach.
    /// </summary>
    DateOnly Bugun => DateOnly.FromDateTime(Simdi);
}

public sealed class SistemSaati : ISaat
{
    public DateTime Simdi => DateTime.Now;
    public DateOnly Bugun => DateOnly.FromDateTime(Simdi);
}

/// <summary>Testler için elle ayarlanan saat.</summary>
public sealed class SabitSaat : ISaat
{
    /// <summary>
    /// Simdi is settable so a test can move the clock forward during a run.
    /// </summary>
    public SabitSaat(DateTime t) => Simdi = t;
    public DateTime Simdi { get; set; }
    public DateOnly Bugun => DateOnly.FromDateTime(Simdi);
}
