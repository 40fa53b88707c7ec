/*
 * Runs a single-instance installer front end. It reads a zip payload embedded as a manifest
 * resource, checks its SHA-256 against a fixed hash, and extracts it into a per-user folder. It
 * then runs the package's install.ps1 through Windows PowerShell, translating the launcher's own
 * switches into script parameters. The script's combined output is written to a log, and its exit
 * code becomes this process's exit code. Any exception is shown in a message box and yields exit
 * code 1.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO.Compression;
internal static class Launcher {
    private const string PayloadHash = "892e2162c55ffd742d0718e906a989dd3bd7baf9123034478af02a882efbcecc";
    private const string Release = "3.0.1";
    [STAThread] private static int Main(string[] args) {
        Application.EnableVisualStyles();
        // The Local mutex name allows one running copy per session; a second copy sees created as
        // false and returns 2 without touching the payload.
        bool created; using (var mutex = new System.Threading.Mutex(true, "Local\\Zenvodex.WorkBuddyImageModels.Setup", out created)) {
            if (!created) { MessageBox.Show("安装器已经启动，请等待当前安装窗口。", "WorkBuddy 图片模型安装器"); return 2; }
            try {
                byte[] payload; using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ImageModelPayload")) {
                    if (stream == null) throw new InvalidOperationException("安装包内缺少资源。");
                    using (var memory = new MemoryStream()) { stream.CopyTo(memory); payload = memory.ToArray(); }
                }
                // The hash is formatted as lowercase hex without dashes so it can be compared to
                // the constant by plain string equality.
                string actual; using (var sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
                if (actual != PayloadHash) throw new InvalidOperationException("内嵌安装包校验失败，已停止。");
                // The folder is keyed by the release constant and the first 12 hex characters of
                // the hash, so a different payload extracts to its own directory while a rerun of
                // the same payload overwrites in place.
                string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvodex", "WorkBuddyImageModels", Release, actual.Substring(0,12));
                Directory.CreateDirectory(profile); string target = Path.Combine(profile, "package"); Directory.CreateDirectory(target);
                using (var zipStream = new MemoryStream(payload))
                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Read)) {
                    // The root ends with exactly one separator so the prefix test cannot match a
                    // sibling such as package2. An entry named ../x resolves outside package and
                    // is rejected.
                    string root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (var entry in zip.Entries) {
                        string extracted = Path.GetFullPath(Path.Combine(target, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        if (!extracted.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("安装资源包含越界路径。");
                        // Names ending in a slash are directory entries. File entries get their
                        // parent directory created first, and FileMode.Create replaces any
                        // existing file.
                        if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(extracted); else { Directory.CreateDirectory(Path.GetDirectoryName(extracted)); using (Stream input = entry.Open(), output = new FileStream(extracted, FileMode.Create, FileAccess.Write, FileShare.None)) input.CopyTo(output); }
                    }
                }
                string arguments = "-NoProfile -STA -ExecutionPolicy Bypass -File " + Quote(Path.Combine(target, "install.ps1")) + " -PackageDirectory " + Quote(target) + " -HumanOrigin native-exe";
                // The two valued switches consume the next argument through ++i. A valued switch
                // given as the last argument falls through to the unknown-argument error.
                for (int i=0;i<args.Length;i++) {
                    if (args[i]=="--prepare-only") arguments += " -PrepareOnly";
                    else if (args[i]=="--uninstall") arguments += " -Uninstall";
                    else if (args[i]=="--install-root" && i+1<args.Length) arguments += " -InstallRoot " + Quote(args[++i]);
                    else if (args[i]=="--rollback" && i+1<args.Length) arguments += " -RollbackBackup " + Quote(args[++i]);
                    else throw new InvalidOperationException("未知参数。支持 --prepare-only、--install-root、--uninstall 和 --rollback。");
                }
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"), arguments);
                // Redirecting both streams requires UseShellExecute to be false. PSModulePath is
                // removed so the child does not inherit this process's module search path.
                start.WorkingDirectory = target; start.UseShellExecute=false; start.CreateNoWindow=true; start.RedirectStandardOutput=true; start.RedirectStandardError=true; start.EnvironmentVariables.Remove("PSModulePath");
                using (Process p = Process.Start(start)) {
                    System.Text.StringBuilder output = new System.Text.StringBuilder();
                    // These handlers run on pool threads, so both lock the shared builder. A null
                    // Data value marks the end of a stream, and lines from the two streams
                    // interleave in arrival order.
                    p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) lock(output) output.AppendLine(e.Data); };
                    p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) lock(output) output.AppendLine(e.Data); };
                    // Reading starts before waiting so that neither pipe can fill and stall the
                    // script.
                    p.BeginOutputReadLine(); p.BeginErrorReadLine(); p.WaitForExit();
                    // UTF8Encoding(true) writes a byte order mark, and each run replaces the
                    // previous log.
                    string log = Path.Combine(profile, "launcher.log"); File.WriteAllText(log, output.ToString(), new System.Text.UTF8Encoding(true));
                    // No warning is shown for exit codes 0 or 2. Any other code points the user to
                    // the log.
                    if (p.ExitCode != 0 && p.ExitCode != 2) MessageBox.Show("安装没有完成。请查看日志中的检查结果与恢复状态：\n\n" + log, "WorkBuddy 图片模型安装器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return p.ExitCode;
                }
            } catch (Exception ex) { MessageBox.Show(ex.Message, "WorkBuddy 图片模型安装器", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
            finally { mutex.ReleaseMutex(); }
        }
    }
    private static string Quote(string value) {
        // Quotes and line breaks are rejected because they would break out of the quoted argument.
        if (value.IndexOf('"') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0) throw new InvalidOperationException("路径参数格式不正确。");
        // A trailing backslash would escape the closing quote on the command line, so trailing
        // backslashes are doubled. For example, C:\ becomes "C:\\".
        return '"' + value + value.Substring(value.TrimEnd('\\').Length) + '"';
    }
}
