using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace UtcPropClock {
    // GDI+ 회전 링 스피너 — 바쁜 동안에만(IsBusy) 보인다. 스레드 불필요(타이머만).
    // 진한 머리 + 단계적으로 옅어지는 꼬리 점들이 회전한다.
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
                if (b != Visible) Visible = b; // 타이머 정지/시동 없이 보임만 토글(깜박임 방지)
                if (b) { ang = (ang + 24f) % 360f; Invalidate(); tm.Interval = 66; }
                else tm.Interval = 400;        // 바쁘지 않으면 저빈도 재확인만
            };
            tm.Start(); // 타이머는 끝까지 돌리지만, 그릴 때는 바쁠 때만 보임
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            float cx = Width / 2f, cy = Height / 2f, r = 8f;
            const int N = 8;
            // 머리(i=0)는 진하고 크게, 꼬리로 갈수록 옅고 작아진다.
            for (int i = N - 1; i >= 0; i--) {
                double th = (ang - i * 22) * Math.PI / 180.0;
                float d = i == 0 ? 5f : 4.2f - i * 0.35f; // 머리 5px, 꼬리로 3.85→1.75px
                int a = Math.Max(20, 230 - i * 30);       // 머리 진함 → 꼬리 옅음
                using (var b = new SolidBrush(Color.FromArgb(a, 30, 90, 180)))
                    g.FillEllipse(b, cx + r * (float)Math.Cos(th) - d / 2f,
                                     cy + r * (float)Math.Sin(th) - d / 2f, d, d);
            }
        }
        protected override void Dispose(bool d) { if (d) tm.Dispose(); base.Dispose(d); }
    }
}
