namespace UtcPropClock {
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

// RBN-Telnet (telnet.reversebeacon.net:7000): CW-Spots von 160 bis 6 m. Behalten werden nur
// Spots, bei denen genau ein Ende nahe am eigenen Standort liegt; den Rest verwerfen.
internal class RbnFeed {
    public const double NearKm=800;      // innerhalb dieses Radius gilt ein Ende als "nahe"
    private static bool skLoaded; private static string skPath;
    static readonly Dictionary<string,double[]> skLoc=new Dictionary<string,double[]>(StringComparer.OrdinalIgnoreCase);
    static readonly Regex SpotRx=new Regex("^DX de ([A-Za-z0-9/#\\-]+):\\s*(\\d+(?:\\.\\d+)?)\\s+([A-Za-z0-9/]+)\\s+(\\S+)\\s+(-?\\d+)\\s*dB",RegexOptions.Compiled);
    public long BustedN;
    readonly double qLat,qLon;
    readonly string myCall,ctyPath;
    volatile Cty cty;
    volatile bool stop;
    Timer seedTimer;
    Thread th;
    TcpClient client;
    public long Lines,Kept;

    // Skimmer-Standorte aus der RBN-API (call_info). Pro Skimmer-Rufzeichen merken wir uns
    // Breite/Laenge dauerhaft (skimmer-locs.tsv).
    public static bool SkLoc(string sk,out double lat,out double lon) {
        lat=lon=double.NaN; if(string.IsNullOrEmpty(sk)) return false;
        // Falls back to the base call before '-'.
        lock(skLoc) { double[] p; if(skLoc.TryGetValue(sk,out p)||skLoc.TryGetValue(sk.Split('-')[0],out p)) { lat=p[0]; lon=p[1]; return true; } }
        return false;
    }
    void SkLoad() {
        lock(skLoc) {
            // Set before reading, so a failed read is not retried.
            if(skLoaded) return; skLoaded=true;
            skPath=Path.Combine(Path.GetDirectoryName(ctyPath),"skimmer-locs.tsv");
            try { if(File.Exists(skPath)) foreach(var ln in File.ReadAllLines(skPath)) { var f=ln.Split('\t'); if(f.Length>=3) skLoc[f[0]]=new double[]{ double.Parse(f[1],System.Globalization.CultureInfo.InvariantCulture),double.Parse(f[2],System.Globalization.CultureInfo.InvariantCulture) }; } } catch {}
        }
    }
    void SkSave() {
        if(MapForm.TestMode||skPath==null) return; // im Testmodus nichts am skimmer-locs.tsv
        // Four decimal places, invariant culture.
        try { var sb=new System.Text.StringBuilder(); lock(skLoc) foreach(var kv in skLoc) sb.Append(kv.Key).Append('\t').Append(kv.Value[0].ToString("0.####",System.Globalization.CultureInfo.InvariantCulture)).Append('\t').Append(kv.Value[1].ToString("0.####",System.Globalization.CultureInfo.InvariantCulture)).Append('\n'); File.WriteAllText(skPath,sb.ToString()); } catch {}
    }
    static bool GridLL(string g,out double la,out double lo) {
        la=lo=0; g=(g??"").Trim().ToUpperInvariant(); if(g.Length<4||!Regex.IsMatch(g,"^[A-R]{2}[0-9]{2}([A-X]{2})?")) return false;
        // Maidenhead: a field is 20° of longitude by 10° of latitude, and a square is 2° by 1°.
        // Example "JO31": lon = 9*20-180+3*2 = 6, lat = 14*10-90+1 = 51, and the square centre
        // gives 7 / 51.5.
        lo=(g[0]-'A')*20-180+(g[2]-'0')*2; la=(g[1]-'A')*10-90+(g[3]-'0');
        // A subsquare is 1/12° by 1/24°; adding half of it gives the centre.
        if(g.Length>=6) { lo+=(g[4]-'A')/12.0+1.0/24; la+=(g[5]-'A')/24.0+1.0/48; } else { lo+=1; la+=0.5; }
        return true;
    }
    void SkFromCallInfo(string js) {
        var db=cty; if(db==null) return; int n=0;
        int ci=js.IndexOf("\"call_info\""); if(ci<0) return;
        foreach(Match m in Regex.Matches(js.Substring(ci),"\"([A-Z0-9/\\-#]+)\":\\[\"[^\"]*\",\"[^\"]*\",\"[^\"]*\",\"[^\"]*\",\"[^\"]*\",\"[^\"]*\",\"[^\"]*\",\"[^\"]*\",\"([A-Za-z0-9]*)\",\"skimmer\"\\]")) {
            var sk=m.Groups[1].Value; double la,lo; if(!GridLL(m.Groups[2].Value,out la,out lo)) continue;
            // Plausibilitaet: das Grid darf nicht zu weit vom Landeszentrum des Rufzeichens liegen
            // (grosse Laender 6000 km, sonst 3000 km), sonst ist es fast sicher ein Fremdgrid.
            var cl=db.Find(sk.Split('-')[0]); if(cl==null) continue;
            // These prefixes get the wider 6000 km limit.
            bool large=cl.Pfx.StartsWith("K")||cl.Pfx.StartsWith("VE")||cl.Pfx=="UA9"||cl.Pfx=="UA"||cl.Pfx=="VK"||cl.Pfx=="BY"||cl.Pfx=="PY"||cl.Pfx=="LU";
            if(Ft8Feed.Km(la,lo,cl.Lat,cl.Lon)>(large?6000:3000)) continue;
            // Stored under both the full and the base call. n counts only changes, so the file is
            // written only when something changed.
            lock(skLoc) { double[] p; if(!skLoc.TryGetValue(sk,out p)||Math.Abs(p[0]-la)>1e-6||Math.Abs(p[1]-lo)>1e-6) { skLoc[sk]=new double[]{la,lo}; skLoc[sk.Split('-')[0]]=new double[]{la,lo}; n++; } }
        }
        if(n>0) SkSave();
    }
    // true, wenn sich a und b um genau ein Zeichen unterscheiden (Ersetzung oder Einfuegung)
    static bool DiffersByOne(string a,string b) {
        if(a==b) return false; if(a.Length>b.Length) { var t=a;a=b;b=t; } if(b.Length-a.Length>1) return false;
        // With lengths differing by one, containment means one extra character at the start or
        // end.
        if(b.Contains(a)&&a.Length>=3) return true;
        int i=0,j=0,e=0;
        while(i<a.Length&&j<b.Length) { if(a[i]==b[j]) { i++;j++; } else { e++; if(e>1) return false; if(a.Length==b.Length) { i++;j++; } else j++; } }
        // An unmatched tail character counts as the one allowed edit.
        return e+(b.Length-j)+(a.Length-i)<=1;
    }
    // Fehldekodierung: ein Rufzeichen, das auf fast gleicher Frequenz einem deutlich haeufiger
    // gespotteten, um ein Zeichen abweichenden Rufzeichen aehnelt, wird verworfen.
    class DxSeen { public string Call; public double KHz; public DateTime T; public int N; }
    class SkSpot { public string Sk; public double Lat; public double Lon; public double Snr; public double D; public DateTime T; }
    readonly List<DxSeen> recentDx=new List<DxSeen>();
    bool Busted(string dx,double k,DateTime when) {
        lock(recentDx) {
            recentDx.RemoveAll(s=>(when-s.T).TotalMinutes>5);   // nachgeladene alte Spots loeschen keine neueren
            var self=recentDx.Find(s=>s.Call==dx&&Math.Abs(s.KHz-k)<=0.5&&Math.Abs((s.T-when).TotalMinutes)<=5);
            // At more than 5000 entries, the 1000 oldest by insertion order are dropped.
            if(self==null) { self=new DxSeen{Call=dx,KHz=k,T=when}; recentDx.Add(self); if(recentDx.Count>5000) recentDx.RemoveRange(0,1000); }
            self.N++; if(when>self.T) self.T=when;
            // The own call is counted above but never discarded.
            if(string.Equals(dx,myCall,StringComparison.OrdinalIgnoreCase)) return false;
            // A call counts as a miscopy only if another call within 5 min and 0.3 kHz was seen at
            // least twice, at least twice as often, and differs by one character.
            foreach(var s in recentDx) if(!ReferenceEquals(s,self)&&Math.Abs((s.T-when).TotalMinutes)<=5&&Math.Abs(s.KHz-k)<=0.3&&s.N>=2&&s.N>=2*self.N&&DiffersByOne(dx,s.Call)) return true;
        }
        return false;
    }

