/*
 * Uninstalls the program in two runs of the same executable: the first copies itself to the temp
 * folder, starts the copy with /from= naming the install folder, then exits. The copy checks that
 * the folder still holds the main executable, asks through a small dialog unless /quiet was given,
 * and calls Remove. Remove waits until no listed file is held open, then deletes the matching
 * shortcuts, the listed files, the folder if it is empty, and finally the registry key. The shared
 * quiet flag is set once at start and decides whether messages go to a message box or to standard
 * error.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Voidmotion;

// The uninstaller. A copy of itself is written to %TEMP% and run from there, so that nothing
// inside the folder is locked when the folder goes. The copy clears the folder, the shortcuts,
// and the Add/Remove entry, then deletes itself.
// Saved projects in Documents are someone's work, and stay where they are.
internal static class Setup
{
    private const string Title = "VOIDMOTION";
    private const string FolderName = "VOIDMOTION";
    private const string Exe = "VOIDMOTION.exe";

    /// <summary>
    /// In test mode the key moves under a separate test branch. Remove deletes it last, so any
    /// earlier failure leaves the installed-programs entry in place.
    /// </summary>
    private static readonly string Key = About.Registry(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Title);

    /// <summary>
    /// Exactly what Remove deletes and IsFree checks. Any other file survives and keeps the folder
    /// from being removed. Uninstall.exe can be listed because the running process is the temp
    /// copy.
    /// </summary>
    private static readonly string[] Files = new[]
    {
        Exe, "VOIDMOTION.pck", "ffmpeg.exe", "ffmpeg license.txt",
        "Godot Engine license.txt", "Montserrat license.txt", "How to use VOIDMOTION.txt", "Uninstall.exe",
    };

    private static bool quiet;

    // Without this, Windows stretches the dialogs at 125 or 150 per cent, which blurs the logo.
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    // Shortcuts live in the user's own folders; the tests send them somewhere else.
    private static string LinkIn(Environment.SpecialFolder f)
    {
        // In test mode the enum name becomes a subfolder, created if needed. With a test root of
        // C:\t, the desktop shortcut is C:\t\DesktopDirectory\VOIDMOTION.lnk.
        string folder = About.Test == null ? Environment.GetFolderPath(f)
            : Directory.CreateDirectory(Path.Combine(About.Test, f.ToString())).FullName;
        return Path.Combine(folder, Title + ".lnk");
    }

    private static string DesktopLink { get { return LinkIn(Environment.SpecialFolder.DesktopDirectory); } }
    private static string StartLink { get { return LinkIn(Environment.SpecialFolder.Programs); } }

    private static string Arg(string[] args, string name)
    {
        // Matches by case-insensitive prefix and strips the quotes at the ends, so /FROM="C:\Apps"
        // yields C:\Apps. Null means the switch is absent, which Main reads as the first run.
        string a = args.FirstOrDefault(x => x.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        return a == null ? null : a.Substring(name.Length).Trim('"');
    }

    private static void Say(string text, MessageBoxIcon icon)
    {
        // A quiet run must not block on a dialog, so the text goes to standard error instead.
        if (quiet) Console.Error.WriteLine(text);
        else MessageBox.Show(text, Title, MessageBoxButtons.OK, icon);
    }

    private static bool IsFree(string folder)
    {
        foreach (string f in Files)
        {
            string p = Path.Combine(folder, f);
            if (!File.Exists(p)) continue;
            // An exclusive open throws IOException while another process has the file open. Files
            // already gone are skipped, so a half-removed folder still counts as free.
            try { using (new FileStream(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
            catch (IOException) { return false; }
        }
        return true;
    }

    // Two seconds of waiting; after that it is up to the person.
    private static bool WaitUntilFree(string folder)
    {
        // Twenty checks 100 ms apart give the two seconds. Quiet mode then gives up instead of
        // prompting.
        for (int i = 0; i < 20; i++)
        {
            if (IsFree(folder)) return true;
            Thread.Sleep(100);
        }
        while (!IsFree(folder))
        {
            if (quiet) return false;
            if (MessageBox.Show("VOIDMOTION is open. Close it, then click Retry.",
                Title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) == DialogResult.Cancel)
                return false;
        }
        return true;
    }

    private static Icon Picture(int size)
    {
        using (Stream s = typeof(Setup).Assembly.GetManifestResourceStream("icon.ico"))
            return new Icon(s, size, size);
    }

    // The icon's 256-pixel PNG entry, or the stock application icon if there is none.
    private static Bitmap Large()
    {
        using (Stream s = typeof(Setup).Assembly.GetManifestResourceStream("icon.ico"))
        {
            byte[] b = new byte[s.Length];
            s.Read(b, 0, b.Length);
            // Walks the ICO directory from its last entry: the entry count sits at byte 4, and
            // each 16-byte entry starts at byte 6, with its data size at offset 8 and its data
            // offset at 12. A width byte of 0 means 256 pixels, and 137 is the first byte of the
            // PNG signature.
            for (int i = BitConverter.ToUInt16(b, 4) - 1; i >= 0; i--)
            {
                int size = BitConverter.ToInt32(b, 6 + 16 * i + 8);
                int at = BitConverter.ToInt32(b, 6 + 16 * i + 12);
                if (b[6 + 16 * i] == 0 && b[at] == 137)
                    using (MemoryStream ms = new MemoryStream(b, at, size))
                    using (Image im = Image.FromStream(ms))
                        return new Bitmap(im);
            }
        }
        return SystemIcons.Application.ToBitmap();
    }

    private static Form Window(string title, string below, float s, int height)
    {
        // Auto-scaling is off because every size is multiplied by s by hand. At s = 1.5 the
        // 500-wide client area becomes 750.
        var form = new Form
        {
            Text = title,
            Font = new Font("Segoe UI", 9.75F),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            AutoScaleMode = AutoScaleMode.None,
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = Color.White,
            ClientSize = new Size((int)(500 * s), (int)(height * s)),
            Icon = Picture(32),
        };
        form.Controls.Add(new PictureBox { Image = Large(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = Box(s, 22, 20, 56, 56) });
        form.Controls.Add(new Label { Text = title, Font = new Font("Segoe UI Semibold", 16), Bounds = Box(s, 92, 18, 390, 34) });
        form.Controls.Add(new Label { Text = below, ForeColor = Color.DimGray, Bounds = Box(s, 94, 52, 390, 24) });
        return form;
    }

    private static Rectangle Box(float s, int x, int y, int w, int h)
    {
        // Scales a layout given at 96 DPI: Box(1.5, 270, 150, 100, 32) gives a rectangle at 405,
        // 225 that is 150 by 48.
        return new Rectangle((int)(x * s), (int)(y * s), (int)(w * s), (int)(h * s));
    }

    private static Button MakeButton(string text, Rectangle box, bool main)
    {
        return new Button
        {
            Text = text,
            Bounds = box,
            FlatStyle = FlatStyle.Flat,
            BackColor = main ? Accent : Color.White,
            ForeColor = main ? OnAccent : Color.Black,
            FlatAppearance = { BorderColor = main ? Accent : Color.FromArgb(190, 190, 190) },
        };
    }

    private static readonly Color Accent = Color.FromArgb(255, 158, 13);
    private static readonly Color OnAccent = Color.FromArgb(18, 18, 36);

    private static float Scale()
    {
        // Screen DPI relative to 96, so 144 DPI gives 1.5.
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96F;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        quiet = args.Contains("/quiet");

        string self = Application.ExecutablePath;
        string folder = Arg(args, "/from=");

        if (folder == null)
        {
            // Not yet running from the copy: make one in %TEMP% and hand over to it.
            string temp = Path.Combine(Path.GetTempPath(), "VOIDMOTION_Uninstall_" + Guid.NewGuid().ToString("N") + ".exe");
            // The GUID keeps the name unique, so the copy never collides with one left by an
            // earlier run.
            File.Copy(self, temp);
            // The folder is quoted in case it contains spaces, and /quiet is passed on. The temp
            // working directory keeps the copy from holding the install folder open.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(temp,
                "/from=\"" + Path.GetDirectoryName(self) + "\"" + (quiet ? " /quiet" : ""))
                { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
            // Exits at once, so this process lets go of its files before the copy starts deleting
            // them.
            return 0;
        }

        // Stays 1 if the program is gone from the folder or the dialog closes without a successful
        // removal.
        int result = 1;

        if (!File.Exists(Path.Combine(folder, Exe)))
        {
            Say("VOIDMOTION isn't installed in this folder any more.", MessageBoxIcon.Information);
        }
        else if (quiet)
        {
            result = Remove(folder);
        }
        else
        {
            float s = Scale();
            Form form = Window("Uninstall VOIDMOTION", "Your projects in Documents are not touched.", s, 200);
            var uninstall = MakeButton("Uninstall", Box(s, 270, 150, 100, 32), true);
            var cancel = MakeButton("Cancel", Box(s, 378, 150, 100, 32), false);
            form.Controls.AddRange(new Control[] { uninstall, cancel });
            // With focus on Cancel, pressing Enter does not uninstall.
            form.ActiveControl = cancel;
            cancel.Click += (a, e) => form.Close();
            uninstall.Click += (a, e) =>
            {
                // Remove runs on the UI thread while the form is disabled, which blocks further
                // clicks. On failure Remove has already shown the error, and the form stays open
                // for another try.
                form.Enabled = false;
                result = Remove(folder);
                form.Enabled = true;
                if (result == 0) { Say("VOIDMOTION is uninstalled.", MessageBoxIcon.Information); form.Close(); }
            };

            Application.Run(form);
        }

        // Can't delete itself while running. cmd gives it a moment to let go.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
            "/c ping -n 3 127.0.0.1 >nul & del \"" + self + "\"")
            { CreateNoWindow = true, UseShellExecute = false });

        // The cmd command above waits about two seconds (three pings, one second apart), then
        // deletes this temp copy after the process has exited with this code.
        return result;
    }

    private static int Remove(string folder)
    {
        try
        {
            // Deleting while the program runs would fail partway and leave a half-removed install.
            if (!WaitUntilFree(folder)) return 1;

            // Only shortcuts that point at this install. Another copy's are not ours to delete.
            string exe = Path.Combine(folder, Exe);
            foreach (string link in new[] { DesktopLink, StartLink })
                if (LeadsTo(link, exe)) File.Delete(link);

            // File.Delete does not throw for a file that is already missing, so running again can
            // finish a partial removal.
            foreach (string f in Files) File.Delete(Path.Combine(folder, f));

            // Never recursive: anything left was not ours to take.
            if (!Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);

            // With false, a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            return 0;
        }
        catch (Exception ex)
        {
            // Any failure skips the remaining steps, including the registry key.
            Say("Not everything could be removed.\n\n" + ex.Message, MessageBoxIcon.Error);
            return 1;
        }
    }

    // Late binding to WScript.Shell, so no COM reference is needed.
    private static object OpenLink(string link)
    {
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        return shell.GetType().InvokeMember("CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { link });
    }

    private static bool LeadsTo(string link, string exe)
    {
        // A missing shortcut returns false before any COM object is created.
        if (!File.Exists(link)) return false;
        object sc = OpenLink(link);
        // CreateShortcut on an existing .lnk loads it. Its target is compared without regard to
        // case, as Windows paths are.
        return string.Equals(sc.GetType().InvokeMember("TargetPath",
            System.Reflection.BindingFlags.GetProperty, null, sc, null) as string, exe, StringComparison.OrdinalIgnoreCase);
    }
}
