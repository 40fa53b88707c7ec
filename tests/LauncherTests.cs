/*
 * Runs the launcher's private Main in-process and checks its exit codes (0, 1 or 2), the files it
 * leaves under a temporary data folder, its launcher.log and any message-box text. Each test
 * builds a fresh data folder, calls Run one or more times against it, then reads the log or the
 * install root, and Dispose deletes that folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// Runs Launcher.Main in-process from stubs/, with LocalApplicationData in a fresh folder; a timer on
// the test's thread closes the message box and keeps its text.
public class LauncherTests : IDisposable {
    readonly string data = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
    string shown;
    int Run(params string[] args) {
        // The working directory is set to stubs, four levels above the test binaries, on every
        // call.
        Directory.SetCurrentDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        // Every Run in a test points at the same folder, so later runs see the earlier installs
        // and append to the same log.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        shown = null;
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 }) {
            // Only the first open form is read through its private msgbox_text field and closed;
            // if no form ever opens, shown stays null.
            timer.Tick += delegate { foreach (Form form in Application.OpenForms) { shown = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); form.Close(); return; } };
            timer.Start();
            // The timer only ticks while a message loop runs on this thread, as it does while a
            // message box is open.
            return (int)Type.GetType("Launcher, Launcher").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }
    }
    /// <summary>
    /// Single throws unless exactly one launcher.log exists anywhere under the data folder.
    /// </summary>
    string Log => File.ReadAllText(Directory.GetFiles(data, "launcher.log", SearchOption.AllDirectories).Single());
    string Root => Path.Combine(data, "models");
    /// <summary>
    /// Regex.Match takes the first matching log line; with no match, Backup is an empty string.
    /// </summary>
    string Backup => Regex.Match(Log, "备份：(.+)").Groups[1].Value.Trim();
    public void Dispose() { if (Directory.Exists(data)) Directory.Delete(data, true); }

    [Fact] public void InstallPutsModelsIntoDefaultRoot() {
        Assert.Equal(0, Run());
        Assert.Equal(2, Directory.GetFiles(Path.Combine(data, "Zenvodex", "WorkBuddyImageModels", "models")).Length);
        Assert.Contains("安装完成", Log);
        Assert.Null(shown);
    }
    [Fact] public void SecondInstallMovesFirstToLoggedBackup() {
        Assert.Equal(0, Run("--install-root", Root));
        File.WriteAllText(Path.Combine(Root, "first.txt"), "");
        Assert.Equal(0, Run("--install-root", Root));
        Assert.True(File.Exists(Path.Combine(Backup, "first.txt")));
        // first.txt went with the backup, so the root again holds only the two installed files.
        Assert.Equal(2, Directory.GetFiles(Root).Length);
    }
    [Fact] public void UnknownOptionGives1() {
        Assert.Equal(1, Run("--bogus"));
        Assert.StartsWith("未知参数", shown);
    }
    [Fact] public void QuoteInInstallRootGives1() {
        Assert.Equal(1, Run("--install-root", "a\"b"));
        Assert.Equal("路径参数格式不正确。", shown);
    }
    [Fact] public void SecondInstanceGives2() {
        // Holding this name first makes Run return 2 as a second instance.
        using (var mutex = new Mutex(true, "Local\\Zenvodex.WorkBuddyImageModels.Setup")) {
            Assert.Equal(2, Run());
            Assert.Equal("安装器已经启动，请等待当前安装窗口。", shown);
            mutex.ReleaseMutex();
        }
    }
    [Fact] public void PrepareOnlyChangesNothing() {
        Assert.Equal(0, Run("--prepare-only", "--install-root", Root));
        Assert.False(Directory.Exists(Root));
    }
    [Fact] public void UninstallMovesRootAsideThenGives2() {
        Assert.Equal(0, Run("--install-root", Root));
        Assert.Equal(0, Run("--uninstall", "--install-root", Root));
        Assert.False(Directory.Exists(Root));
        Assert.Equal(2, Run("--uninstall", "--install-root", Root));
        Assert.Null(shown);
    }
    [Fact] public void RollbackRestoresLoggedBackup() {
        Assert.Equal(0, Run("--install-root", Root));
        Assert.Equal(0, Run("--uninstall", "--install-root", Root));
        Assert.Equal(0, Run("--rollback", Backup, "--install-root", Root));
        Assert.Equal(2, Directory.GetFiles(Root).Length);
    }
    [Fact] public void RollbackFromMissingFolderGives1() {
        Assert.Equal(1, Run("--rollback", Path.Combine(data, "missing")));
        Assert.Contains("launcher.log", shown);
    }
}