    readonly Dictionary<string,RbnPair> pairs=new Dictionary<string,RbnPair>();
    public Cty CtyDb { get { return cty; } }
    public volatile string State=L.T("nicht verbunden");
    public DateTime LastLine=DateTime.MinValue, Since=DateTime.UtcNow;
    // Skimmer-Korrektur: Abweichung jedes Skimmers vom Median vergleichbarer Spots lernen
    // (siehe Learn) und dauerhaft in skimmer-bias.tsv halten.
    readonly Dictionary<string,List<SkSpot>> recentSk=new Dictionary<string,List<SkSpot>>();
    readonly Dictionary<string,double[]> skBias=new Dictionary<string,double[]>();
    bool biasLoaded; DateTime biasSaved=DateTime.UtcNow;
    public string OwnSeed="--";   // Status des letzten Nachladens der eigenen Spots
    string verH=""; // RBN-Pruefsumme fuer spots.php
    DateTime seeded=DateTime.MinValue;   // Zeit des neuesten schon nachgeladenen eigenen Spots

    public RbnFeed(double lat,double lon,string call,string ctyPath) { qLat=lat;qLon=lon;myCall=call;this.ctyPath=ctyPath; }
    public bool Fresh { get { return (DateTime.UtcNow-LastLine).TotalMinutes<5; } }
    /// <summary>
    /// The buffer is loaded before the thread starts, so the table is filled at once.
    /// </summary>
    public void Start() { stop=false; LoadBuf(); th=new Thread(()=>{ MapForm.DedicatedThread();Run(); }){IsBackground=true,Priority=ThreadPriority.Lowest,Name="RBN"}; th.Start(); }
    // Puffer der letzten 30 Minuten, damit die Tabelle nach einem Neustart gleich wieder gefuellt ist.
    string BufPath { get { return Path.Combine(Path.GetDirectoryName(ctyPath),"rbn-buffer.tsv"); } }
    void SaveBuf() {
        try {
            var sb=new System.Text.StringBuilder(); var cut=DateTime.UtcNow.AddMinutes(-30);
            // Eight tab-separated fields per reading: band, remote, near, lat, lon, EuNa, ticks,
            // SNR.
            lock(pairs) foreach(var p in pairs.Values) for(int i=0;i<p.Snrs.Count;i++) if(p.SnrT[i]>=cut) sb.Append(p.Band+"\t"+p.Remote+"\t"+p.Near+"\t"+p.Lat.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\t"+p.Lon.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\t"+(p.EuNa?1:0)+"\t"+p.SnrT[i].Ticks+"\t"+p.Snrs[i]+"\n");
            File.WriteAllText(BufPath,sb.ToString());
        } catch {}
    }
    void LoadBuf() {
        try {
            if(!File.Exists(BufPath)) return; var cut=DateTime.UtcNow.AddMinutes(-30);
            lock(pairs) foreach(var ln in File.ReadAllLines(BufPath)) {
                var f=ln.Split('\t'); if(f.Length<8) continue;
                // Tick count as UTC; readings older than 30 min are skipped.
                var t=new DateTime(long.Parse(f[6]),DateTimeKind.Utc); if(t<cut) continue;
                var key=f[0]+"|"+f[1]+"|"+f[2];
                // Position and continent come from the first line of each pair.
                RbnPair p; if(!pairs.TryGetValue(key,out p)) pairs[key]=p=new RbnPair{Band=int.Parse(f[0]),Remote=f[1],Near=f[2],Lat=double.Parse(f[3],System.Globalization.CultureInfo.InvariantCulture),Lon=double.Parse(f[4],System.Globalization.CultureInfo.InvariantCulture),EuNa=f[5]=="1"};
                if(t>p.T) p.T=t; p.Snrs.Add(int.Parse(f[7])); p.SnrT.Add(t);
            }
        } catch {}
    }
    // einmaliges Nachladen der eigenen Spots ohne laufende Telnet-Verbindung
    public void SeedOnce() {
        LoadBuf();
        try { SeedOwn(); } catch(Exception ex) { OwnSeed=L.T("Fehler: ")+ex.Message; }
        SaveBuf();
    }
    public void Stop() {
        // The buffer is written before pairs is cleared.
        SaveBuf();
        lock(skBias) { if(biasLoaded) SaveBias(); }
        stop=true;
        try { if(seedTimer!=null) seedTimer.Dispose(); } catch {}
        try { if(client!=null) client.Close(); } catch {}
        lock(pairs) pairs.Clear();
    }

