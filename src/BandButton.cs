using System.Windows.Forms;

namespace UtcPropClock {
    internal class BandButton : RadioButton { // 키보드 포커스를 받지 않는 RadioButton
        public BandButton() {
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }
        protected override bool ShowFocusCues { get { return false; } }
    }
}
