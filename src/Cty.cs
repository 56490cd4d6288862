using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace UtcPropClock
{
	// ------------------------------------------------------------------ CTY
	internal class Cty
	{
		private readonly Dictionary<string, CtyLoc> pre   = new Dictionary<string, CtyLoc>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, CtyLoc> exact = new Dictionary<string, CtyLoc>(StringComparer.OrdinalIgnoreCase);
		private int maxLen = 1;
		private static readonly HashSet<string> Suffix = new HashSet<string>{"P","M","MM","AM","QRP","A","B","LH","R","T"};
		private static readonly double[,] UsArea = {{40,-98},{42.5,-71.8},{41.5,-74.5},{40.3,-77},{33.5,-83},{32,-96},{37,-120},{42,-114},{41,-83},{41.5,-88}};
		private static readonly double[,] VeArea = {{50,-97},{45.5,-63.5},{47,-72},{45,-79},{50,-97},{52,-106},{53,-114},{50,-123},{62.5,-114.4},{46,-66}};

		public static Cty Load(string path)
		{
			var c = new Cty();
			string data = File.ReadAllText(path);
			foreach (var rawEntry in data.Split(';'))
			{
				// Entries are ';'-separated with nine ':' fields. The limit of 9 keeps any further
				// ':' inside the alias list.
				var f = rawEntry.Split(new[]{':'},9);
				double lat, lon;
				if (f.Length < 9 ||
					!double.TryParse(f[4].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lat) ||
					!double.TryParse(f[5].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
					continue;
				string cont = f[3].Trim(), baseCall = f[7].Trim().TrimStart('*'), aliases = f[8];
				// The file's longitude sign is inverted here.
				CtyLoc loc = new CtyLoc{ Lat=lat, Lon=-lon, Cont=cont, Pfx=baseCall };
				foreach (var rawA in aliases.Split(','))
				{
					string a = rawA.Trim(); if (a.Length == 0) continue;
					CtyLoc at = loc;
					var ml = Regex.Match(a,@"<(-?[\d.]+)/(-?[\d.]+)>");
					// A "<lat/lon>" alias gets its own position, and the '~' on Pfx sets it apart
					// from the base entity.
					if (ml.Success) at = new CtyLoc{
						Lat=double.Parse(ml.Groups[1].Value,CultureInfo.InvariantCulture),
						Lon=-double.Parse(ml.Groups[2].Value,CultureInfo.InvariantCulture),
						Cont=cont, Pfx=baseCall+"~"};
					var mc = Regex.Match(a,@"\{(\w\w)\}");
					if (mc.Success) at = new CtyLoc{Lat=at.Lat,Lon=at.Lon,Cont=mc.Groups[1].Value,Pfx=at.Pfx};
					// All bracketed overrides are stripped, leaving only the bare prefix or
					// "=call".
					a = Regex.Replace(a, @"\(.*?\)|\[.*?\]|<.*?>|\{.*?\}|~.*?~", "").Trim();
					// A leading '=' marks a full-call match. A repeated key keeps the last entry
					// read.
					if (a.StartsWith("=")) c.exact[a.Substring(1)] = at;
					else if (a.Length > 0) { c.pre[a] = at; if (a.Length > c.maxLen) c.maxLen = a.Length; }
				}
			}
			return c;
		}

		/// <summary>
		/// Lookup order is the exact full call, then the shorter non-suffix part of a slashed call,
		/// then the longest prefix of up to maxLen characters.
		/// </summary>
		public CtyLoc Find(string call)
		{
			if (String.IsNullOrEmpty(call)) return null;
			string c = call.ToUpperInvariant();
			int d = c.IndexOf('-');
			// Text from the first '-' on is cut off, e.g. "DL1ABC-2" → "DL1ABC". A leading '-' is
			// kept.
			if (d > 0) c = c.Substring(0, d);
			CtyLoc r; if (exact.TryGetValue(c, out r)) return r;
			string pfx = c;
			if (c.Contains("/"))
			{
				var p = new List<string>(c.Split('/'));
				// Empty parts, known suffixes and all-digit parts are dropped, e.g. "DL/W1AW/P" →
				// ["DL","W1AW"] → "DL".
				p.RemoveAll(x => x.Length == 0 || Suffix.Contains(x) || Regex.IsMatch(x, @"^\d+$"));
				if (p.Count == 0) return null;
				pfx = p[0];
				// The shorter of the first two parts wins, and a tie keeps the first.
				if (p.Count > 1) pfx = p[0].Length<=p[1].Length ? p[0] : p[1];
				if (exact.TryGetValue(pfx, out r)) return r;
			}
			for (int n = Math.Min(maxLen, pfx.Length); n >= 1; n--)
			{
				if (!pre.TryGetValue(pfx.Substring(0, n), out r)) continue;
				// For K and VE without a '/', the first digit picks a call-area row, e.g. "W6XYZ"
				// → row 6, Pfx "K6". A digit is 0–9 and both tables have ten rows.
				if (r.Pfx == "K" || r.Pfx == "VE")
					if (!c.Contains("/"))
					{
						var m = Regex.Match(pfx,@"\d");
						if (m.Success) {
							int z = pfx[m.Index] - '0';
							double[,] area = r.Pfx == "K" ? UsArea : VeArea;
							return new CtyLoc{Lat=area[z,0], Lon=area[z,1], Cont=r.Cont,
								Pfx=r.Pfx+z};
						}
					}
				return r;
			}
			return null;
		}
	}

	internal class RbnPair { public int Band; public string Remote, Near;
		public double Lat, Lon; public bool EuNa; public DateTime T;
		public readonly List<int> Snrs = new List<int>();
		public readonly List<DateTime> SnrT = new List<DateTime>();
		/// <summary>
		/// This is the median of the SNRs from the last 15 minutes, or of all SNRs if none are that
		/// recent, and NaN when empty. For example, {3,7,9,12} gives 8.
		/// </summary>
		public double Median15(DateTime now){
			var v=new List<int>();
			for (int i=0;i<Snrs.Count;i++) if (i<SnrT.Count && (now-SnrT[i]).TotalMinutes<=15) v.Add(Snrs[i]);
			if(v.Count==0)v.AddRange(Snrs);
			v.Sort(); int n=v.Count; if(n==0)return double.NaN;
			return n%2==1? v[n/2] : 0.5*(v[n/2-1]+v[n/2]);
		}}
}