    public List<RbnPair> Snapshot() {
        var cut=DateTime.UtcNow.AddMinutes(-30); var r=new List<RbnPair>(); lock(pairs) {
            var dead=new List<string>();
            // Pairs whose newest spot is older than 30 min are removed here.
            foreach(var kv in pairs) { if(kv.Value.T<cut) dead.Add(kv.Key); else r.Add(kv.Value); }
            foreach(var k in dead) pairs.Remove(k);
        }
        return r;
    }
    /// <summary>
    /// Band index 0..10 from 160 m to 6 m; -1 outside these ranges.
    /// </summary>
    internal static int BandOfKHz(double k) {
        if(k>=1800&&k<=2000) return 0; if(k>=3500&&k<=4000) return 1; if(k>=5250&&k<=5450) return 2; if(k>=7000&&k<=7300) return 3;
        if(k>=10100&&k<=10150) return 4; if(k>=14000&&k<=14350) return 5; if(k>=18068&&k<=18168) return 6; if(k>=21000&&k<=21450) return 7;
        if(k>=24890&&k<=24990) return 8; if(k>=28000&&k<=29700) return 9; if(k>=50000&&k<=54000) return 10; return -1;
    }
    static bool EuNaCont(string c) { return c=="EU"||c=="NA"; }
    void OnLine(string line) { OnLine(line,DateTime.UtcNow); }
    void OnLine(string line,DateTime when) {
        if(when>=DateTime.UtcNow.AddSeconds(-5)) { Lines++;LastLine=DateTime.UtcNow; }  // Heartbeat nur fuer aktuelle Zeilen, nicht fuer nachgeladene
        var db=cty; if(db==null) return;
        // alle CW-Spots mitlernen, nicht nur die nahen -- macht die Skimmer-Korrektur belastbar.
        var m=SpotRx.Match(line); if(!m.Success) return; if(m.Groups[4].Value!="CW") return;
        double khz; if(!double.TryParse(m.Groups[2].Value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out khz)) return;
        int band=BandOfKHz(khz); if(band<0) return;
        int snr; if(!int.TryParse(m.Groups[5].Value,out snr)) return;
        // "-#" is removed and everything after the first '-' is cut, so lookup and bias work on
        // the base call.
        var skRaw=m.Groups[1].Value.ToUpperInvariant().Replace("-#",""); int dd=skRaw.IndexOf('-'); var sk=dd>0?skRaw.Substring(0,dd):skRaw;
        var dx=m.Groups[3].Value.ToUpperInvariant();
        if(Busted(dx,khz,when)) { BustedN++;return; }
        CtyLoc locSk=db.Find(sk),locDx=db.Find(dx); if(locSk==null||locDx==null) return;
        try { Learn(sk,dx,band,snr,locSk.Lat,locSk.Lon,locDx.Lat,locDx.Lon,when); } catch {}
        bool nearSk=Ft8Feed.Km(qLat,qLon,locSk.Lat,locSk.Lon)<=NearKm;
        bool nearDx=Ft8Feed.Km(qLat,qLon,locDx.Lat,locDx.Lon)<=NearKm;
        bool selfSpot=string.Equals(dx,myCall,StringComparison.OrdinalIgnoreCase);
        // Spots von uns selbst (wir als gespottete Station): wir sind immer das nahe Ende.
        if(selfSpot) { nearSk=false;nearDx=true; }
        // Kept only if exactly one end is near; spots with both ends near or both far are dropped.
        if(nearSk==nearDx) return;
        bool nearIsDx=nearDx;
        string remote=nearIsDx?sk:dx, near=nearIsDx?dx:sk;
        // The remote end must be at least 300 km away (100 km for self-spots), or the spot is
        // dropped.
        CtyLoc r=nearIsDx?locSk:locDx; if(Ft8Feed.Km(qLat,qLon,r.Lat,r.Lon)<(selfSpot?100:300)) return;
        string key=band+"|"+remote+"|"+near;
        lock(pairs) {
            RbnPair pp; if(!pairs.TryGetValue(key,out pp)) pairs[key]=pp=new RbnPair{Band=band,Remote=remote,Near=near,Lat=r.Lat,Lon=r.Lon,EuNa=EuNaCont(r.Cont)};
            // The same SNR within 90 s counts as the same spot, e.g. from telnet and again from
            // the web backfill.
            for(int i=0;i<pp.Snrs.Count;i++) if(pp.Snrs[i]==snr) { if(Math.Abs((pp.SnrT[i]-when).TotalSeconds)<90) return; }
            if(when>pp.T) pp.T=when;
            // Only the last 10 readings per pair are kept.
            pp.Snrs.Add(snr); pp.SnrT.Add(when); if(pp.Snrs.Count>10) { pp.Snrs.RemoveAt(0); pp.SnrT.RemoveAt(0); }
        }
        Kept++;
    }
    string BiasPath { get { return Path.Combine(Path.GetDirectoryName(ctyPath),"skimmer-bias.tsv"); } }

