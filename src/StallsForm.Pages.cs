using System;
using System.Collections.Generic;
using System.Windows.Forms;

internal partial class StallsForm : Form
{
    void PageOverview() { }
    void PageInstalls() { }
    void PageSettings() { }
    void PageLicence() { }
}
