using System;
using System.Windows.Forms;

static class Program
{
    // The first argument, when there is one, is the page to open.
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(new StallsForm(args.Length > 0 ? args[0] : null));
    }
}
