/*
 * Checks that a period added under a filter method accepts values only inside a band around it,
 * wider for MinMode than for SVP. For 30.0 the SVP band takes 25.6 and 34.4 but not 25.4 or 34.6.
 */
using WellaVik.Core.Models;
using Xunit;
using static WellaVik.Core.Models.IxvotiaPostProcessFilterParams;

namespace WellaVik.Tests
{
    public class FilterParamsTests
    {
        [Theory]
        [InlineData(FilterType.SVP, 25.6, 34.4, 25.4, 34.6)]
        [InlineData(FilterType.MinMode, 19.6, 38.9, 19.5, 39.1)]
        public void PeriodEnvelopeFollowsTheFilterMethod(FilterType method, double inLow, double inHigh, double outLow, double outHigh)
        {
            var filterParams = new IxvotiaPostProcessFilterParams();
            filterParams.AddPeriod("30.0", method);

            Assert.True(filterParams.PeriodOk(inLow));
            Assert.True(filterParams.PeriodOk(inHigh));
            Assert.False(filterParams.PeriodOk(outLow));
            Assert.False(filterParams.PeriodOk(outHigh));
            // A value inside the band maps back to the period's text exactly as it was added,
            // trailing zero included.
            Assert.Equal("30.0", filterParams.AssignedPeriod(inHigh));
        }
    }
}
