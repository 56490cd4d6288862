using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace UtcPropClock {
    // GDI+ rotating ring spinner — visible only while busy (IsBusy). No thread needed (timer only).
    // A dark head and tail dots that fade step by step go round.
    internal class BusySpinner : Control {
        private readonly Timer tm = new Timer { Interval = 66 };
        private float ang;
        public Func<bool> IsBusy;
        public BusySpinner() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(26, 26); BackColor = Color.FromArgb(244, 244, 244);
            Visible = false; TabStop = false;
            tm.Tick += delegate {
                bool b = IsBusy != null && IsBusy();
                if (b != Visible) Visible = b; // only toggle visibility, without stopping/starting the timer (no flicker)
                // 24° every 66 ms is one full turn per 15 ticks, about one second. The modulo
                // keeps ang within 0–360.
                if (b) { ang = (ang + 24f) % 360f; Invalidate(); tm.Interval = 66; }
                else tm.Interval = 400;        // when not busy, only check again at a low rate
            };
            tm.Start(); // the timer runs until Dispose, but the spinner shows only while busy
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            float cx = Width / 2f, cy = Height / 2f, r = 8f;
            const int N = 8;
            // The head (i=0) is dark and large; toward the tail the dots get lighter and smaller.
            for (int i = N - 1; i >= 0; i--) {
                // Each dot trails the previous one by 22°, so the eight dots span 154° behind the
                // head.
                double th = (ang - i * 22) * Math.PI / 180.0;
                float d = i == 0 ? 5f : 4.2f - i * 0.35f; // head 5px, tail 3.85→1.75px
                // At i=7 this gives 230−210=20, so the floor of 20 only matters if N grows.
                int a = Math.Max(20, 230 - i * 30);       // dark head → light tail
                using (var b = new SolidBrush(Color.FromArgb(a, 30, 90, 180)))
                    g.FillEllipse(b, cx + r * (float)Math.Cos(th) - d / 2f,
                                     cy + r * (float)Math.Sin(th) - d / 2f, d, d);
            }
        }
        /// <summary>
        /// Disposing the timer stops the ticks that keep polling IsBusy.
        /// </summary>
        protected override void Dispose(bool d) { if (d) tm.Dispose(); base.Dispose(d); }
    }
}
