using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime;
using System.Windows.Forms;

namespace UtcPropClock {
  public partial class MapForm : Form {
    /// <summary>
    /// Rebuilds the whole info document for the shown band and path on each call.
    /// </summary>
    void UpdateInfo() {
      CultureInfo ci = L.Ci;
      // Per-context arrays (ctxCache, st*, gObsBins, gMeanB, stCorr) are indexed by bi. Per-band
      // weights and hold-out results are indexed by band.
      int bi = CurIdx;
      InfoDoc doc = new InfoDoc();
      string na = L.T("veraltet oder fehlt, nicht verwendet");
      string bandLabel = BandNames[band] + " m " + (longPath ? "LP" : "SP");
      // NaN shows as "--" in every field formatted this way.
      Func<double,string,string> fmt = (v,f) => double.IsNaN(v) ? "--" : v.ToString(f, ci);
      // fb may be null; the uses below fall back to defaults when it is.
      FCtx fb = ctxCache[bi];
      {
        doc.H(L.T("Ergebnis"));
        doc.P(L.T("Eine Gesamtbewertung je Ort, regional geglättet."));
        doc.P(L.T("Quellen: Modell, Sonne/Geomagnetik, FT8, WSPR, RBN und eigene Spots."));
        doc.KV(L.T("Grün"), L.T("Zuverlässigkeit ab 70 %"), false);
        doc.KV(L.T("Gelb"), L.T("Zuverlässigkeit 30 bis 70 %, fließender Übergang"), false);
        doc.KV(L.T("Angezeigt"), BandNames[band] + " m, " + (longPath ? L.T("langer Weg (LP)") : L.T("kurzer Weg (SP)")), false);
        doc.P(L.T("Maus über der Karte: SNR, Entfernung und Richtung des Punkts."));

        doc.H(L.T("Modell (ITU-R P.533, stündlich)"));
        if (rel[band] != null) {
          doc.KV(L.T("Programm"), "ITURHFProp 14.3", false);
          doc.KV(L.T("Raster"), L.T("3°, kurzer und langer Weg"), false);
          doc.KV(L.T("Bezug"), L.T("100 W, 0 dBi an beiden Enden"), false);
          doc.KV(L.T("Betriebsart"), L.T("CW, 500 Hz, benötigtes SNR +6 dB"), false);
          doc.KV(L.T("Störpegel"), L.T("Wohngebiet (residential)"), false);
          doc.KV("eSSN", fmt(propSsn, "0") + " (" + propSsnSrc + ")", false);
          doc.KV(L.T("Stunde"), (propHour % 24).ToString("00") + L.T(" UTC"), false);
          doc.KV(L.T("Berechnet"), Hm(propTime) + (engineMs > 0 ? L.T(", Rechenzeit ") + (engineMs / 1000.0).ToString("0.0", ci) + " s" : ""), false);
          // IndexOf returns -1 for a value not in AccSteps, and Math.Max turns that into the first
          // label.
          doc.KV(L.T("Genauigkeit"), L.T(AccLabels[Math.Max(0, Array.IndexOf(AccSteps, propAcc))]), false);
          if (engineRuns.Length > 0) doc.KV(L.T("Einzelläufe"), engineRuns, false);
          // The warning flag is set when the stored forecast was made with other parameters.
          if (!propSnr6) doc.KV(L.T("Achtung"), L.T("gespeicherte Vorhersage mit alten Parametern, Neuberechnung läuft"), true);
          doc.P(L.T("Zuverlässigkeit = Anteil der Tage im Monat, an denen das SNR reicht."));
          doc.P(L.T("Modell auf 3°, Live-Daten auf 1°. Ein 2°-Modell würde etwa 2,25-mal so lange rechnen."));
        } else {
          doc.KV(L.T("Stand"), L.T("noch keine Vorhersage berechnet"), true);
        }
        if (engineRunning) doc.KV(L.T("Berechnung"), L.T("läuft (niedrige Priorität)"), false);
        if (!string.IsNullOrEmpty(engineNote)) doc.KV(L.T("Hinweis"), engineNote, true);

        doc.H(L.T("Sonne / Geomagnetik"));
        doc.KV(L.T("KC2G eSSN"), fmt(live.Essn, "0") + L.T(", alle 15 min; ab 8 Abweichung neue Modellrechnung"), false);
        // The last KV argument is true when the row's source is stale, or, in some rows below,
        // when the value itself is alarming.
        doc.KV(L.T("D-RAP (NOAA)"), DrapFresh ? L.T("höchstens ") + (live.Drap == null ? "--" : live.DrapMax.ToString("0.0", ci) + L.T(" MHz")) + L.T(", gültig ") + Hm(live.DrapValid) + L.T(", alle 5 min") : na, !DrapFresh);
        if (live.DrapX.Length > 0) doc.KV(L.T("D-RAP Röntgen"), live.DrapX, false);
        // The row is also flagged while an M/X flare is active.
        doc.KV(L.T("Röntgen (GOES)"), XFresh ? LiveData.XClass(live.XFlux) + ", " + Hm(live.XTime) + (live.FlareActive ? L.T(", M/X-Flare seit ") + Hm(live.FlareStart) : "") : na, !XFresh || live.FlareActive);
        // The row is flagged from Kp 5, the storm threshold named in the text below.
        doc.KV(L.T("Kp verwendet"), KpFresh ? fmt(live.Kp, "0.0") + " (" + live.KpSrc + "), " + Hm(live.KpTime) : na, !KpFresh || live.Kp >= 5);
        doc.KV(L.T("Kp-Quellen"), "1-min " + fmt(live.Kp1m, "0.0") + ", 3-h " + fmt(live.Kp3h, "0.0") + L.T(", Alarm/G ") + (live.KpAlertNote.Length > 0 ? live.KpAlertNote : "--"), false);
        doc.KV(L.T("Bz"), BzFresh ? fmt(live.Bz, "0.0") + " nT (" + live.BzSrc + ")" + (double.IsNaN(live.SwSpeed) ? "" : L.T(", Wind ") + fmt(live.SwSpeed, "0") + " km/s") : na, !BzFresh);
        doc.KV(L.T("Polarlicht (OVATION)"), AurFresh ? Hm(live.AuroraTime) + L.T(", alle 15 min") : na, !AurFresh);
        doc.P(L.T("D-RAP bei Flare oder PCA: Pfad eine Klasse tiefer, wenn ein Sprungpunkt"));
        doc.L(L.T("in einer betroffenen Zelle liegt und das Band unter der D-RAP-Frequenz."));
        doc.P(L.T("Kp verwendet = Maximum aus 1-min-Kp (Rücksprung alle 3 h überbrückt), 3-h-Kp"));
        doc.L(L.T("und gültigen NOAA-Alarmen/G-Stufe (Warnungen eine Stufe niedriger)."));
        doc.P(L.T("Polarlicht: abgestuft nach OVATION-Wahrscheinlichkeit auf dem Pfad, ab 10 %"));
        doc.L(L.T("etwa ½ Klasse, ab 50 % 1 Klasse, mal Sturmstärke (Kp) und ~1/f² (alle Bänder,"));
        doc.L(L.T("160/80/40 m am stärksten, höchstens 2 Klassen); unter 30° geomagn. ignoriert."));
        doc.P(L.T("Sturm (Kp ab 5, oder Kp ab 4 und Bz unter −10 nT): Pfade mit Kontrollpunkt"));
        doc.L(L.T("über 55° geomagnetischer Breite eine Klasse tiefer, zusätzlich −15 % ab 14 MHz."));
        doc.P(L.T("Anzeige „Aurora“ (Schalter neben SP/LP): OVATION-Oval violett eingeblendet,"));
        doc.L(L.T("ab 10 % hell, ab 50 % kräftiger; nur Anzeige, ändert die Bewertung nicht."));
        doc.P(L.T("Sporadic-E (Schalter neben Aurora): aus FT8/WSPR/RBN-Spots auf 15/12/10/6 m"));
        doc.L(L.T("mit 500–2300 km (ein Es-Sprung), klar gutem SNR und Band ≥ 1,3 × F2-MUF;"));
        doc.L(L.T("Pfadmittelpunkte gebündelt (mind. 3 Stationen), Abklingzeit ~30 min, orange schraffiert."));
        doc.L(L.T("Nur Anzeige als schraffierte Wolke am Pfadmittelpunkt; die Farbbewertung wird nicht angehoben."));
        doc.L(L.T("Nur 15/12/10/6 m, kurzer Weg; der Tooltip nennt die Wolke am Pfadmittelpunkt."));
        doc.KV(L.T("Sporadic-E"), EsNote.Length > 0 ? EsNote : "--", false);

        doc.H(L.T("FT8 (PSKReporter, MQTT, nur bei offener Karte)"));
        if (ft8 == null) doc.KV(L.T("Status"), L.T("aus"), false);
        else {
          doc.KV(L.T("Status"), ft8.State + ", " + ft8.Topics + L.T(" Themen"), !Ft8Fresh);
          doc.KV(L.T("Bereich"), L.T("Locatorfelder bis ") + Ft8Feed.NearKm.ToString("0", ci) + L.T(" km um ") + qGrid + L.T(", senden und empfangen"), false);
          doc.KV(L.T("Meldungen"), ft8.Messages.ToString("#,0", ci) + L.T(", letzte ") + Hm(ft8.LastMsg), false);
        }
        doc.KV(L.T("Puffer"), L.T("30 min, je Paar der Median der letzten Rapporte"), false);
        doc.KV(bandLabel, stFt8Pairs[bi].ToString("#,0", ci) + L.T(" Paare, ") + stCellsFt8[bi].ToString("#,0", ci) + L.T(" Rasterzellen"),
          false);
        doc.KV(L.T("Leistungsterm"), stOffset[bi] ?? "--", false);
        doc.KV(L.T("Bandbreite"), L.T(""), false);
        // Without a context an offset of 15 dB is assumed. With offset 15 the thresholds read
        // −16.0 and −22.0 dB.
        double off = fb != null ? fb.Ft8Off : 15.0;
        // The negative format section prints a typographic minus instead of a hyphen.
        doc.KV(L.T("Schwelle grün"), L.T("FT8-Median ab ") + (-1.0 - off).ToString("+0.0;−0.0", ci) + L.T(" dB"), false);
        doc.KV(L.T("Schwelle gelb"), L.T("FT8-Median ab ") + (-7.0 - off).ToString("+0.0;−0.0", ci) + L.T(" dB"), false);
        doc.H(L.T("WSPR (wspr.live)"));
        doc.KV(L.T("Stand"), WsprFresh ? (live.WsprState == "ok" ? Hm(live.WsprTime) : live.WsprState) + L.T(", Fenster 30 min, alle 5 min") : na, !WsprFresh);
        doc.KV(bandLabel, stWsprPairs[bi].ToString("#,0", ci) + L.T(" Paare, ") + stCellsWspr[bi].ToString("#,0", ci) + L.T(" Rasterzellen (nur wo FT8 fehlt)"), false);
        doc.KV(L.T("Umrechnung"), L.T("SNR + 10·log(100 W / Leistung) + 7 dB − 6 dB Antennenreserve"), false);
        doc.KV(L.T("Abwertung"), stCellsAbs[bi] + L.T(" Zellen: viel Aktivität bis 500 km, aber kein Empfang hier"), false);

        doc.H(L.T("RBN (CW-Skimmer, nur positive Evidenz)"));
        doc.KV(L.T("Verbindung"), L.T("telnet.reversebeacon.net:7000, nur lesend, nur bei offener Karte"), false);
        doc.KV(L.T("Status"), rbn != null ? rbn.State + ", " + rbn.Lines.ToString("#,0", ci) + L.T(" Spots, davon ") + rbn.Kept.ToString("#,0", ci) + L.T(" mit Bezug zum QTH") : L.T("aus"), false);
        doc.KV(bandLabel, stRbnSta[bi] + L.T(" Gegenstationen, ") + stRbnPairs[bi] + L.T(" Paare"), false);
        doc.KV(L.T("Offset"), stRbnNote[bi] ?? "--", false);
        doc.KV(L.T("Gewicht"), rbnW[band].ToString("0.00", ci) + L.T(" (FT8 = 1)"), false);
        doc.P(L.T("Bezug zum QTH: ein Ende des Pfads höchstens 800 km entfernt."));
        doc.P(L.T("Je Station der Median der letzten 15 min; eine laute Station zählt einmal."));
        doc.P(L.T("Fehlende RBN-Spots bedeuten nichts und führen nie zu einer Abwertung."));
        doc.P(L.T("Volles Gewicht 0,7 für Gegenstationen in EU/NA oder wenn FT8/WSPR dort"));
        doc.L(L.T("mindestens Gelb zeigen; sonst 0,4. Eine Einzelstation hebt höchstens eine halbe Klasse."));
        doc.P(L.T("Ortung über cty.dat (USA und Kanada nach Rufzeichenbezirk)."));

        doc.H(L.T("Eigene Spots (") + (OwnCall.Length > 0 ? OwnCall : L.T("kein Rufzeichen")) + ")");
        doc.P(L.T("Spots des eigenen Rufzeichens bei RBN, PSKReporter und WSPR zählen am stärksten."));
        doc.KV(BandNames[band] + " m", (fb != null ? fb.OwnList.Count : 0) + L.T(" eigene Spots in 30 min"), false);
        // 10·log10(P/100): 400 W gives +6.0 dB and 5 W gives −13.0 dB. The third format section
        // prints 0.0 without a sign.
        doc.KV(L.T("Rückrechnung"), L.T("auf 100 W / 0 dBi: Leistung ") + (10.0 * Math.Log10(ownPower / 100.0)).ToString("+0.0;−0.0;0.0", ci) + L.T(" dB, Antenne ") + ownGainDbi.ToString("+0;−0;0", ci) + L.T(" dB"), false);
        doc.KV(L.T("Annahmen"), L.T("RBN −6 dB (Skimmer-Antenne), FT8 +7 dB (500 Hz), WSPR auf 100 W"), false);
        doc.KV(L.T("Gewicht"), L.T(""), false);

        doc.H(L.T("Gewichtung"));
        doc.P(L.T("Messwerte zählen nur bis 500 km um die Gegenstation."));
        doc.P(L.T("Jede Gegenstation zählt einmal (Median ihrer Paare), egal wie viele Spots."));
        doc.P(L.T("Gewicht der Messung w = n/(n+3): 1 Station 25 %, 3 Stationen 50 %, 10 Stationen 77 %."));
        doc.P(L.T("Ergebnis = w · Messung + (1 − w) · Modell mit Sonne/Geomagnetik."));
        doc.P(L.T("Eine Einzelstation hebt höchstens eine halbe Klasse (20 Punkte) über das Modell."));
        doc.P(L.T("Vom Modell geschlossene Gebiete werden erst ab 2 Stationen angehoben."));
        doc.P(L.T("Alter: die letzten 10 min zählen voll, ältere bis 30 min nur bis 25 %."));
        doc.L(L.T("Gibt es 3 Stationen aus den letzten 10 min, zählen nur diese."));
        doc.P(L.T("FT8 vor WSPR. Frische Messwerte gehen vor Abstufungen durch Kp, Bz und Polarlicht."));
        doc.L(L.T("Ausnahme: Spots älter als ein laufender M/X-Flare zählen auf D-RAP-Pfaden nicht."));
        doc.P(L.T("Veraltete Quellen werden weggelassen und nicht ersetzt (Statusliste: „alt“)."));
        doc.P(L.T("Glättung: Gauß etwa 700 km, danach Inseln und Löcher unter 1000 km entfernt,"));
        doc.L(L.T("aber nur wo Messwerte dünn sind. Gebiete ab etwa 10 Paaren bleiben erhalten."));
        doc.P(L.T("Die Glättung schafft keine neuen offenen Gebiete: höchstens der höchste Rohwert"));
        doc.L(L.T("im Umkreis von 600 km."));
        doc.KV(L.T("Glättung"), lastSmoothMs + L.T(" ms"), false);
        doc.KV(BandNames[band] + " m", stCellsSolar[bi].ToString("#,0", ci) + L.T(" Rasterzellen durch Sonne/Geomagnetik abgestuft"), false);

        doc.H(L.T("Kalibrierung"));
        doc.P(L.T("Global: Messwert minus Modellwert in allen Zellen mit mindestens 3 Stationen,"));
        doc.L(L.T("getrennt nach Tag/Nacht und mittlerer/hoher geomagnetischer Breite (über 55°)."));
        foreach (var row in BiasRows(fb)) doc.KV(row.Key, row.Value, false);
        doc.P(L.T("Angewandt mit halbem Gewicht, höchstens ±20 Punkte; Anhebung nur, wo das Modell"));
        doc.L(L.T("etwas zeigt. Zellen mit eigenen Messwerten: der Messwert geht vor."));

        doc.P(L.T("Weltweites Feld: jeder Pfad weltweit (1000 bis 20.000 km) belegt seine Sprung-"));
        doc.L(L.T("Kontrollpunkte (Sprung bis 4000 km); geglättet mit etwa 1750 km."));
        doc.KV(L.T("WSPR weltweit"), live.WsprGlobalState + (live.WsprGlobal != null ? ", " + live.WsprGlobal.Count.ToString("#,0", ci) + L.T(" Zeilen, ") + live.WsprGlobalTime.ToString("HH:mm", ci) + L.T(" UTC, ") + live.WsprGlobalMs + L.T(" ms") : ""), false);
        if (ft8 != null) {
          // The rate is taken since RateT0 over at least 1 second, so a just-reset counter does
          // not divide by zero.
          double sec = Math.Max(1, (DateTime.UtcNow - ft8.RateT0).TotalSeconds);
          doc.KV(L.T("FT8 weltweit"), ((ft8.Messages - ft8.RateM0) / sec).ToString("0", ci) + L.T(" Meldungen/s, ") + ft8.GlobalBins + L.T(" Kontrollpunkt-Felder (5°)"), false);
        }
        // gObsBins and gMeanB come from BuildGlobal for this context; the weight shown is the
        // band's learned gWeight.
        doc.KV(BandNames[band] + " m", gObsBins[bi] + L.T(" Felder, mittlere Abweichung ") + Pct(gMeanB[bi]) +
          L.T(", Gewicht ") + gWeight[band].ToString("0.00", ci), false);
        doc.P(L.T("Anhebung höchstens um den Modellwert selbst; über der MUF bleibt ein Pfad zu."));
        doc.L(L.T("Nie auf der Nachtseite ab 21 MHz ohne direkte Messung."));
        doc.P(L.T("Negativ-Evidenz: viel FT8-Aktivität in einer Region (ab 30 Meldungen/10 min),"));
        doc.L(L.T("aber kein Empfang hier, obwohl hier Stationen auf dem Band hören: Abwertung."));
        doc.P(L.T("Ähnliche Pfade: Regionen ohne Messung übernehmen bis 60 % den Messwert von Pfaden"));
        doc.L(L.T("mit ähnlichem Sonnenstand, geomagnetischer Breite, Länge und Richtung (±30°)."));
        doc.L(L.T("Nie über Terminator, Polarlichtoval oder D-RAP-Zonen; höchstens Modell + 30 Punkte."));
        doc.P(L.T("Prüfung (Hold-out): 20 % der Regionen werden entfernt und aus dem Rest vorhergesagt."));
        doc.L(L.T("Die Gewichte je Band werden danach gewählt."));
        // All 11 bands are listed; a band whose hitRate is still null is skipped.
        for (int bk = 0; bk < 11; bk++) {
          double[] h = hitRate[bk];
          if (h == null) continue;
          // Maps the learned weights to the grid cell at or below them, in Holdout's 3x3 order.
          // For example, gW 0.30 and sW 0.45 give 1*3+1 = 4.
          int wi = (gWeight[bk] >= 0.5 ? 2 : (gWeight[bk] >= 0.25 ? 1 : 0)) * 3 + (sWeight[bk] >= 0.6 ? 2 : (sWeight[bk] >= 0.3 ? 1 : 0));
          doc.KV(BandNames[bk] + " m", L.T("Treffer ") + (double.IsNaN(h[wi]) ? "--" : h[wi].ToString("0", ci) + " %") +
            " (n = " + hitN[bk] + ", " + hitNeg[bk] + L.T(" ohne Empfang), nur Modell und Messung ") +
            (double.IsNaN(h[0]) ? "--" : h[0].ToString("0", ci) + " %") + L.T("; Vertrauen ") + L.T(holdConf[bk] ?? "keine (zu wenige Tests)") + ", " + L.T(holdModeS[bk] ?? "räumlich"), false);
          doc.KV("", L.T("Gewichte: weltweit ") + gWeight[bk].ToString("0.00", ci) + L.T(", ähnliche Pfade ") + sWeight[bk].ToString("0.0", ci) + L.T(", RBN ") + rbnW[bk].ToString("0.00", ci) + "; " + holdMs[bk] + L.T(" ms"), false);
        }

        doc.H(L.T("Entfernungen über 9000 km"));
        doc.P(L.T("Modell −0,75 dB je 1000 km über 9000 km, höchstens −6 dB (auch LP)."));
        doc.P(L.T("Keine Anhebung durch Kalibrierung oder weltweites Feld."));
        doc.P(L.T("Ähnliche Pfade nur aus mindestens 3 Stationen, mit halbem Gewicht."));
        doc.P(L.T("Direkte Messung mit weniger als 3 Stationen hebt höchstens eine Viertelklasse."));
        doc.P(L.T("Die Glättung trägt keine Farbe in den Fernbereich."));

        {
          // c may be null; the per-continent rows are then omitted.
          FCtx c = ctxCache[CurIdx];
          doc.H(L.T("Hier gehört (eigener CW Skimmer, Rückweg)"));
          doc.KV(L.T("Skimmer-Telnet"), skim == null ? "--" : L.T(skim.State) + ", " + skim.Lines + L.T(" Spots"), false);
          doc.P(L.T("Residuum = gemessen − 6 dB − P.533 (100 W, 0 dBi, ohne Empfangsantennen-Abzug). Verwendet je Kontinent ab 3 Stationen oder bei gleichem Vorzeichen wie das eigene Signal, Gewicht 0,5."));
          if (c != null) foreach (string line in c.RevStats) {
            string[] f = line.Split('\t');
            // Each RevStats line holds a label, a station count, a median in invariant culture,
            // and "1" when the value is used.
            doc.KV(f[0], f[1] + L.T(" Stationen, Median ") + double.Parse(f[2], CultureInfo.InvariantCulture).ToString("+0.0;−0.0;0", ci) + " dB" + (f[3] == "1" ? "" : L.T(" (nicht verwendet)")), false);
          }
        doc.H(L.T("Modellkorrektur durch Spots"));
        doc.P(L.T("Spots werden nicht als Farbe gemalt. Aus Messwert minus Vorhersage entsteht ein glattes Korrekturfeld in dB (gedämpft, ±10 dB, Spots verblassen nach 10–30 min); die Farbe kommt nur aus der korrigierten Vorhersage."));
        doc.P(L.T("Reichweite einer Messung: 6 dB / Feldgradient der Vorhersage, 400–3000 km (flaches Feld weit, steiles Feld kurz)."));
        doc.KV(L.T("Korrektur"), stCorr[CurIdx] ?? "--", false);
          // farHold is per band only. Rows without a tab, or starting with one, are dropped.
          if (farHold[band] != null)
            foreach (string row in farHold[band].Split('\n')) {
              int tb = row.IndexOf('\t');
              if (tb > 0) doc.KV(row.Substring(0, tb), row.Substring(tb + 1), false);
            }
        }

        doc.H(L.T("Station / Einstellungen"));
        { string dxc = DxCall();
          doc.KV(L.T("Rufzeichen"), (MyCall.Length > 0 ? MyCall : L.T("keines")) +
            (callFromDx && dxc.Length > 0 ? L.T(" (aus DXLab)") : L.T(" (Einstellungen)")), false);
          // The sign of each coordinate picks the hemisphere; east is "O" in German and "E"
          // otherwise.
          doc.KV(L.T("QTH"), qGrid + ", " + Math.Abs(qLat).ToString("0.000", ci) + (qLat >= 0 ? "° N, " : "° S, ") +
            Math.Abs(qLon).ToString("0.000", ci) + (qLon >= 0 ? L.Lang=="de"?"° O":"° E" : "° W"), false);
          doc.KV(L.T("Quelle QTH"), qSource, false);
          // The same -1 guard as for AccSteps applies: an unknown power class shows the first
          // label.
          doc.KV(L.T("Leistung"), PowerLabels[Math.Max(0, Array.IndexOf(Powers, PowerClass(ownPower)))] + ", " +
            (10.0 * Math.Log10(ownPower / 100.0)).ToString("+0.0;−0.0;0.0", ci) + L.T(" dB"), false);
          doc.KV(L.T("Antenne"), AntLabel(ownGainDbi), false);
          doc.KV(L.T("Summe"), StaDb.ToString("+0.0;−0.0;0.0", ci) + L.T(" dB gegenüber 100 W / 0 dBi, in alle Richtungen"), false);
          doc.KV(L.T("Transceiver"), RigState, false);
          doc.P(L.T("Das Band folgt dem Transceiver (DXLab Commander, TCP 52002, alle 5 s)."));
          doc.L(L.T("Nur Abfragen (CmdGetFreq, CmdGetTXFreq, CmdSendSplit), nie ein Stellbefehl."));
          doc.L(L.T("Unten links: VFO A (Empfang) und bei Split VFO B (Sendefrequenz)."));
          doc.P(L.T("Zoom: Mausrad um den Mauszeiger, Ziehen verschiebt, Doppelklick oder „1:1“ zurück."));
          doc.L(L.T("Ein von Hand gewähltes Band bleibt, bis der Transceiver das Band wechselt."));
        }

        doc.H(L.T("Antennenkorrektur (gelernt aus eigenen RBN-Spots)"));
        doc.KV(BandNames[band] + " m", AntText(band), false);
        doc.H(L.T("Über IonoWatch"));
        doc.P(Disclaimer.Text());
        doc.P(L.T("DXLab Launcher: als weiteres Programm den Pfad zu IonoWatch.exe eintragen (Fenstertitel „IonoWatch“)."));

        doc.H(L.T("Hinweise"));
        doc.P(L.T("SP = kurzer, LP = langer Großkreisweg."));
        doc.P(L.T("FT8 und WSPR zeigen den Weg nicht. Für LP zählen nur Spots, bei denen P.533"));
        doc.L(L.T("für SP unter 5 % und für LP mindestens 10 Punkte mehr ergibt."));
        doc.P(L.T("Ausgeblendet: LP-Ziele unter etwa 5000 km und Ziele jenseits 17.000 km (Gegenpunkt)."));
        // Band index 10 is 6 m and index 0 is 160 m, as the texts state.
        if (band == 10) {
          doc.P(L.T("6 m: kein P.533-Modell (gilt nur bis 30 MHz), Sporadic-E nicht modelliert."));
          doc.L(L.T("Farbe nur aus FT8/WSPR-Messwerten, gleiche Regeln, keine Kalibrierung."));
        }
        if (band == 0) doc.P(L.T("160 m: P.533 gilt ab 2 MHz, 1,84 MHz ist extrapoliert."));
        doc.P(L.T("Tooltip: SNR der Gesamtkarte als CW-SNR in 500 Hz für die eingestellte Station,"));
        doc.L(L.T("dazu Entfernung und Richtung für SP bzw. LP."));
        doc.H(L.T("Status / Leistung"));
        // At least 1 background core is shown; an FgThreads of 0 or less means all processors.
        doc.KV(L.T("Rechnen"), L.T("Hintergrund ") + Math.Max(1, BgThreads) + L.T(" Kern, niedrigste Priorität, Hintergrundmodus"), false);
        doc.KV(L.T(""), (FgThreads > 0 ? FgThreads : Environment.ProcessorCount) + L.T(" Kerne, Priorität unter normal"), false);
        doc.KV("P.533", L.T("Leerlauf-Priorität und Effizienzmodus (Wartebildschirm: unter normal)"), false);
        if (CacheNote.Length > 0) doc.KV(L.T("Zwischenspeicher"), CacheNote, false);
        if (PreloadNote.Length > 0) doc.KV(L.T("Vorladen"), PreloadNote, false);
        doc.KV(L.T("Karte gezeichnet"), Hm(DateTime.UtcNow), false);
        if (status.Text.Length > 0) doc.KV(L.T("Meldung"), status.Text, true);
        infoDoc = doc;
        infoText = doc.Rtf;
        SetInfoText(infoText);
      }
    }
    /// <summary>
    /// Returns an empty list without a context, and one row when there is no model or no band-wide
    /// bias. Otherwise it returns a band-wide row plus one row per stratum.
    /// </summary>
    List<KeyValuePair<string, string>> BiasRows(FCtx x) {
      List<KeyValuePair<string, string>> v = new List<KeyValuePair<string, string>>();
      if (x == null) return v;
      string bandLabel = BandNames[x.Bnd] + " m " + (x.Lp ? "LP" : "SP");
      if (x.Model == null) { v.Add(new KeyValuePair<string, string>(bandLabel, L.T("nicht anwendbar (kein Modell)"))); return v; }
      // The minimum of 10 matches StratBias's band-wide threshold of distinct regions.
      if (!x.BiasReady || double.IsNaN(x.BiasAll)) { v.Add(new KeyValuePair<string, string>(bandLabel, L.T("keine Korrektur: nur ") + x.BiasAllN + L.T(" Regionen mit Messwerten (mindestens 10)"))); return v; }
      v.Add(new KeyValuePair<string, string>(bandLabel + L.T(" bandweit"), Pct(x.BiasAll) + " (n = " + x.BiasAllN + ")"));
      for (int s = 0; s < 4; s++)
        v.Add(new KeyValuePair<string, string>(StratName[s],
          double.IsNaN(x.BiasRaw[s]) ? L.T("bandweiter Wert (n = ") + x.BiasN[s] + ")" : Pct(x.BiasRaw[s]) + " (n = " + x.BiasN[s] + ")"));
      return v;
    }
  }
}
