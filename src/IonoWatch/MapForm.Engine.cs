using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        // ITU-R P.533 (ITURHFProp): Läufe, Veröffentlichung, SNR-Vorhersage
        string EngDir { get { return System.IO.Path.Combine(dataDir, "p533"); } }
        void RunJob(PJob j, string work, int hour, int month, int year, double la, double lo, double ssn, string src, int step,
            double bLa0, double bLa1, double bLo0, double bLo1, float[][][,] glob, float[][][,] globS, float[][,] box, bool[,] pub,
            List<KeyValuePair<int, float[,]>> pend, object plock, Action<bool, bool> flush, List<string> runTimes, List<string> errs, ref int published)
        { throw new NotImplementedException(); }
        void RunJobs(List<PJob> list, int procs, Action<PJob> runJob, Action<PJob> after) { throw new NotImplementedException(); }
        void AfterJob(PJob j, DateTime now, Action<bool, bool> flush) { throw new NotImplementedException(); }
        void PublishPending(List<KeyValuePair<int, float[,]>> pend, object plock, ref long lastDc, bool changed, bool final) { throw new NotImplementedException(); }
        double ForecastSnr(int idx, double lat, double lon) { throw new NotImplementedException(); }
        void SnrLearn(int bnd, string sk, DateTime t, double lat, double lon, int snr) { throw new NotImplementedException(); }
    }
}
