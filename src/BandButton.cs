using System.Windows.Forms;

namespace UtcPropClock {
    /// <summary>
    /// Its Text is still relabelled like any other control, but it never becomes a tab stop or a
    /// focus target.
    /// </summary>
    internal class BandButton : RadioButton { // a RadioButton that takes no keyboard focus
        public BandButton() {
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }
        /// <summary>
        /// No focus cue is drawn, since this button can never be selected.
        /// </summary>
        protected override bool ShowFocusCues { get { return false; } }
    }
}