    // Abweichung vom Median vergleichbarer Spots (nahe oder aehnliche Distanz) gleitend mitteln,
    // Gewicht der Vorgeschichte hoechstens 200 Proben.
    void Learn(string sk,string dx,int b,double snr,double la,double lo,double dla,double dlo,DateTime t) {
        lock(skBias) { if(!biasLoaded) LoadBias(); var key=dx+"|"+b; List<SkSpot> lst; if(!recentSk.TryGetValue(key,out lst)) recentSk[key]=lst=new List<SkSpot>();
            // Drops spots older than 120 s and this skimmer's own earlier spot, so each skimmer
            // counts once in the median.
            lst.RemoveAll(s=>(t-s.T).TotalSeconds>120||s.Sk==sk);
            double dist=Ft8Feed.Km(la,lo,dla,dlo);
            var near=new List<double>();
            // A spot is comparable if its skimmer is within 1500 km of this one, or, on paths over
            // 3000 km, if its path length is within 25 %. The list is built before the current
            // spot is added, so a spot is never compared with itself.
            foreach(var s in lst) if(Ft8Feed.Km(la,lo,s.Lat,s.Lon)<=1500||(dist>3000&&Math.Abs(s.D/dist-1)<=0.25)) near.Add(s.Snr);
            lst.Add(new SkSpot{Sk=sk,Lat=la,Lon=lo,Snr=snr,D=dist,T=t});
            // The first sample sets the bias outright (weight 1), then it is a running mean; from
            // 200 samples on it becomes an exponential average with weight 1/200. The deviation is
            // clamped to ±20 dB. For an even count, near[Count/2] is the upper of the two middle
            // values. e[2] holds the ticks of the last update, which LoadBias uses for its 14-day
            // cutoff.
            if(near.Count>=2) { near.Sort(); var med=near[near.Count/2]; double dev=Math.Max(-20,Math.Min(20,snr-med)); double[] e; if(!skBias.TryGetValue(sk,out e)) skBias[sk]=e=new double[3]; double w=1/Math.Min(200,e[1]+1); e[0]+=w*(dev-e[0]); e[1]++; e[2]=DateTime.UtcNow.Ticks; }
            if(recentSk.Count>20000) { var dead=new List<string>(); foreach(var kv in recentSk) { if(kv.Value.Count==0||(t-kv.Value[kv.Value.Count-1].T).TotalSeconds>120) dead.Add(kv.Key);} foreach(var k in dead) recentSk.Remove(k); }
            if((DateTime.UtcNow-biasSaved).TotalMinutes>10) SaveBias(); }
    }
    public bool SkimBias(string sk,out double bias) {
        // Needs at least 20 samples.
        lock(skBias) { if(!biasLoaded) LoadBias(); double[] p; if(sk!=null&&skBias.TryGetValue(sk,out p)&&p[1]>=20) { bias=p[0]; return true; } }  // erst ab 20 Proben
        bias=0; return false;
    }
    void LoadBias() {
        biasLoaded=true;   // auch bei fehlender Datei, sonst wird nie gespeichert
        // Entries not updated for 14 days are dropped on load.
        try { if(!File.Exists(BiasPath)) return; long cut=DateTime.UtcNow.AddDays(-14).Ticks;
            foreach(var ln in File.ReadAllLines(BiasPath)) { var f=ln.Split('\t'); double b,n; long upd; if(f.Length>=4&&double.TryParse(f[1],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out b)&&double.TryParse(f[2],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out n)&&long.TryParse(f[3],out upd)&&upd>cut) skBias[f[0]]=new double[]{b,n,upd}; }
        } catch {}
    }
    void SaveBias() {
        biasSaved=DateTime.UtcNow;
        try { var sb=new System.Text.StringBuilder(); foreach(var kv in skBias) sb.Append(kv.Key+"\t"+kv.Value[0].ToString("0.00",System.Globalization.CultureInfo.InvariantCulture)+"\t"+kv.Value[1].ToString("0",System.Globalization.CultureInfo.InvariantCulture)+"\t"+((long)kv.Value[2]).ToString(System.Globalization.CultureInfo.InvariantCulture)+"\r\n"); File.WriteAllText(BiasPath,sb.ToString()); } catch {}
    }
    // eigene Spots aus den RBN-Webdaten nachladen: beim Start ist die Tabelle sonst noch leer.
    void SeedOwn() {
        SkLoad();
        Func<string,string> jg = url => { try { using (var wc = new WebClient()) { wc.Headers.Add("User-Agent","IonoWatch/1.0"); return wc.DownloadString(url); } } catch (WebException ex) { if (ex.Response == null) throw; using (var rd = new StreamReader(ex.Response.GetResponseStream())) return rd.ReadToEnd(); } };
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var baseUrl="https://beta.reversebeacon.net/spots.php?cdx="+myCall+"&ma=3600&s=0&r=400";
        var js=jg(baseUrl+"&h="+verH);
        var vm=Regex.Match(js,"\"ver_h\":\"(\\w+)\""); // bei "error" mit der gelieferten Pruefsumme erneut anfragen
        // Only one retry, with the checksum from the error response.
        if(js.Contains("\"error\"")&&vm.Success) { verH=vm.Groups[1].Value; js=jg(baseUrl+"&h="+verH); }
        var db=cty; if(db==null) return;
        // "seen" is fixed before the loop because seeded grows inside it. This way every spot
        // newer than the previous response is handled, whatever its order. n counts every matched
        // CW spot, not only new ones.
        int n=0; var seen=seeded;
        // Skimmer-Standorte gleich aus der Antwort uebernehmen (call_info)
        try { SkFromCallInfo(js); } catch {}
        foreach(Match m in Regex.Matches(js,"\\[\"([A-Z0-9/\\-#]+)\",\"([\\d.]+)\",\"([A-Z0-9/]+)\",(-?\\d+),\\d+,\"[^\"]*\",-?\\d+,\\d+,\\d+,(\\d+),(\\d+)\\]")) {
            if(m.Groups[5].Value!="1") continue;   // CW
            long ep=long.Parse(m.Groups[6].Value,System.Globalization.CultureInfo.InvariantCulture);
            // Unix seconds.
            var when=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(ep);  // RBN-Zeiten sind UTC
            var line="DX de "+m.Groups[1].Value+":  "+m.Groups[2].Value+"  "+m.Groups[3].Value+"  CW  "+m.Groups[4].Value+L.T(" dB");
            if(when>seen) OnLine(line,when); if(when>seeded) seeded=when; n++;   // alle 2 min kommt dieselbe Stunde: nur Neues verarbeiten
        }
        {
        // im Testmodus zusaetzliche Spots aus test-rbn-inject.txt einspielen
        if(MapForm.TestMode) try {
            var inj=Path.Combine(Path.GetDirectoryName(BufPath),"test-rbn-inject.txt");
            // Line format: skimmer, kHz, SNR and an optional DX call, which defaults to the own
            // call. The time of 2 min ago keeps these lines out of the heartbeat.
            if(File.Exists(inj)) foreach(var ln in File.ReadAllLines(inj)) { var f=ln.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries); if(f.Length>=3) { var sp="DX de "+f[0]+":  "+f[1]+"  "+(f.Length>=4?f[3]:myCall)+"  CW  "+f[2]+" dB"; OnLine(sp,DateTime.UtcNow.AddMinutes(-2)); n++; } }
        } catch {}
        OwnSeed=n+L.T(" eigene Spots aus RBN-Webdaten (60 min, alle 2 min), Stand ")+DateTime.UtcNow.ToString("HH:mm")+L.T(" UTC, Antwort ")+js.Length+L.T(" Zeichen"); }
    }

