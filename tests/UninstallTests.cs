// Runs the built Uninstall.exe as a user does, in a folder laid out by stubs/installer, with the
// test mode, the temp folder and the home folder in a fresh folder of each test's own. ./run test
// puts the stand-ins on PATH and LD_LIBRARY_PATH and gives a display.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Voidmotion;
using Xunit;

public class UninstallTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" form is 32 hex digits with no hyphens, so every test instance gets its own
    /// folder and cannot see files from another test.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "voidmotion-" + Guid.NewGuid().ToString("N"));
    private string Folder { get { return Path.Combine(root, "VOIDMOTION"); } }
    // Mono keeps the registry key as a folder, in lower case, under the home folder.
    private string Key { get { return Path.Combine(root, ".mono/registry/CurrentUser/software/voidmotiontest/software/microsoft/windows/currentversion/uninstall/voidmotion"); } }
    /// <summary>
    /// Holds the standard error text of the last process passed to Finish and stays null until
    /// Finish is called.
    /// </summary>
    private string error;

    public UninstallTests()
    {
        Directory.CreateDirectory(root);
        // The wait must finish before the key check below, or the key folder may not exist yet;
        // the quotes keep a temp path with spaces as one argument.
        Start("installer", "\"" + Folder + "\"").WaitForExit();
        Assert.True(Directory.Exists(Key));
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    private Process Start(string file, string args)
    {
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true };
        // With HOME set here, Mono's registry folder ends up under root, and with TMPDIR set, the
        // uninstaller's temp copy does too.
        foreach (string name in new[] { "VOIDMOTION_TEST", "TMPDIR", "HOME" }) info.EnvironmentVariables[name] = root;
        return Process.Start(info);
    }

    // Standard error closes once every process that shares it has ended: the temp copy and cmd.exe too.
    private int Finish(Process p)
    {
        // Reading to the end before WaitForExit keeps the child from blocking on a full error
        // pipe.
        error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    // Starts the temp copy as the first run does, so that its exit code can be read.
    private Process Copy(string args)
    {
        // This name matches the VOIDMOTION_Uninstall_*.exe pattern the tests search for; File.Copy
        // throws if it already exists, which is why the dialog test deletes it between runs.
        string copy = Path.Combine(root, "VOIDMOTION_Uninstall_test.exe");
        File.Copy(Path.Combine(Folder, "Uninstall.exe"), copy);
        return Start("mono", "\"" + copy + "\" /from=\"" + Folder + "\" " + args);
    }

    private static void Xdotool(string args)
    {
        Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }).WaitForExit();
    }

    private void AssertAllThere()
    {
        Assert.Equal(8, Directory.GetFiles(Folder).Length);
        Assert.True(Directory.Exists(Key));
    }

    private void AssertAllGone()
    {
        Assert.False(Directory.Exists(Folder));
        Assert.False(Directory.Exists(Key));
    }

    [Fact]
    public void HandsOverToACopyInTheTempFolder()
    {
        Process first = Start("mono", "\"" + Path.Combine(Folder, "Uninstall.exe") + "\" /quiet");
        first.WaitForExit();
        Assert.Equal(0, first.ExitCode);
        // The first process has already exited here, yet one copy remains in the temp folder,
        // which shows it handed the work over.
        Assert.Single(Directory.GetFiles(root, "VOIDMOTION_Uninstall_*.exe"));
        // Finish returns only once the copy has also closed standard error, so the removal is
        // complete before the check below.
        Finish(first);
        AssertAllGone();
    }

    [Fact]
    public void QuietRemovesEverythingAndTheCopyDeletesItself()
    {
        Assert.Equal(0, Finish(Copy("/quiet")));
        AssertAllGone();
        Assert.Empty(Directory.GetFiles(root, "VOIDMOTION_Uninstall_*.exe"));
    }

    [Fact]
    public void DialogCancelsOnEnterAndUninstallsOnClick()
    {
        // The --sync option makes xdotool wait until a window with exactly this title appears, and
        // %1 names the first match.
        const string dialog = "search --sync --name \"^Uninstall VOIDMOTION$\" ";
        Process p = Copy("");
        Xdotool(dialog + "key --window %1 Return");
        // Pressing Return on the dialog cancels, so the copy exits with 1 and nothing is removed.
        Assert.Equal(1, Finish(p));
        AssertAllThere();

        File.Delete(Path.Combine(root, "VOIDMOTION_Uninstall_test.exe"));
        p = Copy("");
        Xdotool(dialog + "mousemove --window %1 320 166 click 1");
        // After the click, a message window titled VOIDMOTION must be dismissed before the copy
        // can exit.
        Xdotool("search --sync --name \"^VOIDMOTION$\" key --window %1 Return");
        Assert.Equal(0, Finish(p));
        AssertAllGone();
    }

    [Fact]
    public void SaysSoWhenTheProgramIsGone()
    {
        File.Delete(Path.Combine(Folder, "VOIDMOTION.exe"));
        Assert.Equal(1, Finish(Copy("/quiet")));
        Assert.Contains("VOIDMOTION isn't installed in this folder any more.", error);
        Assert.True(Directory.Exists(Key));
    }

    [Fact]
    public void QuietGivesUpWhileTheProgramIsOpen()
    {
        // The finally block kills the running program even if an assert fails, so it cannot keep
        // running after the test.
        Process program = Process.Start(Path.Combine(Folder, "VOIDMOTION.exe"));
        try
        {
            Assert.Equal(1, Finish(Copy("/quiet")));
            AssertAllThere();
        }
        finally { program.Kill(); }
    }

    [Fact]
    public void KeepsOtherFilesAndTheirFolder()
    {
        File.WriteAllText(Path.Combine(Folder, "notes.txt"), "mine");
        Assert.Equal(0, Finish(Copy("/quiet")));
        Assert.Equal(new[] { Path.Combine(Folder, "notes.txt") }, Directory.GetFileSystemEntries(Folder));
        Assert.False(Directory.Exists(Key));
    }

    [Fact]
    public void ASecondRunFinishesAHalfRemovedFolder()
    {
        // Files that are already missing are not treated as failures.
        File.Delete(Path.Combine(Folder, "VOIDMOTION.pck"));
        File.Delete(Path.Combine(Folder, "ffmpeg.exe"));
        Assert.Equal(0, Finish(Copy("/quiet")));
        AssertAllGone();
    }

    [Fact]
    public void AFailurePartwayKeepsTheKey()
    {
        File.Delete(Path.Combine(Folder, "ffmpeg.exe"));
        // A folder in place of the file makes its removal fail, and the key is kept after such a
        // failure.
        Directory.CreateDirectory(Path.Combine(Folder, "ffmpeg.exe"));
        Assert.Equal(1, Finish(Copy("/quiet")));
        Assert.Contains("Not everything could be removed.", error);
        Assert.True(Directory.Exists(Key));
    }

    [Fact]
    public void TestModeNestsTheKeyOnlyWhenSet()
    {
        // About reads the variable inside this test process, so the test saves the old value and
        // restores it.
        string before = Environment.GetEnvironmentVariable("VOIDMOTION_TEST");
        try
        {
            // Both null and the empty string count as unset.
            foreach (string unset in new[] { null, "" })
            {
                Environment.SetEnvironmentVariable("VOIDMOTION_TEST", unset);
                Assert.Null(About.Test);
                Assert.Equal(@"Software\X", About.Registry(@"Software\X"));
            }
            Environment.SetEnvironmentVariable("VOIDMOTION_TEST", root);
            Assert.Equal(@"Software\VoidmotionTest\Software\X", About.Registry(@"Software\X"));
        }
        finally { Environment.SetEnvironmentVariable("VOIDMOTION_TEST", before); }
    }
}
