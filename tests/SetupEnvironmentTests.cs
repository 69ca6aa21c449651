/*
 * Tests drive the setup window and its silent mode against a private Mono registry store and a
 * fresh temporary working folder. On this Unix run a backslash is an ordinary name character, so
 * the Windows-style tool paths are relative names that land inside that folder and vanish with it.
 * Each test seeds both registry Path values, places zip bundles beside the exe, then runs setup,
 * usually by clicking its button through ClickSetup. It then checks the extracted files and the
 * resulting Path values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using VELVETOR.SetupEnvironment;
using Xunit;

// Each test changes the working folder, PATH and the registry of the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for each test and calls Dispose after it, so the constructor and
/// Dispose frame every test.
/// </summary>
public class SetupEnvironmentTests : IDisposable
{
    const string MachineKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
    /// <summary>
    /// The test output folder: the program's exe is launched from here and the bundles are placed
    /// here.
    /// </summary>
    static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Path.Combine joins with '/' on this platform, so this becomes the relative name
    /// C:\Tools/libimobiledevice under the working folder.
    /// </summary>
    static readonly string IosDir = Path.Combine(@"C:\Tools", "libimobiledevice");
    static readonly string AdbDir = Path.Combine(@"C:\Tools", "adb");

    /// <summary>
    /// A new name per instance, so no test sees files left by another.
    /// </summary>
    readonly string work = Path.Combine(Path.GetTempPath(), "setupenv-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so these capture the folder and PATH
    /// before the test changes them.
    /// </summary>
    readonly string oldDir = Environment.CurrentDirectory;
    readonly string oldPath = Environment.GetEnvironmentVariable("PATH");

    static SetupEnvironmentTests()
    {
        // Mono's machine registry store for this run alone; the user's is under HOME, which Mono
        // reads at start, so the README's test command gives the run a temporary one.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
            Path.Combine(Path.GetTempPath(), "setupenv-registry-" + Guid.NewGuid().ToString("N")));
    }

    public SetupEnvironmentTests()
    {
        Directory.CreateDirectory(work);
        Environment.CurrentDirectory = work;
        // The registry store lasts the whole run, so both Path values are rewritten here;
        // otherwise folders appended by one test would show up in the next.
        SetPath(Registry.LocalMachine, MachineKey, @"C:\Windows");
        SetPath(Registry.CurrentUser, "Environment", @"C:\Users\me\bin");
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = oldDir;
        Environment.SetEnvironmentVariable("PATH", oldPath);
        // The zips sit in ExeDir, outside the working folder, under names holding a literal
        // backslash, so they are removed by name. File.Delete does nothing when a zip was never
        // placed.
        foreach (string bundle in new[] { "libimobiledevice", "adb_tools" })
            File.Delete(Path.Combine(ExeDir, "Internal\\" + bundle + ".zip"));
        // The recursive delete also removes the C:\Tools and d:\ folders that the tests and setup
        // made under the working folder.
        Directory.Delete(work, true);
    }

    [Fact]
    public void WindowStartFillsTheToolRows()
    {
        // Only the two iOS programs exist, as empty files, and there is no adb folder, so the
        // check reports iOS present and Android missing.
        Directory.CreateDirectory(@"C:\Tools\libimobiledevice");
        File.WriteAllText(Path.Combine(@"C:\Tools\libimobiledevice", "ideviceinfo.exe"), "");
        File.WriteAllText(Path.Combine(@"C:\Tools\libimobiledevice", "idevice_id.exe"), "");

        using (var form = new SetupEnvironmentForm(false))
        {
            form.Show();
            // The check fills the rows in order, so row 2 is the later one.
            Pump(() => Row(form, "2. Android Tools:") != "Checking...");
            Assert.Equal("✔ Installed (OK)", Row(form, "1. iOS Tools:"));
            Assert.Equal("✖ Missing (Not Installed)", Row(form, "2. Android Tools:"));
        }
    }

    [Fact]
    public void SetupButtonUnpacksBothBundlesAndAddsThemToPath()
    {
        PlaceBundle("libimobiledevice");
        PlaceBundle("adb_tools");

        List<string> log;
        Assert.Equal("VELVETOR Setup Environment", ClickSetup(out log));

        // The success line is the second to last entry in the log.
        Assert.Equal("[SUCCESS] All tools installed & PATH configured!", log[log.Count - 2]);
        Assert.True(File.Exists(Path.Combine(IosDir, "ideviceinfo.exe")));
        Assert.True(File.Exists(Path.Combine(IosDir, "idevice_id.exe")));
        Assert.True(File.Exists(Path.Combine(AdbDir, "adb.exe")));
        // Both tool folders are appended, iOS first, after the seeded value in each hive.
        Assert.EndsWith(";" + IosDir + ";" + AdbDir, GetPath(Registry.LocalMachine, MachineKey));
        Assert.EndsWith(";" + IosDir + ";" + AdbDir, GetPath(Registry.CurrentUser, "Environment"));
    }

    [Fact]
    public void SetupButtonWithNoBundleShowsTheErrorAndEnablesTheButtonAgain()
    {
        // As on Windows, the iOS loose folder is the iOS destination; setup must not take it for
        // installed tools once it has created it.
        Process.Start("ln", "-s \"C:\\Tools/libimobiledevice\" \"C:\\Tools\\libimobiledevice\"").WaitForExit();

        List<string> log;
        Assert.Equal("Error", ClickSetup(out log));
        // With no zips at all, the iOS bundle is the one named in the error.
        Assert.Contains("ERROR: Resource or zip file not found: libimobiledevice.zip", log);
    }

    [Fact]
    public void SilentStartRunsTheSetupAndExits()
    {
        PlaceBundle("libimobiledevice");
        PlaceBundle("adb_tools");

        foreach (string arg in new[] { "/silent", "/AUTO" })
        {
            // The built program runs as a child under mono. It inherits the working folder and
            // MONO_REGISTRY_PATH, so it writes into this test's folder and registry store.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(ExeDir, "SetupEnvironment.exe") + "\" " + arg)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            using (Process program = Process.Start(start))
            {
                // After 30 seconds a hung child is killed and the assertion fails, showing what it
                // wrote to standard error.
                bool exited = program.WaitForExit(30000);
                if (!exited) program.Kill();
                Assert.True(exited && program.ExitCode == 0, arg + ": " + program.StandardError.ReadToEnd());
            }
            Assert.True(File.Exists(Path.Combine(IosDir, "idevice_id.exe")), arg);
            Assert.True(File.Exists(Path.Combine(AdbDir, "adb.exe")), arg);
            // Removing the installed tools makes the second flag's run unpack them again instead
            // of finding them already in place.
            Directory.Delete(@"C:\Tools", true);
        }
    }

    [Fact]
    public void PathRuleTrimsSemicolonsAndMatchesAnyCase()
    {
        PlaceBundle("libimobiledevice");
        PlaceBundle("adb_tools");
        // The trailing ";;" must shrink to one separator before the folders are appended, as the
        // assertion below expects.
        SetPath(Registry.LocalMachine, MachineKey, @"C:\Windows;;");
        // The user Path already holds the iOS folder in upper case. The match ignores case, so
        // only the adb folder is added and the existing spelling stays.
        SetPath(Registry.CurrentUser, "Environment", IosDir.ToUpper());

        List<string> log;
        Assert.Equal("VELVETOR Setup Environment", ClickSetup(out log));

        Assert.Equal(@"C:\Windows;" + IosDir + ";" + AdbDir, GetPath(Registry.LocalMachine, MachineKey));
        Assert.Equal(IosDir.ToUpper() + ";" + AdbDir, GetPath(Registry.CurrentUser, "Environment"));
        Assert.Contains("Already in User PATH: iOS Tools", log);
    }

    [Fact]
    public void WithoutAdbZipTheLooseAdbFolderIsCopiedWithItsSubfolders()
    {
        PlaceBundle("libimobiledevice");
        // No adb_tools zip is placed, so setup falls back to this loose folder. The nested
        // platform file checks that subfolders are copied too.
        Directory.CreateDirectory(Path.Combine(@"d:\VELVETOR\adb_tools", "platform"));
        File.WriteAllText(Path.Combine(@"d:\VELVETOR\adb_tools", "adb.exe"), "");
        File.WriteAllText(Path.Combine(@"d:\VELVETOR\adb_tools", "platform", "AdbWinApi.dll"), "");

        List<string> log;
        Assert.Equal("VELVETOR Setup Environment", ClickSetup(out log));

        Assert.True(File.Exists(Path.Combine(AdbDir, "adb.exe")));
        Assert.True(File.Exists(Path.Combine(AdbDir, "platform", "AdbWinApi.dll")));
    }

    // Pumps this thread's window messages until done holds.
    static void Pump(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Fails the test instead of looping forever when the condition never holds.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out");
            // DoEvents runs queued window messages, so the form's work and the answering timer
            // advance on this thread.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // The value label that follows the row's title label.
    static string Row(Form form, string title)
    {
        var labels = form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()).ToList();
        // The value is the label right after the title in the flattened list of labels from all
        // panels.
        return labels[labels.FindIndex(l => l.Text == title) + 1].Text;
    }

    // Clicks the setup button of a new window and pumps its messages until the run has ended,
    // answering the message box that it shows; returns the box's caption, and the log's lines
    // without their times.
    static string ClickSetup(out List<string> log)
    {
        using (var form = new SetupEnvironmentForm(false))
        using (var answer = new System.Windows.Forms.Timer { Interval = 50 })
        {
            var captions = new List<string>();
            answer.Tick += (s, e) =>
            {
                // ToList copies the open forms first, since closing a box changes
                // Application.OpenForms during the loop.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                {
                    captions.Add(box.Text);
                    box.Close();
                }
            };
            form.Show();
            answer.Start();
            // Single throws unless the form holds exactly one top-level button.
            Button button = form.Controls.OfType<Button>().Single();
            button.PerformClick();
            // One answered box with the button enabled again marks the run as ended.
            Pump(() => captions.Count == 1 && button.Enabled);
            log = form.Controls.OfType<TextBox>().Single().Lines
                .Where(l => l.Length > 0).Select(l => l.Substring("[HH:mm:ss] ".Length)).ToList();
            return captions[0];
        }
    }

    // Zips a stand-in bundle of stubs/ beside the exe, where the program looks for it.
    static void PlaceBundle(string name)
    {
        string stubs = ExeDir;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
        // The zip holds the contents of stubs/name, and its name keeps the literal backslash,
        // matching where the program looks.
        ZipFile.CreateFromDirectory(Path.Combine(stubs, "stubs", name), Path.Combine(ExeDir, "Internal\\" + name + ".zip"));
    }

    static void SetPath(RegistryKey hive, string keyName, string value)
    {
        using (RegistryKey key = hive.CreateSubKey(keyName))
            key.SetValue("Path", value, RegistryValueKind.ExpandString);
    }

    static string GetPath(RegistryKey hive, string keyName)
    {
        using (RegistryKey key = hive.OpenSubKey(keyName))
            return (string)key.GetValue("Path");
    }
}
