/*
 * Polls a transceiver's receive frequency, transmit frequency and split state over a local TCP
 * command interface and applies the result on the UI thread. PollRig runs three read-only queries
 * on a thread-pool thread, and rigBusy lets only one poll run at a time. It then hands the values
 * to RigApply, which stores them, builds the status text and may switch the shown band. RigAsk
 * frames each command and reads until a whole tagged reply is buffered, and RigKHz turns that
 * reply into kHz.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        // Transceiver über DXLab Commander (TCP 52002)
        DateTime rigAt; bool rigBusy;

        // gültig = letzte Antwort mit Frequenz, nicht älter als drei Abfragen
        bool RigValid { get { return !double.IsNaN(rigRx) && (DateTime.UtcNow - rigAt).TotalSeconds < 15; } }

        // Nur Abfragen (CmdGetFreq, CmdGetTXFreq, CmdSendSplit), nie ein Stellbefehl; Netz im Hintergrund.
        void PollRig() {
            if (rigBusy) return;
            // rigBusy is cleared only by the UI-thread callback below, or in the catch if
            // BeginInvoke itself throws.
            rigBusy = true;
            ThreadPool.QueueUserWorkItem(delegate {
                double rx = double.NaN, tx = double.NaN; int sp = -1;
                try {
                    using (TcpClient tc = new TcpClient()) {
                        tc.Connect("127.0.0.1", 52002);   // dieser Rechner: angenommen oder sofort abgewiesen
                        tc.ReceiveTimeout = 2000; tc.SendTimeout = 2000;
                        NetworkStream ns = tc.GetStream();
                        rx = RigKHz(RigAsk(ns, "CmdGetFreq"));
                        tx = RigKHz(RigAsk(ns, "CmdGetTXFreq"));
                        string s = RigAsk(ns, "CmdSendSplit").Trim().ToUpperInvariant();
                        // Any reply other than ON or OFF leaves sp at -1 (unknown).
                        sp = s == "ON" ? 1 : s == "OFF" ? 0 : -1;
                    }
                } catch { rx = double.NaN; }   // keine Antwort: RigValid wird falsch, kein Fehler
                try {
                    // Speichern und Bandwechsel nur im UI-Thread.
                    BeginInvoke((MethodInvoker)delegate { rigBusy = false; RigApply(rx, tx, sp); });
                } catch { rigBusy = false; }
            });
        }

        void RigApply(double rx, double tx, int sp) {
            bool was = RigValid;
            // A failed poll forces rigSplit to -1 and sets rigRx to NaN, so RigValid turns false
            // at once; the 15 s age limit matters only when polls stop arriving.
            rigRx = rx; rigTx = tx; rigSplit = double.IsNaN(rx) ? -1 : sp;
            if (double.IsNaN(rx)) RigState = L.T("keine Antwort von Commander");
            else {
                rigAt = DateTime.UtcNow;
                RigState = rx.ToString("#,0.00", L.Ci) + L.T(" kHz") + (rigSplit == 1 ? L.T(", Split, TX ") + tx.ToString("#,0.00", L.Ci) + L.T(" kHz")
                    : rigSplit == 0 ? L.T(", Split aus") : "");
                // Ein von Hand gewähltes Band bleibt, bis der Transceiver das Band wechselt.
                int b = RbnFeed.BandOfKHz(rx);
                // Comparing against rigBand rather than band keeps a manually chosen band until
                // the rig moves to another band; a negative band updates rigBand but selects
                // nothing.
                if (b != rigBand) { rigBand = b; if (b >= 0 && b != band) SelectBand(b); }
            }
            // Repainting when validity was or is true also redraws the change from valid to
            // invalid, while repeated failures cause no repaint.
            if (was || RigValid) canvas.Invalidate();
        }

        // Antwort "<CmdFreq:10>14,025.000" -> "14,025.000"
        static string RigAsk(NetworkStream ns, string cmd) {
            // "CmdGetFreq" becomes "<command:10>CmdGetFreq<parameters:0>".
            byte[] q = Encoding.ASCII.GetBytes("<command:" + cmd.Length + ">" + cmd + "<parameters:0>");
            ns.Write(q, 0, q.Length);
            string a = ""; byte[] buf = new byte[256];
            while (true) {
                int c = a.IndexOf(':'), e = a.IndexOf('>'), n;
                // For "<CmdFreq:10>14,025.000": c=8, e=11, n=10, so the method returns once 22
                // characters are buffered.
                if (c > 0 && e > c && int.TryParse(a.Substring(c + 1, e - c - 1), out n) && a.Length >= e + 1 + n)
                    return a.Substring(e + 1, n);
                int r = ns.Read(buf, 0, buf.Length);
                // Read returns 0 when the peer closes; a 2000 ms timeout throws instead.
                if (r <= 0) throw new IOException("Commander: Verbindung beendet");
                a += Encoding.ASCII.GetString(buf, 0, r);
            }
        }

        // kHz mit Tausender-Komma, z. B. "14,025.000"
        static double RigKHz(string v) {
            double k;
            // NumberStyles.Number accepts the comma thousands separator, so "14,025.000" gives
            // 14025; any unparsable reply gives NaN, which RigApply treats as no answer.
            return double.TryParse(v.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out k) ? k : double.NaN;
        }
    }
}
