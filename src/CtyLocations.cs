using System.Windows.Forms;

namespace UtcPropClock {
  /// <summary>
  /// Plain field holder with public fields that callers set directly; nothing here validates them.
  /// </summary>
  internal class CtyLoc { public double Lat, Lon; public string Cont; public string Pfx; }
}
