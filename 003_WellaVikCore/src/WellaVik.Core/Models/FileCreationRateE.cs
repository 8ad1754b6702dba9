/*
 * Options for how often a new file is created, or Undefined.
 */
namespace WellaVik.Core.Models
{
    public enum FileCreationRateE
    {
        EveryBootup,
        Daily,
        Hourly,
        Undefined
    };
}
