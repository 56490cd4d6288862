using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using UtcPropClock;
using Xunit;

namespace IonoWatch.Tests
{
    public class ClockTests
    {
        static string Ini { get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "UtcClock.ini"); } }

        /// <summary>
        /// Each call overwrites the whole ini, so no key from an earlier test carries over. L.Init
        /// runs before the form is built, so strings come in German.
        /// </summary>
        static ClockForm NewClock(params string[] ini)
        {
            File.WriteAllLines(Ini, ini);
            L.Init(Path.GetDirectoryName(Application.ExecutablePath), "de");
            return new ClockForm();
        }

        [Fact]
        public void ClockShowsUtcTimeAndDateInStoredFormat()
        {
            using (ClockForm f = NewClock("TimeFormat=24", "Seconds=0", "DateFormat=ymd", "Weekday=off", "DisclaimerAccepted=1"))
            {
                Priv.Call(f, "UpdateTimeText");
                DateTime u = DateTime.UtcNow;
                Assert.Matches(@"^\d\d:\d\d$", (string)Priv.Get(f, "sTime"));
                Assert.Equal(u.ToString("yyyy-MM-dd"), (string)Priv.Get(f, "sDate"));
                // ClientSize matches the bitmap, so DrawToBitmap covers the whole client area.
                f.ClientSize = new Size(609, 130);
                using (Bitmap b = new Bitmap(609, 130))
                {
                    f.DrawToBitmap(b, new Rectangle(0, 0, 609, 130));
                    int orange = 0;
                    // Every second pixel on both axes is sampled, a quarter of the image, which is
                    // enough for the threshold of 50. The colour window is high red, middle green
                    // and low blue.
                    for (int y = 0; y < 130; y += 2) for (int x = 0; x < 609; x += 2)
                    { Color c = b.GetPixel(x, y); if (c.R > 200 && c.G > 90 && c.G < 150 && c.B < 60) orange++; }
                    Assert.True(orange > 50, "the time is drawn in orange");
                }
            }
        }

        [Fact]
        public void DateFormatsTimePatternsAndWeekdayLanguage()
        {
            using (ClockForm f = NewClock("Weekday=off"))
            {
                DateTime d = new DateTime(2026, 3, 5, 14, 7, 9, DateTimeKind.Utc);   // a Thursday
                string[,] fmts = { { "dmy", "05.03.2026" }, { "dsl", "05/03/2026" }, { "ymd", "2026-03-05" }, { "mdy", "03/05/2026" } };
                for (int i = 0; i < 4; i++)
                {
                    Priv.Set(f, "dateFmt", fmts[i, 0]);
                    Assert.Equal(fmts[i, 1], (string)Priv.Call(f, "DateText", d));
                }
                // dmy is set again, so the weekday checks expect the dotted date. Two blanks
                // separate date and weekday.
                Priv.Set(f, "dateFmt", "dmy");
                Priv.Set(f, "wdLang", "en");
                Assert.Equal("05.03.2026  Thu", (string)Priv.Call(f, "DateText", d));
                Priv.Set(f, "wdLang", "auto");          // follows the program language (de)
                Assert.Equal("05.03.2026  Do", (string)Priv.Call(f, "DateText", d));
                Priv.Set(f, "fmt12", true); Priv.Set(f, "showSec", true);
                // The invariant culture keeps "PM" independent of the machine. The unpadded hour
                // gives "2", not "02".
                Assert.Equal("2:07:09 PM", d.ToString((string)Priv.Get(f, "TimePattern"), System.Globalization.CultureInfo.InvariantCulture));
                Priv.Set(f, "fmt12", false); Priv.Set(f, "showSec", false);
                Assert.Equal("HH:mm", (string)Priv.Get(f, "TimePattern"));
            }
        }

        [Fact]
        public void IniKeysAreReadBack()
        {
            using (ClockForm f = NewClock("TimeFormat=12", "Seconds=1", "DateFormat=mdy", "Weekday=off", "Language=en", "W=700", "H=150", "TopMost=1"))
            {
                Assert.True((bool)Priv.Get(f, "fmt12"));
                Assert.True((bool)Priv.Get(f, "showSec"));
                Assert.Equal("mdy", Priv.Get(f, "dateFmt"));
                Assert.Equal("off", Priv.Get(f, "wdLang"));
                Priv.Set(f, "dateFmt", "dsl");
                // SaveIni runs before the form is disposed. The file is read back only after the
                // using block.
                Priv.Call(f, "SaveIni");
            }
            string[] back = File.ReadAllLines(Ini);
            Assert.Contains("DateFormat=dsl", back);
            Assert.Contains("TimeFormat=12", back);
            Assert.Contains("Seconds=1", back);
            Assert.Contains("Language=en", back);
            Assert.Contains("Weekday=off", back);
        }
    }
}
