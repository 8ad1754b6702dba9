/*
 * Levels of precision for timestamps, from month down to second.
 */
namespace WellaVik.Core.Models
{
    public enum TimeStampResolutionE
    {
        Month,
        Day,
        Hour,
        Minute,
        Second
    }
}
