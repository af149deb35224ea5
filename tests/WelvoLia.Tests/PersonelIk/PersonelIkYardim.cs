/*
 * Builds test dates in March 2026 from a day number.
 */
namespace WelvoLia.Tests.PersonelIk;

internal static class PersonelIkYardim
{
    public static DateOnly Mart(int gun) => new(2026, 3, gun);
}
