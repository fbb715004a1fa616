/*
 * Checks that the main window opens on the page with the first tag, shows a tray icon and six nav
 * entries, hides the icon on close, and takes its text colour from the theme saved in the config.
 */
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

public class StartTests
{
    [Test]
    public void MainWindowOpensOnItsFirstPageAndCloses()
    {
        Setup.Fresh();
        StallsForm f = Ui.Open();
        Assert.That(Ui.Get<string>(f, "page"), Is.EqualTo(LN.S("NNqYPOmZJOU=")));
        Assert.That(Ui.Get<Panel>(f, "body").Controls.Count, Is.GreaterThan(0));
        Assert.That(Ui.Get<NotifyIcon>(f, "tray").Visible, Is.True);
        Assert.That(Ui.All(f).OfType<NavItem>().Count(), Is.EqualTo(6));
        f.Close();
        Assert.That(Ui.Get<NotifyIcon>(f, "tray").Visible, Is.False);
    }

    [Test]
    public void TheLightThemeGivesTheWindowItsTextColour()
    {
        Setup.Fresh();
        StallsConfig c = StallsConfig.Load();
        c.Theme = LN.S("N8WaJus=");
        c.Save();
        StallsForm f = Ui.Open();
        // T.Set(true) in the finally restores the theme for later tests even when the colour check
        // fails.
        try { Assert.That(f.ForeColor, Is.EqualTo(T.Text)); }
        finally { f.Close(); T.Set(true); }
    }
}
