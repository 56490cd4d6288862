using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using UtcPropClock;
using Xunit;

namespace IonoWatch.Tests
{
    public class RigTests
    {
        static string Dir { get { return Path.GetDirectoryName(Application.ExecutablePath); } }

        static MapForm NewMap()
        {
            L.Init(Dir, "de");
            MapForm m = new MapForm(true);
            m.CreateControl(); var h = m.Handle;   // BeginInvoke needs the window handle
            return m;
        }

        // one PollRig round: the answer comes back on the UI thread
        static void Poll(MapForm m)
        {
            Priv.Call(m, "PollRig");
            Stopwatch sw = Stopwatch.StartNew();
            // The rig answer is applied on the UI thread, so messages are pumped while rigBusy is
            // set, up to 8 s.
            while ((bool)Priv.Get(m, "rigBusy") && sw.ElapsedMilliseconds < 8000) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            Assert.False((bool)Priv.Get(m, "rigBusy"), "PollRig finished");
        }

        [Fact]
        public void MapFollowsTheRigThroughCommander() { RenderTests.OnOwnUiThread(FollowsTheRig); }

        static void FollowsTheRig()
        {
            string state = Path.Combine(Dir, "rig-test.txt");
            File.WriteAllLines(state, new[] { "RX=14025.000", "TX=14030.000", "Split=ON" });
            string exe = Path.GetFullPath(Path.Combine(Dir, "..", "stubs", "commander", "Commander.exe"));
            using (Process cmd = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + state + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            using (MapForm m = NewMap())
            {
                try
                {
                    for (int i = 0; i < 100 && !Answers(); i++) System.Threading.Thread.Sleep(100);
                    // Band 3 is set first, so following the rig to 20 m shows as a change.
                    Priv.Set(m, "band", 3);
                    Poll(m);
                    Assert.True((bool)Priv.Get(m, "RigValid"));
                    Assert.Equal(5, Priv.Get(m, "band"));                       // 20 m
                    Assert.Equal(14025.0, (double)Priv.Get(m, "rigRx"));
                    Assert.Equal(14030.0, (double)Priv.Get(m, "rigTx"));
                    Assert.Equal(1, Priv.Get(m, "rigSplit"));
                    // Formatted with German separators, as L.Init was given "de".
                    Assert.Equal("14.025,00 kHz, Split, TX 14.030,00 kHz", MapForm.RigState);
                }
                finally { cmd.Kill(); cmd.WaitForExit(); }
                Poll(m);                                                        // Commander gone: no error
                Assert.False((bool)Priv.Get(m, "RigValid"));
                // rigSplit −1 stands for no answer from the rig.
                Assert.Equal(-1, Priv.Get(m, "rigSplit"));
                Assert.Equal(5, Priv.Get(m, "band"));
            }
        }

        // the stand-in is up and has answered once
        static bool Answers()
        {
            try
            {
                using (var c = new TcpClient("127.0.0.1", 52002))
                {
                    c.ReceiveTimeout = 5000;
                    // A null answer counts as not ready yet.
                    return Priv.Call(typeof(MapForm), (object)null, "RigAsk", c.GetStream(), "CmdGetFreq") != null;
                }
            }
            catch (Exception e) when (e is SocketException || e is IOException) { return false; }
        }

        [Fact]
        public void BandEdgesOfBandOfKHz()
        {
            Type rbn = Priv.T("RbnFeed");
            double[] k = { 1799.9, 1800, 2000, 3500, 4000.1, 5250, 5450, 6999.9, 7000, 7300, 10100, 10150, 13999.99, 14000, 14350, 14350.01,
                18068, 18168, 21000, 21450, 24890, 24990, 28000, 29700, 29700.1, 50000, 54000, 54000.1 };
            // Band edges are inclusive at both ends. Frequencies between bands give −1, for
            // example 13999.99 and 14350.01 kHz.
            int[] b = { -1, 0, 0, 1, -1, 2, 2, -1, 3, 3, 4, 4, -1, 5, 5, -1, 6, 6, 7, 7, 8, 8, 9, 9, -1, 10, 10, -1 };
            for (int i = 0; i < k.Length; i++) Assert.Equal(b[i], Priv.Call(rbn, (object)null, "BandOfKHz", k[i]));
        }

        [Fact]
        public void CommanderFrequenciesWithThousandsCommaAreRead()
        {
            Type mf = typeof(MapForm);
            // The comma is a thousands separator, so "14,025.000" is 14025 kHz. An empty answer
            // gives NaN.
            Assert.Equal(14025.0, Priv.Call(mf, (object)null, "RigKHz", "14,025.000"));
            Assert.Equal(1840.5, Priv.Call(mf, (object)null, "RigKHz", "1,840.500"));
            Assert.Equal(144300.0, Priv.Call(mf, (object)null, "RigKHz", "144,300.000"));
            Assert.Equal(7010.0, Priv.Call(mf, (object)null, "RigKHz", "7010"));
            Assert.True(double.IsNaN((double)Priv.Call(mf, (object)null, "RigKHz", "")));
        }

        [Fact]
        public void HandChosenBandStaysUntilTheRigChangesBand()
        {
            using (MapForm m = NewMap())
            {
                // The band follows the rig only when the rig's own band changes. Staying on 20 m
                // keeps the hand choice, and a NaN answer in between does not reset it. The move
                // to 40 m leaves the band at 3, and only the move to 15 m takes over.
                Priv.Call(m, "RigApply", 14025.0, 14025.0, 0);
                Assert.Equal(5, Priv.Get(m, "band"));
                Priv.Set(m, "band", 3);                                         // 40 m by hand
                Priv.Call(m, "RigApply", 14074.0, 14074.0, 0);                  // rig stays on 20 m
                Assert.Equal(3, Priv.Get(m, "band"));
                Priv.Call(m, "RigApply", double.NaN, double.NaN, -1);           // no answer in between
                Priv.Call(m, "RigApply", 14025.0, 14025.0, 0);
                Assert.Equal(3, Priv.Get(m, "band"));
                Priv.Call(m, "RigApply", 7010.0, 7010.0, 0);                    // rig to 40 m
                Assert.Equal(3, Priv.Get(m, "band"));
                Priv.Call(m, "RigApply", 21050.0, 21050.0, 0);                  // rig to 15 m
                Assert.Equal(7, Priv.Get(m, "band"));
            }
        }
    }
}
