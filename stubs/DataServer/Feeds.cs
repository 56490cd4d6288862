// Stand-ins for the live spot feeds of IonoWatch (part of stubs/DataServer, see DataServer.cs):
//   RBN telnet (telnet.reversebeacon.net:7000): asks for the call, then streams "DX de" CW lines of data/rbn.txt;
//   CW Skimmer telnet (127.0.0.1:7300): asks for the callsign, then streams the skimmer's "DX de" lines of data/skimmer.txt;
//   PSKReporter MQTT 3.1.1 (mqtt.pskreporter.info:1883): CONNACK, SUBACK, then PUBLISH of FT8 spot JSON of data/ft8.txt
//   on the topics that match the subscription.
// Each file is read again and sent once a minute, with current time stamps (ft8.txt: now less the age).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static partial class DataServer
{
    const int RepeatMs = 60000;

    static void StartFeeds()
    {
        Listen(7000, Rbn); Listen(7300, Skimmer); Listen(1883, Mqtt);
    }

    // a port already in use (another stand-in running) leaves that feed out, the others still run
    static void Listen(int port, Action<TcpClient> serve)
    {
        TcpListener l;
        try { l = new TcpListener(IPAddress.Loopback, port); l.Start(); }
        catch (Exception ex) { Console.WriteLine("port " + port + ": " + ex.Message); return; }
        Console.WriteLine("listening on 127.0.0.1:" + port);
        new Thread(() =>
        {
            while (true)
            {
                var c = l.AcceptTcpClient();
                new Thread(() => { try { serve(c); } catch { } finally { c.Close(); } }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    static string Login(NetworkStream s, string prompt)
    {
        Send(s, prompt);
        var sb = new StringBuilder();
        for (int b; (b = s.ReadByte()) >= 0 && b != '\n';) if (b != '\r') sb.Append((char)b);
        return sb.ToString().Trim().ToUpperInvariant();
    }
    static void Send(NetworkStream s, string t) { var b = Encoding.ASCII.GetBytes(t); s.Write(b, 0, b.Length); }

    // one telnet spot line as RBN and CW Skimmer send it
    static string Spot(string spotter, string khz, string dx, string mode, string snr, string wpm, string z)
    {
        return "DX de " + (spotter + ":").PadRight(11) + double.Parse(khz, Ci).ToString("0.0", Ci).PadLeft(9) + "  " + dx.PadRight(12) + mode +
            snr.PadLeft(3) + " dB  " + wpm.PadLeft(2) + " WPM  CQ      " + z + "\r\n";
    }

    // rbn.txt: age spotter freq dx snr wpm (lines "skimmer <call> <grid>" are for spots.php)
    static void Rbn(TcpClient c)
    {
        var s = c.GetStream();
        string call = Login(s, "Please enter your call: ");
        Send(s, "\r\nHello " + call + ", this is the RBN stand-in (stubs/DataServer).\r\n\r\n");
        while (true)
        {
            string z = DateTime.UtcNow.ToString("HHmm", Ci) + "Z";
            foreach (var f in Rows("rbn.txt"))
                if (f[0] != "skimmer")
                    Send(s, Spot(f[1], f[2], f[3], " CW  ", f[4], f.Length > 5 ? f[5] : "20", z));
            Thread.Sleep(RepeatMs);
        }
    }

    // skimmer.txt: freq dx snr wpm, spotted by the logged-in call
    static void Skimmer(TcpClient c)
    {
        var s = c.GetStream();
        string call = Login(s, "Please enter your callsign: ");
        Send(s, "\r\nHello " + call + ", welcome to the CW Skimmer stand-in (stubs/DataServer).\r\n\r\n");
        while (true)
        {
            string z = DateTime.UtcNow.ToString("HHmm", Ci) + "Z";
            foreach (var f in Rows("skimmer.txt"))
                Send(s, Spot(call + "-#", f[0], f[1], " ", f[2], f.Length > 3 ? f[3] : "20", z));
            Thread.Sleep(RepeatMs);
        }
    }

    // ---------- MQTT 3.1.1 ----------
    static int Byte(Stream s) { int b = s.ReadByte(); if (b < 0) throw new EndOfStreamException(); return b; }
    static void Packet(Stream s, int head, byte[] body)
    {
        var m = new MemoryStream(); m.WriteByte((byte)head); int n = body.Length;
        do { int d = n % 128; n /= 128; m.WriteByte((byte)(n > 0 ? d | 0x80 : d)); } while (n > 0);
        m.Write(body, 0, body.Length); var o = m.ToArray();
        lock (s) s.Write(o, 0, o.Length);
    }
    static byte[] Str(string x) { var b = Encoding.UTF8.GetBytes(x); var r = new byte[b.Length + 2]; r[0] = (byte)(b.Length >> 8); r[1] = (byte)b.Length; b.CopyTo(r, 2); return r; }
    static bool TopicMatch(string filter, string topic)
    {
        string[] f = filter.Split('/'), t = topic.Split('/');
        for (int i = 0; i < f.Length; i++)
        {
            if (f[i] == "#") return true;
            if (i >= t.Length || (f[i] != "+" && f[i] != t[i])) return false;
        }
        return f.Length == t.Length;
    }

    static void Mqtt(TcpClient c)
    {
        var s = c.GetStream(); var filters = new List<string>(); Thread pub = null;
        while (true)
        {
            int h = Byte(s), len = 0, mul = 1, b;
            do { b = Byte(s); len += (b & 127) * mul; mul *= 128; } while ((b & 128) != 0);
            var body = new byte[len]; for (int got = 0; got < len;) { int x = s.Read(body, got, len - got); if (x <= 0) throw new EndOfStreamException(); got += x; }
            switch (h >> 4)
            {
                case 1:   // CONNECT: protocol "MQTT" level 4, else refused with code 1; without ft8.txt code 3 (unavailable)
                    bool ok = len > 6 && Encoding.ASCII.GetString(body, 2, 4) == "MQTT" && body[6] == 4;
                    int rc = !ok ? 1 : File.Exists(Path.Combine(dataDir, "ft8.txt")) ? 0 : 3;
                    Packet(s, 0x20, new byte[] { 0, (byte)rc });
                    if (rc != 0) return;
                    break;
                case 8:   // SUBSCRIBE: packet id, then topic filters with their QoS; granted QoS 0
                    var ack = new List<byte> { body[0], body[1] };
                    for (int p = 2; p + 2 <= len;)
                    {
                        int tl = body[p] << 8 | body[p + 1];
                        lock (filters) filters.Add(Encoding.UTF8.GetString(body, p + 2, tl));
                        p += 3 + tl; ack.Add(0);
                    }
                    Packet(s, 0x90, ack.ToArray());
                    if (pub == null) { pub = new Thread(() => Publish(s, filters)) { IsBackground = true }; pub.Start(); }
                    break;
                case 12: Packet(s, 0xD0, new byte[0]); break;   // PINGREQ
                case 14: return;                                 // DISCONNECT
            }
        }
    }

    // ft8.txt: age band sender sender_loc receiver receiver_loc snr
    static readonly string[] FtBands = { "160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m", "10m", "6m" };
    static readonly long[] FtDial = { 1840000, 3573000, 5357000, 7074000, 10136000, 14074000, 18100000, 21074000, 24915000, 28074000, 50313000 };
    static void Publish(NetworkStream s, List<string> filters)
    {
        long seq = 1;
        try
        {
            while (true)
            {
                foreach (var f in Rows("ft8.txt"))
                {
                    string topic = "pskr/filter/v2/" + f[1] + "/FT8/" + f[2] + "/" + f[4] + "/" + f[3].Substring(0, 4) + "/" + f[5].Substring(0, 4);
                    bool match; lock (filters) match = filters.Exists(x => TopicMatch(x, topic));
                    if (!match) continue;
                    string js = "{\"sq\":" + seq++ + ",\"f\":" + (FtDial[Math.Max(0, Array.IndexOf(FtBands, f[1]))] + 1500) + ",\"md\":\"FT8\",\"rp\":" + f[6] +
                        ",\"t\":" + Unix(DateTime.UtcNow.AddMinutes(-double.Parse(f[0], Ci))) + ",\"sc\":\"" + f[2] + "\",\"sl\":\"" + f[3] + "\",\"rc\":\"" + f[4] + "\",\"rl\":\"" + f[5] + "\",\"b\":\"" + f[1] + "\"}";
                    var m = new MemoryStream(); var t = Str(topic); m.Write(t, 0, t.Length); var p = Encoding.UTF8.GetBytes(js); m.Write(p, 0, p.Length);
                    Packet(s, 0x30, m.ToArray());
                }
                Thread.Sleep(RepeatMs);
            }
        }
        catch (FileNotFoundException) { s.Close(); }   // ft8.txt gone: the source goes down
        catch (IOException) { }   // the connection ended
        catch (ObjectDisposedException) { }
    }
}
