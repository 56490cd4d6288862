using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        // Station, QTH, UtcClockMap.ini, KC2G-MUF, Landumrisse
        bool HasQth { get { return !double.IsNaN(qLat) && !double.IsNaN(qLon); } }
        void LoadIni() { throw new NotImplementedException(); }
        void SaveIni() { throw new NotImplementedException(); }
        void SaveSettings() { throw new NotImplementedException(); }
        string IniValue(string key) { throw new NotImplementedException(); }
        int IniInt(string key, int def) { throw new NotImplementedException(); }
        void ReadQth() { throw new NotImplementedException(); }
        public static string DxCall() { throw new NotImplementedException(); }
        public static string DxGrid() { throw new NotImplementedException(); }
        static bool ValidGrid(string g) { throw new NotImplementedException(); }
        static string NormGrid(string g) { throw new NotImplementedException(); }
        static bool GridToLatLon(string g, out double lat, out double lon) { throw new NotImplementedException(); }
        public void SelectBand(int b) { throw new NotImplementedException(); }
        void ColorBands() { throw new NotImplementedException(); }
        void StartFetch() { throw new NotImplementedException(); }
        void LoadCache() { throw new NotImplementedException(); }
        static double ToD(object o) { throw new NotImplementedException(); }
        void EnsureLand() { throw new NotImplementedException(); }
    }
}
