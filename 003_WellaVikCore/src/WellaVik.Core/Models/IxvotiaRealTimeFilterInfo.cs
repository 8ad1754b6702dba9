namespace WellaVik.Core.Models
{
    // It provides some convenient state variables  for the filter,
    // plus some hard coded definitions used in the base algorithm:
    public class IxvotiaRealTimeFilterInfo
    {
        public bool IsUsingInfrequentDecodeFiltering { get; set; }
        public bool IsUsingReflectionFiltering { get; set; }
        public bool IsUsingSimpleFiltering { get; set; }
        public double FilterReflectionPeriodBoundary { get; set; }
        public double FilterInfrequentTxPeriodBoundary { get; set; }

        /// <summary>
        /// Every filter starts off, and the boundaries hold only the default thresholds.
        /// </summary>
        public IxvotiaRealTimeFilterInfo()
        {
            // Set the defaults here.
            IsUsingInfrequentDecodeFiltering = false;
            IsUsingReflectionFiltering = false;
            IsUsingSimpleFiltering = false;
            FilterReflectionPeriodBoundary = 0.5;
            FilterInfrequentTxPeriodBoundary = 300.0;
        }
    }
}
