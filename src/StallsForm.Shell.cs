using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal partial class StallsForm : Form
{
    private void Show(string p, bool force) { throw new NotImplementedException(); }
    private void LayoutHead() { }
    private void ShowFromTray() { }
    private void Quit() { }
    private void OnClosing(object sender, FormClosingEventArgs e) { }
    private void Relayout() { }
    private void ApplyNavMode() { }
    private void LicensedOnly(string what) { }
    private void RefreshForward() { }
    private void SetRunAtLogin(bool on) { }
    private void Title(string title, string sub) { }
    private void Action(string text, string style, EventHandler click) { }
    private int W { get { return 0; } }
    private Card AddCard(string title, int x, int y, int w, int h, string sub = null) { throw new NotImplementedException(); }
    private void Txt(Control parent, string text, int x, int y, int w, int h, Color fore, Font font = null) { }
    private void Button(Control parent, string text, int x, int y, string style, EventHandler click, int width) { }
}
