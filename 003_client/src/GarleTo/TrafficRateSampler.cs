/*
 * Turns cumulative byte counters into download and upload rates by differencing successive
 * samples. Format renders a rate with 1024-based units and Russian labels.
 */
using System;
using System.Globalization;

namespace GarleTo {
    sealed class TrafficRateSampler {
        bool ready; long download, upload; double sampledAt;
        internal void Reset() { ready = false; }

        internal double[] Sample(long received, long sent, double seconds) {
            var elapsed = seconds - sampledAt;
            // Rates are produced only after a prior sample, when 0 to 15 seconds have elapsed and
            // neither counter went backwards; otherwise both are zero. For example, 1000 then 3048
            // bytes received 2 s apart gives 1024 B/s.
            var valid = ready && elapsed > 0 && elapsed <= 15 && received >= download && sent >= upload;
            var result = valid ? new[] { (received - download) / elapsed, (sent - upload) / elapsed } : new double[2];
            // Negative counters or a non-finite time disable the next rate, yet they still become
            // the new baseline.
            ready = received >= 0 && sent >= 0 && !double.IsNaN(seconds) && !double.IsInfinity(seconds);
            download = received; upload = sent; sampledAt = seconds;
            return result;
        }

        internal static string Format(double bytesPerSecond) {
            var value = double.IsNaN(bytesPerSecond) || double.IsInfinity(bytesPerSecond) ? 0 : Math.Max(0, bytesPerSecond);
            var units = new[] { "Б/с", "КБ/с", "МБ/с", "ГБ/с" };
            int step = 0;
            // The value is divided by 1024 until it is below 1024 or reaches ГБ/с. For example,
            // 1536 becomes "1,5 КБ/с" with the ru-RU comma, while plain bytes show no decimals.
            while(value >= 1024 && step < units.Length - 1) { value /= 1024; ++step; }
            return value.ToString(step == 0 ? "0" : "0.#", CultureInfo.GetCultureInfo("ru-RU"))
                + " " + units[step];
        }
    }
}
