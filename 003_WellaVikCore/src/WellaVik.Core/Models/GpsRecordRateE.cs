/*
 * Options for how often a GPS position is recorded, including never.
 */
namespace WellaVik.Core.Models
{
    public enum GpsRecordRateE
    {
        BootupOnly,
        EveryMinute,
        Hourly,
        Daily,
        Never,
        Undefined
    };
}
