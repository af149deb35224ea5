namespace WelvoLia.Tests.P3;

internal static class P3Yardim
{
    public static DateOnly Mart(int gun) => new(2026, 3, gun);
}
