/*
 * Converts amounts to whole cents and back, rounding halves away from zero.
 */
namespace PelneVel.Desktop.Services;

public static class Money
{
    public static long ToCents(decimal value) => (long)Math.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
    public static decimal FromCents(long cents) => cents / 100m;
}
