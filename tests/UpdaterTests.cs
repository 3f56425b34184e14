/*
 * Runs the updater window against a local release server and checks its version check, browsing,
 * conflict cleanup, update, repair, reinstall, rollback and command-line modes. UpdateServer is
 * one xUnit fixture shared by every test in the class: it points HOME and the XDG folders at a
 * scratch folder, starts update_server.py and a delaying redirect listener, and kills the server
 * on dispose. Each UpdaterTests instance resets UPDATE_SERVER_URL, copies stubs/sample to a
 * scratch "stick" folder and cleans up afterwards. A test runs the form on its own STA thread and
 * drives it by control index or button text, marshalling every control access through Invoke.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Starts stubs/update_server.py on a free loopback port for the tests, and points the program's home folders at a scratch folder.
public class UpdateServer : IDisposable
{
    /// <summary>
    /// Folder of the assembly holding UpdateForm; tests put app/, data/ and update.zip here when
    /// the program should find an installation beside itself.
    /// </summary>
    public static readonly string ExeDir = Path.GetDirectoryName(typeof(UpdateForm).Assembly.Location);
    /// <summary>
    /// Four folders above the output folder, then stubs; it holds update_server.py, sample/ and
    /// release/.
    /// </summary>
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(ExeDir, "..", "..", "..", "..", "stubs"));
    /// <summary>
    /// One fixed scratch folder for all tests; each test's Dispose deletes it.
    /// </summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "updater-tests-home");
    public readonly string Url, SlowUrl;
    readonly Process process;

    public UpdateServer()
    {
        // These are process-wide, so the form, update_server.py and the scripts WithCommand writes
        // all resolve home, config and data folders inside Home.
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        int port = FreePort();
        Url = "http://127.0.0.1:" + port;
        // A slow network: this address answers each request after 1.5 s by redirecting it to the stand-in.
        SlowUrl = "http://127.0.0.1:" + FreePort();
        var slow = new HttpListener();
        slow.Prefixes.Add(SlowUrl + "/");
        slow.Start();
        // Requests are served one at a time, so a second request waits behind the first one's 1.5
        // s sleep; RawUrl keeps path and query for the redirect. A background thread does not keep
        // the test process alive.
        new Thread(() => { while (true) { var c = slow.GetContext(); Thread.Sleep(1500); c.Response.Redirect(Url + c.Request.RawUrl); c.Response.Close(); } }) { IsBackground = true }.Start();
        // Needs python3 on PATH; the port is the script's only argument.
        process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Stubs, "update_server.py")}\" {port}") { UseShellExecute = false });
        // Polls up to 100 times at 100 ms, about 10 s, returning at the first successful connect;
        // if none succeeds, the constructor still returns and tests fail later on their own waits.
        for (int i = 0; i < 100; i++)
        {
            try { new TcpClient("127.0.0.1", port).Close(); return; } catch (SocketException) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port; the listener is stopped so the caller
    /// can bind that number.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Only the python process is killed; the listener thread is a background thread.
    /// </summary>
    public void Dispose() => process.Kill();
}

/// <summary>
/// xUnit builds a new instance, and calls Dispose, for every test, while the UpdateServer fixture
/// is created once for the class.
/// </summary>
public class UpdaterTests : IClassFixture<UpdateServer>, IDisposable
{
    // Controls in the order UpdateForm adds them.
    const int VersionLabel = 1, Changelog = 2, PathBox = 4, ConflictLabel = 6, ConflictButton = 7, StatusLabel = 9;
    static readonly string ExeDir = UpdateServer.ExeDir, Stubs = UpdateServer.Stubs;
    /// <summary>
    /// Scratch installation copied from stubs/sample before each test and deleted after it.
    /// </summary>
    readonly string server, slowServer, stick = Path.Combine(Path.GetTempPath(), "updater-tests-stick");
    Form form;
    Thread ui;
    /// <summary>
    /// Milliseconds between building the form and running it; zero unless a test sets it.
    /// </summary>
    int showAfter;

    public UpdaterTests(UpdateServer fixture)
    {
        server = fixture.Url;
        slowServer = fixture.SlowUrl;
        // Reset for every test because some tests point it elsewhere and the variable is
        // process-wide.
        Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", server);
        // Copy overwrites but never deletes, which is why Dispose removes stick completely.
        Copy(Path.Combine(Stubs, "sample"), stick);
    }

    public void Dispose()
    {
        // Application.Exit must run on the form's thread, so it is queued with BeginInvoke; the
        // join waits at most 10 s.
        if (ui != null && ui.IsAlive) form.BeginInvoke(new Action(Application.Exit));
        ui?.Join(10000);
        // Removes everything a test or the program may have created beside the updater, plus the
        // scratch home.
        foreach (var dir in new[] { stick, Path.Combine(ExeDir, "app"), Path.Combine(ExeDir, "app.bak"), Path.Combine(ExeDir, "data"), UpdateServer.Home })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // File.Delete does not throw when the file is absent, so tests that never made these files
        // pass through.
        foreach (var file in new[] { "update.zip", "license.enc" }) File.Delete(Path.Combine(ExeDir, file));
    }

    /// <summary>
    /// Cuts from.Length + 1 characters to get the relative path: from "/s/sample" and file
    /// "/s/sample/app/x" give "app/x"; from must not end with a separator. Empty folders are not
    /// copied.
    /// </summary>
    static void Copy(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    // Runs the window as Main does, shown showAfter ms after it is built (or Main itself, given arguments), on an STA thread and waits for it to show.
    void Open(params string[] args)
    {
        ui = new Thread(() =>
        {
            // With arguments, private static Main is called by reflection and runs its own message
            // loop; otherwise the form is built with "" and shown after showAfter ms.
            if (args.Length > 0) typeof(UpdateForm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            else { var built = new UpdateForm(""); Thread.Sleep(showAfter); Application.Run(built); }
        });
        // WinForms dialogs such as the folder browser need an STA thread.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // IsHandleCreated matters because Invoke and BeginInvoke need the window handle.
        Until(() => (form = Application.OpenForms.OfType<UpdateForm>().FirstOrDefault()) != null && form.IsHandleCreated);
    }

    // Opens the window, waits for the version check and puts the sample installation into the path box.
    void OpenAtStick()
    {
        Open();
        // Either text means the version check has settled, so it cannot change the form after the
        // path is set.
        Until(() => TextOf(VersionLabel).Contains("最新") || TextOf(VersionLabel).StartsWith("版本检测失败"));
        SetPath(stick);
    }

    /// <summary>
    /// Checks every 100 ms and fails the test through Assert after 30 s.
    /// </summary>
    static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.ElapsedMilliseconds < 30000, "timed out");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Runs f synchronously on the form's thread, since controls may only be touched there, and
    /// casts its boxed result.
    /// </summary>
    T Ui<T>(Func<T> f) => (T)form.Invoke(f);
    string TextOf(int control) => Ui(() => form.Controls[control].Text);
    /// <summary>
    /// The assignment yields the string, which gives Ui its type argument.
    /// </summary>
    void SetPath(string path) => Ui(() => form.Controls[PathBox].Text = path);
    /// <summary>
    /// BeginInvoke does not wait, so the test thread stays free when the click opens a modal box;
    /// Box then finds that box.
    /// </summary>
    void Click(Control button) => form.BeginInvoke(new Action(((IButtonControl)button).PerformClick));
    /// <summary>
    /// Takes the first button whose text matches exactly.
    /// </summary>
    void Click(string text) => Click(Ui(() => form.Controls.OfType<Button>().First(b => b.Text == text)));

    // Runs act with a command of this name first on PATH, a shell script.
    static void WithCommand(string name, string script, Action act)
    {
        // Inside Home, so Dispose removes the script with the rest.
        string bin = Path.Combine(UpdateServer.Home, "bin");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, name), "#!/bin/sh\n" + script + "\n");
        Process.Start("chmod", $"+x \"{Path.Combine(bin, name)}\"").WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        // Uses the Unix separator ':'. Clicks are asynchronous, so act must wait inside itself for
        // the program to use the command before PATH is restored.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try { act(); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    // Waits for a message box or dialog with this caption (or holding a label with it) and returns it.
    Form Box(string caption)
    {
        Form found = null;
        // Searches every open form except the main window, matching the caption or any label's
        // text.
        Until(() => (found = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && (f.Text == caption || f.Controls.OfType<Label>().Any(l => l.Text == caption))))) != null);
        return found;
    }

    void Answer(Form box, string button) => Click(Ui(() => box.Controls.OfType<Button>().First(b => b.Text == button)));

    // Answers the message box with this caption and returns its message.
    string Answer(string caption, string button)
    {
        var box = Box(caption);
        // Reads the non-public msgbox_text field, so it works only where a message box is a form
        // with that field.
        string message = Ui(() => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
        Answer(box, button);
        return message;
    }

    // Answers the closing "完成" message box of an action and waits for the window to close.
    string Finish()
    {
        string message = Answer("完成", "OK");
        // True only if the UI thread ended within 10 s, meaning the window closed after the
        // message.
        Assert.True(ui.Join(10000));
        return message;
    }

    /// <summary>
    /// The whole package.json is returned; tests look for the quoted version inside it.
    /// </summary>
    static string Version(string root) => File.ReadAllText(Path.Combine(root, "app", "resources", "app", "package.json"));
    static string Log(string root) => File.ReadAllText(Path.Combine(root, "data", "update.log"));

    [Fact]
    public void Start_DetectsInstallationBesideUpdater()
    {
        Copy(Path.Combine(Stubs, "sample", "app"), Path.Combine(ExeDir, "app"));
        Open();
        Assert.Equal(ExeDir, TextOf(PathBox));
        Until(() => TextOf(VersionLabel).StartsWith("当前: v1.0.0  →"));
    }

    [Fact]
    public void Start_UnknownVersionWithoutPackageJson_EmptyPathWithoutInstallation()
    {
        // An app/ folder with OpenClaw.exe but no package.json must show version "unknown".
        Directory.CreateDirectory(Path.Combine(ExeDir, "app"));
        File.WriteAllText(Path.Combine(ExeDir, "app", "OpenClaw.exe"), "");
        Open();
        Until(() => TextOf(VersionLabel).StartsWith("当前: vunknown  →"));
        // Ui needs a result, so the lambda returns 0; the form is closed and its thread joined
        // before app/ is deleted and the window reopened.
        Ui(() => { form.Close(); return 0; });
        ui.Join();
        Directory.Delete(Path.Combine(ExeDir, "app"), true);
        Open();
        // With no installation beside the updater the path box stays empty.
        Assert.Equal("", TextOf(PathBox));
    }

    [Fact]
    public void VersionCheck_ShowsRemoteVersionAndChangelog()
    {
        Open();
        Until(() => TextOf(VersionLabel).EndsWith("→  最新: v2.0.0"));
        Assert.Equal(File.ReadAllText(Path.Combine(Stubs, "release", "changelog.txt")), TextOf(Changelog).Replace("\r\n", "\n"));
    }

    [Fact]
    public void VersionCheck_ServerUnreachable()
    {
        // Port 1 on loopback is expected to refuse the connection.
        Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", "http://127.0.0.1:1");
        // A slow start: the check fails before the window is shown, and the failure shows once it is.
        showAfter = 2000;
        Open();
        Until(() => TextOf(VersionLabel).StartsWith("版本检测失败: "));
        Assert.Equal("可以尝试深度修复或完全重装", TextOf(StatusLabel));
    }

    [Fact]
    public void Browse_OkPutsFolderInPathBox_CancelLeavesIt()
    {
        Open();
        Click("浏览...");
        var dialog = Box("选择U盘根目录");
        // Selects the first node and reads its non-public realPath field to learn which folder OK
        // should return.
        string chosen = Ui(() =>
        {
            var tree = dialog.Controls.OfType<TreeView>().Single();
            tree.SelectedNode = tree.Nodes[0];
            return (string)tree.SelectedNode.GetType().GetField("realPath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tree.SelectedNode);
        });
        Answer(dialog, "OK");
        Until(() => TextOf(PathBox) == chosen);
        Click("浏览...");
        Answer(Box("选择U盘根目录"), "Cancel");
        // Only the main window remains once the dialog has closed.
        Until(() => Ui(() => Application.OpenForms.Count) == 1);
        Assert.Equal(chosen, TextOf(PathBox));
    }

    [Fact]
    public void Conflict_CleanDeletesLocalInstallAndUninstallsGlobalPackage()
    {
        string roaming = Path.Combine(UpdateServer.Home, ".config", "openclaw"), local = Path.Combine(UpdateServer.Home, ".local", "share", "openclaw");
        Directory.CreateDirectory(roaming);
        Directory.CreateDirectory(local);
        // A package manager that records how it was called.
        string calls = Path.Combine(UpdateServer.Home, "npm-calls");
        // echo "$@" writes the arguments space-joined with a trailing newline, giving the expected
        // "uninstall -g openclaw\n".
        WithCommand("npm", $"echo \"$@\" > '{calls}'", () =>
        {
            Open();
            // Both are shown because the two folders created above exist.
            Assert.True(Ui(() => form.Controls[ConflictLabel].Visible && form.Controls[ConflictButton].Visible));
            Click(Ui(() => form.Controls[ConflictButton]));
            Assert.Equal("本地 OpenClaw 已清理完成", Answer("完成", "OK"));
        });
        Assert.Contains("已清理", TextOf(ConflictLabel));
        Assert.False(Directory.Exists(roaming) || Directory.Exists(local));
        Assert.Equal("uninstall -g openclaw\n", File.ReadAllText(calls));
    }

    [Fact]
    public void Update_DownloadsAndInstallsRelease()
    {
        OpenAtStick();
        // A tar that stops partway, leaving in app/ a file that the package holds too: the slower extraction still installs.
        WithCommand("tar", "touch \"$4/changelog.txt\"; exit 2", () =>
        {
            Click("一键更新");
            Assert.Equal("更新成功！", Finish());
        });
        // The package from the server replaced the sample's 1.0.0, and no backup or temporary zip
        // is left.
        Assert.Contains("\"2.0.0\"", Version(stick));
        Assert.False(Directory.Exists(Path.Combine(stick, "app.bak")));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "openclaw-update.zip")));
        string log = Log(stick);
        foreach (var step in new[] { "=== update started ===", "Downloaded: " + server, "Backed up app/", "Extracted to app/", "=== update complete ===" })
            Assert.Contains(step, log);
    }

    [Fact]
    public void Update_RefusesBadPathsAndMissingPackage()
    {
        // No server and no update.zip, so no package can be found.
        Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", "http://127.0.0.1:1");
        Open();
        Click("一键更新");
        Assert.Equal("请选择有效的安装路径", Answer("错误", "OK"));
        // data/ exists but holds no app/ folder.
        SetPath(Path.Combine(stick, "data"));
        Click("一键更新");
        Assert.Equal("未找到 app/ 目录", Answer("错误", "OK"));
        // No update.zip and no server: app/ stays, and an app.bak left by an earlier run is not brought back.
        Directory.CreateDirectory(Path.Combine(stick, "app.bak"));
        // Waiting for the failed check first keeps it from overlapping the update.
        Until(() => TextOf(VersionLabel).StartsWith("版本检测失败"));
        SetPath(stick);
        Click("一键更新");
        Until(() => TextOf(StatusLabel).StartsWith("失败"));
        Assert.Equal("失败: 没有可用的更新包", TextOf(StatusLabel));
        Assert.Contains("\"1.0.0\"", Version(stick));
        // The earlier app.bak is left as it was.
        Assert.True(Directory.Exists(Path.Combine(stick, "app.bak")));
    }

    [Fact]
    public void Repair_ClearsCachesKeepsConfigAndLicense()
    {
        // Runtime folder under XDG data that repair must remove.
        string runtime = Path.Combine(UpdateServer.Home, ".local", "share", "OpenClaw");
        Directory.CreateDirectory(runtime);
        OpenAtStick();
        Click("深度修复");
        Answer("确认", "Yes");
        Assert.Equal("深度修复成功！", Finish());
        Assert.Contains("\"2.0.0\"", Version(stick));
        Assert.False(Directory.Exists(runtime));
        // Caches removed by repair; config.json and license.enc must survive.
        foreach (var gone in new[] { @"data/.openclaw/extensions", @"data/.openclaw/logs", @"data/electron-cache" })
            Assert.False(Directory.Exists(Path.Combine(stick, gone)), gone);
        Assert.True(File.Exists(Path.Combine(stick, "data", ".openclaw", "config.json")));
        Assert.True(File.Exists(Path.Combine(stick, "license.enc")));
    }

    [Fact]
    public void Reinstall_DeletesAllDataAndLicense()
    {
        OpenAtStick();
        Click("完全重装");
        Answer("警告", "Yes");
        Answer("二次确认", "OK");
        Assert.Equal("完全重装成功！请重新激活。", Finish());
        Assert.Contains("\"2.0.0\"", Version(stick));
        Assert.False(File.Exists(Path.Combine(stick, "license.enc")));
        // Only update.log remains in data/, so the log holds only entries written after everything
        // was cleared.
        Assert.Equal(new[] { Path.Combine(stick, "data", "update.log") }, Directory.GetFileSystemEntries(Path.Combine(stick, "data")));
        Assert.DoesNotContain("reinstall started", Log(stick));
        Assert.Contains("Cleared ALL data + license", Log(stick));
    }

    [Fact]
    public void DeclinedConfirmations_ChangeNothing()
    {
        OpenAtStick();
        Click("深度修复");
        Answer("确认", "No");
        Click("完全重装");
        Answer("警告", "No");
        Click("完全重装");
        Answer("警告", "Yes");
        Answer("二次确认", "Cancel");
        // The extra 500 ms gives any action started by mistake time to write its log.
        Until(() => Ui(() => Application.OpenForms.Count) == 1);
        Thread.Sleep(500);
        Assert.False(File.Exists(Path.Combine(stick, "data", "update.log")));
        Assert.True(Directory.Exists(Path.Combine(stick, "data", "electron-cache")));
        Assert.True(File.Exists(Path.Combine(stick, "license.enc")));
    }

    [Fact]
    public void CommandLine_ModeUpdateRunsByItself()
    {
        // Places the sample beside the updater, so the program's own folder is the installation.
        Copy(Path.Combine(Stubs, "sample"), ExeDir);
        // The version check answers after the one second that the action waits.
        Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", slowServer);
        Open("--mode", "update");
        Assert.Equal("更新成功！", Finish());
        Assert.Contains("\"2.0.0\"", Version(ExeDir));
    }

    [Fact]
    public void CommandLine_ModeEqualsRepairRunsWithoutConfirmation()
    {
        Copy(Path.Combine(Stubs, "sample"), ExeDir);
        // The "=" form of the argument; no confirmation box is answered, only the closing one.
        Open("--mode=repair");
        Assert.Equal("深度修复成功！", Finish());
        Assert.False(Directory.Exists(Path.Combine(ExeDir, "data", "electron-cache")));
    }

    [Fact]
    public void FailedInstall_RollsBackPreviousVersion()
    {
        // A local update.zip that is not a zip makes extraction fail.
        File.WriteAllText(Path.Combine(ExeDir, "update.zip"), "not a zip");
        // Marker file proving the old app/ came back from the backup.
        File.WriteAllText(Path.Combine(stick, "app", "old.txt"), "");
        OpenAtStick();
        Click("一键更新");
        Until(() => TextOf(StatusLabel).StartsWith("失败"));
        Assert.EndsWith(" (已回滚)", TextOf(StatusLabel));
        // The failure status uses exactly this colour, and all buttons are enabled again.
        Assert.Equal(Color.FromArgb(248, 113, 113).ToArgb(), Ui(() => form.Controls[StatusLabel].ForeColor.ToArgb()));
        Assert.True(Ui(() => form.Controls.OfType<Button>().All(b => b.Enabled)));
        Assert.Contains("\"1.0.0\"", Version(stick));
        Assert.True(File.Exists(Path.Combine(stick, "app", "old.txt")));
        Assert.False(Directory.Exists(Path.Combine(stick, "app.bak")));
        Assert.Contains("ERROR: ", Log(stick));
    }

    [Fact]
    public void JsonValue_ReadsTheFormsTheServerSends()
    {
        // Private static JsonValue(json, key), called by reflection.
        Func<string, string, string> value = (json, key) => (string)typeof(UpdateForm).GetMethod("JsonValue", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { json, key });
        Assert.Equal("2.0.0", value("{\"version\":\"2.0.0\"}", "version"));
        Assert.Equal("2.0.0", value("{\"version\" : \"2.0.0\"}", "version"));
        // Unquoted values come back as their text, without the following comma.
        Assert.Equal("42", value("{\"size\": 42, \"ok\": true}", "size"));
        Assert.Equal("a \"b\"", value("{\"text\": \"a \\\"b\\\"\"}", "text"));
        // A missing key gives an empty string.
        Assert.Equal("", value("{\"version\": \"2.0.0\"}", "downloadUrl"));
    }
}