    void Run() {
        try {
            // cty.dat is reloaded after 30 days. Downloading to .tmp first leaves the old file if
            // the download fails.
            if(!File.Exists(ctyPath)||(DateTime.Now-File.GetLastWriteTime(ctyPath)).TotalDays>30) {
                using (var wc=new WebClient()) { wc.Headers.Add("User-Agent","IonoWatch/1.0"); wc.DownloadFile("https://www.country-files.com/cty/cty.dat",ctyPath+".tmp"); if(File.Exists(ctyPath)) File.Delete(ctyPath); File.Move(ctyPath+".tmp",ctyPath); }
            }
            cty=Cty.Load(ctyPath);
        } catch(Exception ex) { State=L.T("cty.dat fehlt (")+ex.Message+")"; if(File.Exists(ctyPath)) { try { cty=Cty.Load(ctyPath); } catch {} } }
        // alle 2 Minuten die eigenen Spots aus den Webdaten nachladen
        seedTimer=new Timer(delegate { if(stop) return; try { SeedOwn(); } catch(Exception ex) { OwnSeed=L.T("Fehler: ")+ex.Message; } },null,0,120000);
        int backoff=15;
        while(!stop) {
            try {
                using (var c=new TcpClient()) {
                    client=c;
                    var ar=c.BeginConnect(Net.Host("telnet.reversebeacon.net"),7000,null,null);
                    // Connect times out after 10 s.
                    if(!ar.AsyncWaitHandle.WaitOne(10000)) throw new Exception("Timeout");
                    c.EndConnect(ar);
                    // With no data for 180 s, Read throws and the loop reconnects.
                    c.ReceiveTimeout=180000;
                    var stream=c.GetStream(); var buf=new byte[8192]; var sb=new System.Text.StringBuilder(); bool loggedIn=false;
                    State=L.T("verbunden"); Since=DateTime.UtcNow; backoff=15;
                    while(!stop) {
                        int n=stream.Read(buf,0,buf.Length); if(n<=0) break;  // Server hat geschlossen
                        sb.Append(System.Text.Encoding.ASCII.GetString(buf,0,n));
                        var data=sb.ToString(); int nl; while((nl=data.IndexOf('\n'))>=0) {
                            var line=data.Substring(0,nl).TrimEnd('\r'); data=data.Substring(nl+1);
                            if(line.StartsWith("DX de")) OnLine(line);
                        }
                        // An incomplete last line stays in the buffer for the next read.
                        sb.Clear(); sb.Append(data);
                        // The login prompt has no line end, so it is looked for in the incomplete
                        // remainder. The call is sent only once.
                        if(!loggedIn&&Regex.IsMatch(data,"(?i)call[^\\r\\n]*:\\s*$")) { var h=System.Text.Encoding.ASCII.GetBytes(myCall+"\r\n"); stream.Write(h,0,h.Length); loggedIn=true; sb.Clear(); }
                        // Without a line end, the buffer is capped at 16 KB.
                        if(sb.Length>16384) sb.Clear();
                    }
                }
            } catch(Exception ex) { if(!stop) State=L.T("Fehler: ")+ex.Message; }
            client=null;
            if(stop) break;
            // An error text is kept and not overwritten by "getrennt".
            if(!State.StartsWith(L.T("Fehler: "))) State=L.T("getrennt");
            // The wait doubles from 15 s up to 300 s and resets on connect. Sleeping in 1-s steps
            // lets Stop end it quickly.
            for(int i=0;i<backoff&&!stop;i++) Thread.Sleep(1000); backoff=Math.Min(300,backoff*2);
        }
        State=L.T("beendet");
    }
}
}
