using System;
using System.Collections.Generic;
using System.Windows.Forms;

internal partial class StallsForm : Form
{
    void PageOverview() { }
    void PageInstalls() { }
    void PageSettings() { }
    void PageLicence() { }
    List<Stall> SwarmStalls() { return Router.ModelStalls(cfg); }
    Card RouterCard(int w) { throw new NotImplementedException(); }
    Card SwarmCard(Stall s, int w) { throw new NotImplementedException(); }
}
