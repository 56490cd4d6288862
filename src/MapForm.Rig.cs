using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        // Transceiver über DXLab Commander (TCP 52002)
        bool RigValid { get { throw new NotImplementedException(); } }
        void PollRig() { throw new NotImplementedException(); }
    }
}
