using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace UtcPropClock
{
    // Herkunft einer Bewertung an einem Ort (Evaluate), für Tooltip und Info.
    internal class Prov
    {
        public double Model, Solar, Final, Ft8Med, WsprMed, Obs, BiasStratum, Conf, BiasApplied;
        public double Se, MagLat, D, Az, DistKm, OwnMed, OwnGain, RbnMed, RbnGain;
        /// <summary>
        /// Filled per evaluated location for tooltip and info text.
        /// </summary>
        public double SimT, SimW, GlobalB, GlobalApplied;
        public int Ft8N, WsprN, Excluded, Pairs, Stations, Ft8S, WsprS, Strat, OwnS, RbnS, RbnFull, SimN, Ft8Recent;
        public bool NoModel, Drap, Aur, RbnCorr, PhysCap;
        public string Corr, Used;
    }

    // Ein WSPR-Spot von wspr.live (LiveData.FetchWspr).
    internal class WsprSpot
    {
        public int Band, Snr, PowerDbm, Count;
        public string Call, Loc, Near;
        public double Lat, Lon;
        public bool Incoming;
        public DateTime T;
        // Bericht auf 100 W (50 dBm) umgerechnet, wie BuildCtx ihn vergleicht
        public double Snr100 { get { return Snr + 50 - PowerDbm; } }
    }

    // Info-Text von UpdateInfo: RTF für die RichTextBox, Klartext für „Kopieren“.
    internal class InfoDoc
    {
        /// <summary>
        /// Colour 1 is red for warnings and colour 2 grey for body text. \fs18 is 9 pt in
        /// half-points. The group is left open; Rtf closes it.
        /// </summary>
        readonly StringBuilder rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}{\colortbl ;\red198\green40\blue40;\red90\green90\blue90;}\fs18 ");
        public readonly List<string> Plain = new List<string>();
        static string Esc(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                // RTF needs \, { and } escaped.
                if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append(@"\line ");
                else if (c > 127) sb.Append(@"\u").Append((int)(short)c).Append('?');
                else sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>
        /// The plain text gets an empty line before each heading.
        /// </summary>
        public void H(string t) { rtf.Append(@"\pard\sb160\b\fs20 ").Append(Esc(t)).Append(@"\b0\fs18\par "); Plain.Add(""); Plain.Add(t); }
        public void P(string t) { rtf.Append(@"\pard\cf2 ").Append(Esc(t)).Append(@"\cf0\par "); Plain.Add(t); }
        public void L(string t) { P(t); }
        public void KV(string k, string v, bool warn)
        {
            // Tab stop at 2600 twips aligns values; warn prints the value in colour 1.
            rtf.Append(@"\pard\tx2600 ").Append(Esc(k)).Append(@":\tab ").Append(warn ? @"\cf1 " : "").Append(Esc(v ?? "")).Append(warn ? @"\cf0" : "").Append(@"\par ");
            Plain.Add(k + ": " + v);
        }
        /// <summary>
        /// The closing brace is added on every read, so lines can still be appended afterwards.
        /// </summary>
        public string Rtf { get { return rtf.ToString() + "}"; } }
    }

    /// <summary>
    /// Sequential layout so the struct can be passed to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct POINTI { public int X, Y; }

    // PROCESS_POWER_THROTTLING_STATE
    [StructLayout(LayoutKind.Sequential)]
    internal struct PPTS { public uint Version, ControlMask, StateMask; }
}
