// Stand-in for DXLab Commander's TCP interface (port 52002), for runs here only.
// Answers the three queries IonoWatch sends (CmdGetFreq, CmdGetTXFreq, CmdSendSplit) from a
// state file a tester edits, re-read on every query:
//   RX=14025.000     receive frequency in kHz
//   TX=14030.000     transmit frequency in kHz
//   Split=ON         ON or OFF
// Answers as Commander does: <CmdFreq:10>14,025.000, <CmdTXFreq:10>14,030.000, <CmdSplit:2>ON.
// Start: mono bin/stubs/commander/Commander.exe [state file, default stubs/commander/rig.txt]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class Commander
{
    static string state;

    static void Main(string[] args)
    {
        state = Path.GetFullPath(args.Length > 0 ? args[0] : "stubs/commander/rig.txt");
        TcpListener l = new TcpListener(IPAddress.Loopback, 52002);
        l.Start();
        Console.WriteLine("Commander stand-in on 127.0.0.1:52002, state " + state);
        while (true)
        {
            TcpClient c = l.AcceptTcpClient();
            new Thread(() => Serve(c)) { IsBackground = true }.Start();
        }
    }

    // one connection: any number of <command:N>NAME<parameters:M>PARAMS requests
    static void Serve(TcpClient c)
    {
        Regex rq = new Regex(@"<command:(\d+)>", RegexOptions.IgnoreCase);
        Regex rp = new Regex(@"^<parameters:(\d+)>", RegexOptions.IgnoreCase);
        using (c)
        {
            NetworkStream ns = c.GetStream();
            string buf = ""; byte[] b = new byte[512];
            try
            {
                while (true)
                {
                    Match m = rq.Match(buf);
                    if (m.Success)
                    {
                        int n = int.Parse(m.Groups[1].Value), at = m.Index + m.Length;
                        if (buf.Length >= at + n)
                        {
                            string name = buf.Substring(at, n);
                            Match p = rp.Match(buf.Substring(at + n));
                            if (p.Success && buf.Length >= at + n + p.Length + int.Parse(p.Groups[1].Value))
                            {
                                buf = buf.Substring(at + n + p.Length + int.Parse(p.Groups[1].Value));
                                string a = Answer(name);
                                if (a != null) { byte[] o = Encoding.ASCII.GetBytes(a); ns.Write(o, 0, o.Length); }
                                continue;
                            }
                        }
                    }
                    int r = ns.Read(b, 0, b.Length);
                    if (r <= 0) return;
                    buf += Encoding.ASCII.GetString(b, 0, r);
                }
            }
            catch (IOException) { }
        }
    }

    static string Answer(string name)
    {
        Dictionary<string, string> s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (string line in File.ReadAllLines(state))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) s[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
        catch (IOException) { }
        string v;
        switch (name)
        {
            case "CmdGetFreq": return Msg("CmdFreq", KHz(s.TryGetValue("RX", out v) ? v : ""));
            case "CmdGetTXFreq": return Msg("CmdTXFreq", KHz(s.TryGetValue("TX", out v) ? v : ""));
            case "CmdSendSplit": return Msg("CmdSplit", s.TryGetValue("Split", out v) ? v.ToUpperInvariant() : "");
        }
        Console.WriteLine("not answered: " + name);   // set commands: Commander's job, not this stand-in's
        return null;
    }

    // kHz with the thousands comma, e.g. 14,025.000
    static string KHz(string v)
    {
        double k;
        return double.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out k) ? k.ToString("#,0.000", CultureInfo.InvariantCulture) : "";
    }

    static string Msg(string name, string v) { return "<" + name + ":" + v.Length + ">" + v; }
}
