using System;
using System.Collections.Generic;

namespace UtcPropClock
{
    // One sporadic-E spot: band, report, reflection midpoint and path length
    // between stations A and B.
    internal class EsSpot
    {
        public int Band, Snr;
        public double MLat, MLon, Km;
        public string A, B;
        public DateTime T;
    }

    // FT8: signal reports gathered for one remote station on one band.
    internal class Ft8Pair
    {
        public int Band; public string Remote, Near, Loc; public double Lat, Lon;
        public readonly List<int> Snrs = new List<int>();
        public readonly List<DateTime> SnrT = new List<DateTime>();    // when each report was heard, for the recency filter
        public bool Incoming;
        public DateTime T, First;         // last and first heard
        // RECENT MEDIAN, not the median of everything. A long history of reports
        // keeps looking healthy long after the path has gone quiet, so prefer
        // reports from the last ten minutes. Falls back to the overall history
        // only when nothing recent exists.
        public double RecentMedian(DateTime now, out bool recent)
        {
            var rec = new List<int>();
            for (int i = 0; i < Snrs.Count; i++)
                if (i < SnrT.Count && (now - SnrT[i]).TotalMinutes <= 10.0) rec.Add(Snrs[i]);
            recent = rec.Count > 0;
            if (!recent) rec.AddRange(Snrs); // nothing fresh: fall back to the whole history
            rec.Sort();
            int n = rec.Count;
            // NaN when there are no reports; it compares false, so test with double.IsNaN.
            if (n == 0) return Double.NaN;
            // Even counts average the middle two: {-12,-8,-3,2} gives -5.5.
            return (n % 2 == 1) ? rec[n / 2] : 0.5 * (rec[n / 2 - 1] + rec[n / 2]);
        }
        public double MedianSnr
        {
            get
            {
                // Sorts a copy so Snrs stays aligned with SnrT.
                var s = new List<int>(Snrs); s.Sort(); int n = s.Count;
                if (n == 0) return Double.NaN;
                return (n % 2 == 1) ? s[n / 2] : 0.5 * (s[n / 2 - 1] + s[n / 2]);
            }
        }
    }
}
