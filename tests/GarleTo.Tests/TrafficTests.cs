/*
 * Tests the rate sampler, which turns running byte counters into rates, and the formatter that
 * shows rates in Russian byte units.
 */
using Xunit;

namespace GarleTo.Tests {
    public class TrafficTests {
        [Fact]
        public void RatesComeFromCounterDeltasAndGapsOrResetsShowZero() {
            var sampler = new TrafficRateSampler();
            // Trace: with no earlier sample the rate is 0; then (3048-1000)/(12-10)=1024 and
            // (1012-500)/2=256; a counter falling to 100, or a time jump from 13 to 30, gives 0;
            // the next 2-unit step gives (300-200)/2=50.
            Assert.Equal(new double[] { 0, 0 }, sampler.Sample(1000, 500, 10));
            Assert.Equal(new double[] { 1024, 256 }, sampler.Sample(3048, 1012, 12));
            Assert.Equal(new double[] { 0, 0 }, sampler.Sample(100, 1012, 13));
            Assert.Equal(new double[] { 0, 0 }, sampler.Sample(200, 1100, 30));
            Assert.Equal(new double[] { 50, 0 }, sampler.Sample(300, 1100, 32));
            sampler.Reset();
            Assert.Equal(new double[] { 0, 0 }, sampler.Sample(400, 1200, 33));
        }

        [Fact]
        public void RatesAreShownInRussianUnits() {
            Assert.Equal("0 Б/с", TrafficRateSampler.Format(double.NaN));
            Assert.Equal("1023 Б/с", TrafficRateSampler.Format(1023));
            Assert.Equal("1,5 КБ/с", TrafficRateSampler.Format(1536));
            Assert.Equal("2 МБ/с", TrafficRateSampler.Format(2 * 1024 * 1024));
            Assert.Equal("0 Б/с", TrafficRateSampler.Format(-5));
        }
    }
}
