/*
 * Covers the distro operations of the main window: listing, start and stop, backup and import,
 * rename, delete and new installs, including the steps an install takes when its failure asks for
 * features or a kernel update. Helpers queue answers for the dialogs each operation opens: Type
 * fills a text prompt, Pick a file dialog and Fill the new-install form. Answers are queued before
 * the call that opens the dialogs, in the order they appear, and results are checked with Wsl.List
 * and with commands run as root inside the distros.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

public class WslTests
{
    static string In(string n) { return Path.Combine(Setup.Temp, "d", n); }
    static List<Wsl.Distro> Ds(StallsForm f) { return Ui.Get<List<Wsl.Distro>>(f, "distros"); }
    static void Type(string text) { Ui.Answers.Enqueue(f => Ui.Answer(f, text, "OK")); }
    static string[] Names() { return Wsl.List().Select(d => d.Name).ToArray(); }

    // Answers a Save or Open file dialog with this file.
    static void Pick(string file)
    {
        Ui.Answers.Enqueue(f =>
        {
            // The exact type test skips controls derived from ComboBox, leaving the plain
            // drop-down that holds the file name.
            ComboBox c = Ui.All(f).OfType<ComboBox>().FirstOrDefault(x => x.GetType() == typeof(ComboBox) && x.DropDownStyle == ComboBoxStyle.DropDown);
            Button b = Ui.All(f).OfType<Button>().FirstOrDefault(x => x.Text == "Save" || x.Text == "Open");
            // Returning false reports that this form was not handled, as when another dialog opens
            // first.
            if (c == null || b == null) return false;
            c.Text = file;
            b.PerformClick();
            return true;
        });
    }

    [Test]
    public void ListShowsEachDistroInItsState()
    {
        Setup.Fresh("a");
        // b is imported from /dev/null as version 1, so it differs from a in state, default flag
        // and version.
        Wsl.Run("--import b " + In("b") + " /dev/null --version 1", 30000, null, null);
        Wsl.Start("a");
        StallsForm f = Ui.Open();
        Wsl.Distro a = Ds(f)[0], b = Ds(f)[1];
        // Object arrays let one assert compare strings, flags and a version number together.
        Assert.That(new object[] { a.Name, a.State, a.Running, a.Default, a.Version }, Is.EqualTo(new object[] { "a", "Running", true, true, 2 }));
        Assert.That(new object[] { b.Name, b.State, b.Running, b.Default, b.Version }, Is.EqualTo(new object[] { "b", "Stopped", false, false, 1 }));
        Wsl.Stop("a");
        f.Close();
    }

    [Test]
    public void StartKeepsADistroOnAndStopEndsIt()
    {
        Setup.Fresh("a");
        StallsForm f = Ui.Open();
        // StartDistro marks a as kept on at once, but Running shows only after the form's list
        // refreshes, hence the pump.
        Ui.Call(f, "StartDistro", "a");
        Assert.That(Wsl.KeptOn("a"), Is.True);
        Ui.Pump(() => Ds(f)[0].Running);
        Wsl.Stop("a");
        Assert.That(Wsl.KeptOn("a") || Wsl.List()[0].Running, Is.False);
        f.Close();
    }

    [Test]
    public void BackupAndImportItBack()
    {
        Setup.Fresh("a");
        StallsForm f = Ui.Open();
        // A file in the home folder lets the import be shown to carry the distro's content.
        Wsl.Root("a", "echo kept > ~/f", null, 30000);
        string tar = Path.Combine(Setup.Temp, "a.tar");
        // Answers follow dialog order: the save dialog for Backup, then the open dialog and name
        // prompt for ImportBackup.
        Pick(tar);
        Ui.Call(f, "Backup", "a");
        Assert.That(File.Exists(tar), Is.True);
        Pick(tar);
        Type("a2");
        Ui.Call(f, "ImportBackup");
        Assert.That(Wsl.Root("a2", "cat ~/f", null, 30000).Out, Is.EqualTo("kept\n"));
        f.Close();
    }

    [Test]
    public void RenameTakesOnlyASafeNewName()
    {
        Setup.Fresh("a");
        StallsForm f = Ui.Open();
        Wsl.Root("a", "echo kept > ~/f", null, 30000);
        // Rename must carry the distro's files and the config's stall names over to c.
        Type("c");
        Ui.Call(f, "Rename", "a");
        Assert.That(Names(), Is.EqualTo(new[] { "c" }));
        Assert.That(Wsl.Root("c", "cat ~/f", null, 30000).Out, Is.EqualTo("kept\n"));
        Assert.That(Ui.Get<StallsConfig>(f, "cfg").Stalls.Select(s => s.Name), Has.Member("c").And.No.Member("a"));
        Ui.Pump(() => Ds(f).Any(d => d.Name == "c"));
        // A name with a space must add exactly one message and leave the names unchanged.
        int said = Ui.Said.Count;
        Type("c d");
        Ui.Call(f, "Rename", "c");
        Assert.That(Ui.Said.Count, Is.EqualTo(said + 1));
        Assert.That(Names(), Is.EqualTo(new[] { "c" }));
        f.Close();
    }

    [Test]
    public void DeleteUnregistersTheDistro()
    {
        Setup.Fresh("a", "b");
        StallsForm f = Ui.Open();
        // Delete asks for the name to be typed back, then must unregister a and remove its disk
        // file.
        Type("a");
        Ui.Call(f, "Delete", "a");
        Assert.That(Names(), Is.EqualTo(new[] { "b" }));
        Assert.That(File.Exists(Path.Combine(In("a"), "ext4.vhdx")), Is.False);
        f.Close();
    }

    static void Fill(string source, string name)
    {
        Ui.Answers.Enqueue(f =>
        {
            NewInstallForm n = f as NewInstallForm;
            if (n == null) return false;
            // Setting the fields and DialogResult directly closes the dialog as if OK had been
            // pressed.
            n.Source = source; n.DistroName = name; n.Folder = In(name); n.Kind = "";
            n.DialogResult = DialogResult.OK;
            return true;
        });
    }

    [Test]
    public void InstallFromTheOnlineList()
    {
        Setup.Fresh();
        StallsForm f = Ui.Open();
        Fill("Ubuntu-24.04", "n");
        Ui.Call(f, "NewInstall", "");
        // The form keeps the online list as rows whose second column is the display name.
        Assert.That(Ui.Get<List<string[]>>(f, "online").Select(x => x[1]), Has.Member("Ubuntu 24.04 LTS"));
        Assert.That(Names(), Is.EqualTo(new[] { "n" }));
        Assert.That(Wsl.Root("n", "cat ~/etc/os-release", null, 30000).Out, Does.Contain("Ubuntu 24.04 LTS"));
        f.Close();
    }

    [Test]
    public void AnInstallThatNeedsFeaturesOrAKernelGetsThem()
    {
        Setup.Fresh();
        StallsForm f = Ui.Open();
        string log = Path.Combine(Setup.Temp, "stubs.log"), fail = Path.Combine(Environment.GetEnvironmentVariable("STALLS_WSL_HOME"), ".fail");
        File.Delete(log);
        // The next install fails with the text in .fail, here naming a missing Virtual Machine
        // Platform, so it must run dism to enable features; the VirtFixForm that follows is
        // closed.
        File.WriteAllText(fail, "WSL2 is not supported with your current machine configuration.\nPlease enable the \"Virtual Machine Platform\" optional component and ensure virtualization is enabled in the BIOS.\nError code: Wsl/Service/RegisterDistro/CreateVm/HCS/HCS_E_HYPERV_NOT_INSTALLED");
        Fill("Debian", "n");
        Ui.Answers.Enqueue(x => { if (!(x is VirtFixForm)) return false; x.Close(); return true; });
        Ui.Call(f, "NewInstall", "");
        Assert.That(File.ReadAllText(log), Does.Contain("dism.exe /online /enable-feature"));

        // This failure asks for a kernel update: with release files set up, the install must run
        // msiexec on the package, report the kernel message and still leave no distro.
        File.WriteAllText(fail, "WSL 2 requires an update to its kernel component. For information please visit https://aka.ms/wsl2kernel\nError code: Wsl/Service/RegisterDistro/0x800701bc");
        Setup.Releases();
        Wsl.Image = fail;
        Fill("image", "n");
        // Clearing Said keeps the message check to this install.
        Ui.Said.Clear();
        Ui.Call(f, "NewInstall", "");
        Assert.That(File.ReadAllText(log), Does.Match("msiexec.exe /i .*wsl.2.9.9.0.x64.msi"));
        // the kernel message, a hidden string
        Assert.That(Ui.Said, Has.Some.Contains("evuuAr+DNfuPWKW1"));
        Assert.That(Names(), Is.Empty);
        f.Close();
    }
}
