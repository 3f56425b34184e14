/*
 * A WinForms updater for a portable app installed on a drive whose root holds an app folder, a
 * data folder and a license file. The constructor builds the window, finds the install root, flags
 * leftover per-user folders and starts a background fetch of version and changelog text from a
 * server; a mode given on the command line can then trigger an action automatically. DoAction runs
 * update, repair or reinstall on a worker thread: it takes a zip from beside the exe or from the
 * fetched download URL, ends running processes, clears data by mode, moves app to app.bak,
 * extracts the zip and restarts the app, rolling back from app.bak on failure. Worker threads
 * touch controls only through Invoke, directly or via SetStatus and SetButtons, and each step is
 * logged to data/update.log under the install root.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// Holds the controls plus four strings that are written by the fetch thread and read later by the
/// UI and worker threads.
/// </summary>
class UpdateForm : Form
{
    Label titleLabel, versionLabel, statusLabel, pathLabel, conflictLabel;
    TextBox pathBox, changelogBox;
    Button browseBtn, updateBtn, repairBtn, reinstallBtn, conflictBtn;
    ProgressBar progressBar;
    /// <summary>
    /// The environment variable wins when set; both fetch endpoints are appended to this base, so a
    /// trailing slash would give a doubled slash in the requested paths.
    /// </summary>
    string serverUrl = Environment.GetEnvironmentVariable("UPDATE_SERVER_URL") ?? "http://downloads.example";
    /// <summary>
    /// Filled by FetchVersionInfo; DoAction treats an empty value as no download available unless
    /// update.zip sits beside the exe.
    /// </summary>
    string downloadUrl = "";
    string remoteVersion = "";
    /// <summary>
    /// Read from package.json during auto detection; stays empty when no install is found and
    /// becomes "unknown" when the file cannot be parsed.
    /// </summary>
    string localVersion = "";

    public UpdateForm(string mode)
    {
        Text = "龙虾便携助手 更新程序";
        Size = new Size(560, 580);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.FromArgb(15, 23, 42);
        ForeColor = Color.White;

        titleLabel = new Label { Text = "龙虾便携助手 更新程序", Font = new Font("Microsoft YaHei", 14, FontStyle.Bold), Location = new Point(20, 12), Size = new Size(500, 30) };
        versionLabel = new Label { Text = "正在检测版本...", Font = new Font("Microsoft YaHei", 9), ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(20, 45), Size = new Size(500, 20) };

        changelogBox = new TextBox { Location = new Point(20, 70), Size = new Size(500, 200), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Microsoft YaHei", 10), BackColor = Color.FromArgb(30, 41, 59), ForeColor = Color.FromArgb(226, 232, 240), BorderStyle = BorderStyle.FixedSingle, Text = "正在加载更新说明..." };

        pathLabel = new Label { Text = "安装路径（自动检测U盘）：", Font = new Font("Microsoft YaHei", 9), ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(20, 280), Size = new Size(300, 20) };
        pathBox = new TextBox { Location = new Point(20, 302), Size = new Size(400, 28), Font = new Font("Microsoft YaHei", 10), BackColor = Color.FromArgb(30, 41, 59), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        browseBtn = new Button { Text = "浏览...", Location = new Point(428, 300), Size = new Size(90, 28), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(51, 65, 85), ForeColor = Color.White, Font = new Font("Microsoft YaHei", 9) };
        // Picking a folder only fills the path box; DoAction later checks that it exists and
        // contains app.
        browseBtn.Click += (s, e) => { var dlg = new FolderBrowserDialog { Description = "选择U盘根目录" }; if (dlg.ShowDialog() == DialogResult.OK) pathBox.Text = dlg.SelectedPath; };

        conflictLabel = new Label { Text = "", Font = new Font("Microsoft YaHei", 8), ForeColor = Color.FromArgb(251, 191, 36), Location = new Point(20, 335), Size = new Size(400, 18), Visible = false };
        conflictBtn = new Button { Text = "一键清理", Location = new Point(428, 332), Size = new Size(90, 22), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(120, 80, 0), ForeColor = Color.White, Font = new Font("Microsoft YaHei", 8), Visible = false };
        conflictBtn.Click += (s, e) => CleanLocalOpenClaw();

        progressBar = new ProgressBar { Location = new Point(20, 365), Size = new Size(498, 22), Style = ProgressBarStyle.Continuous, Visible = false };
        statusLabel = new Label { Text = "", Font = new Font("Microsoft YaHei", 9), ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(20, 392), Size = new Size(498, 20) };

        int btnY = 425;
        updateBtn = new Button { Text = "一键更新", Location = new Point(20, btnY), Size = new Size(150, 45), Font = new Font("Microsoft YaHei", 11, FontStyle.Bold), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White };
        updateBtn.FlatAppearance.BorderSize = 0;
        updateBtn.Click += (s, e) => DoAction("update");

        repairBtn = new Button { Text = "深度修复", Location = new Point(185, btnY), Size = new Size(150, 45), Font = new Font("Microsoft YaHei", 11), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(51, 65, 85), ForeColor = Color.White };
        repairBtn.FlatAppearance.BorderSize = 0;
        // Repair asks once; reinstall below asks twice, since it also removes the whole data
        // folder and the license file.
        repairBtn.Click += (s, e) => { if (MessageBox.Show("深度修复将清除运行缓存和插件，但保留配置和对话记录。\n\n继续？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) DoAction("repair"); };

        reinstallBtn = new Button { Text = "完全重装", Location = new Point(350, btnY), Size = new Size(150, 45), Font = new Font("Microsoft YaHei", 11), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(127, 29, 29), ForeColor = Color.White };
        reinstallBtn.FlatAppearance.BorderSize = 0;
        reinstallBtn.Click += (s, e) => {
            if (MessageBox.Show("❗ 完全重装将清除所有数据：\n\n• 模型配置\n• 对话记录\n• 微信登录\n• 激活信息\n\n确定继续？", "警告", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                if (MessageBox.Show("请输入 CONFIRM 确认（点确定代替）", "二次确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Error) == DialogResult.OK)
                    DoAction("reinstall");
        };

        Controls.AddRange(new Control[] { titleLabel, versionLabel, changelogBox, pathLabel, pathBox, browseBtn, conflictLabel, conflictBtn, progressBar, statusLabel, updateBtn, repairBtn, reinstallBtn });

        // Auto detect
        string exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        // Auto detection first checks the folder holding this exe, then each drive in turn; the
        // first drive root that has the app executable wins.
        if (File.Exists(Path.Combine(exeDir, "app", "OpenClaw.exe")))
        {
            pathBox.Text = exeDir;
            localVersion = GetLocalVersion(exeDir);
        }
        else
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Errors while probing a drive are swallowed so one failing drive does not stop
                // the scan.
                try
                {
                    if (drive.IsReady && File.Exists(Path.Combine(drive.Name, "app", "OpenClaw.exe")))
                    {
                        // Drive names end in a backslash, so "E:\" becomes "E:", matching the
                        // trimming DoAction applies itself.
                        pathBox.Text = drive.Name.TrimEnd('\\');
                        localVersion = GetLocalVersion(drive.Name);
                        break;
                    }
                }
                catch { }
            }
        }

        CheckConflict();
        // Forces the window handle to exist now, because the fetch thread and the auto-run threads
        // call Invoke, which needs a handle, possibly before the form is shown.
        CreateHandle();
        var fetch = new Thread(() => FetchVersionInfo());
        fetch.Start();

        if (mode == "update")
        {
            // Waits a second, then joins the fetch so downloadUrl is set before the update starts,
            // and marshals DoAction onto the UI thread; the catch swallows the failure if the form
            // is already gone.
            new Thread(() => { Thread.Sleep(1000); fetch.Join(); try { Invoke(new Action(() => DoAction("update"))); } catch { } }).Start();
        }
        else if (mode == "repair")
        {
            // Same sequence for repair; no other mode value starts an action automatically.
            new Thread(() => { Thread.Sleep(1000); fetch.Join(); try { Invoke(new Action(() => DoAction("repair"))); } catch { } }).Start();
        }
    }

    /// <summary>
    /// Finds the version field in the app's package.json by plain text search rather than a JSON
    /// parser.
    /// </summary>
    string GetLocalVersion(string usbRoot)
    {
        try
        {
            string pkgPath = Path.Combine(usbRoot, "app", "resources", "app", "package.json");
            if (File.Exists(pkgPath))
            {
                string json = File.ReadAllText(pkgPath);
                int idx = json.IndexOf("\"version\"");
                if (idx >= 0)
                {
                    // Offset 10 skips the 9-character "version" token plus one; for {"version":
                    // "1.2.3"} idx is 1, the search starts at 11, the opening quote is at 12, so
                    // start is 13, end is 18 and the result is 1.2.3.
                    int start = json.IndexOf("\"", idx + 10) + 1;
                    int end = json.IndexOf("\"", start);
                    return json.Substring(start, end - start);
                }
            }
        }
        catch { }
        // A missing file, a missing key or any read error all yield "unknown".
        return "unknown";
    }

    /// <summary>
    /// Runs once on the thread started by the constructor; writes remoteVersion and downloadUrl,
    /// which DoAction reads later.
    /// </summary>
    void FetchVersionInfo()
    {
        try
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                string json = wc.DownloadString(serverUrl + "/api/version/v2");
                // The main endpoint supplies version, downloadUrl and changelog_text, each
                // extracted by JsonValue.
                remoteVersion = JsonValue(json, "version");
                downloadUrl = JsonValue(json, "downloadUrl");
                string changelogText = JsonValue(json, "changelog_text");
                
                // Fetch structured changelog too
                try
                {
                    string changelogJson = wc.DownloadString(serverUrl + "/api/version/v2/changelog");
                    // The second endpoint's raw body replaces changelog_text only when longer than
                    // two characters, so an empty body, "{}" or "[]" keeps the first text.
                    if (!string.IsNullOrEmpty(changelogJson) && changelogJson.Length > 2)
                    {
                        changelogText = changelogJson;
                    }
                }
                catch { }

                // Controls are updated through Invoke because this method runs off the UI thread.
                Invoke(new Action(() =>
                {
                    versionLabel.Text = $"当前: v{localVersion}  →  最新: v{remoteVersion}";
                    
                    // Display changelog in TextBox
                    if (!string.IsNullOrEmpty(changelogText) && changelogText.Length > 2)
                    {
                        changelogBox.Text = changelogText;
                    }
                    else {
                        changelogBox.Text = "暂无更新说明";
                    }
                }));
            }
        }
        catch (Exception ex)
        {
            // On any fetch failure the exception message replaces the version line and repair or
            // reinstall is suggested; downloadUrl stays empty, so an update then needs a
            // side-loaded zip, and the inner catch covers a form already closed.
            try { Invoke(new Action(() => { versionLabel.Text = $"版本检测失败: {ex.Message}"; statusLabel.Text = "可以尝试深度修复或完全重装"; })); }
            catch { }
        }
    }

    /// <summary>
    /// Shows the warning and the cleanup button if either of the two per-user folders exists,
    /// stopping at the first match.
    /// </summary>
    void CheckConflict()
    {
        string[] paths = {
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\openclaw",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\openclaw"
        };
        foreach (var cp in paths)
        {
            if (Directory.Exists(cp))
            {
                conflictLabel.Text = "⚠️ 检测到本地已安装 OpenClaw（可能冲突）";
                conflictLabel.Visible = true;
                conflictBtn.Visible = true;
                return;
            }
        }
    }

    void CleanLocalOpenClaw()
    {
        string[] paths = {
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\openclaw",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\openclaw"
        };
        foreach (var cp in paths)
        {
            // Each folder is deleted on its own, so an error on one still lets the other be tried.
            try { if (Directory.Exists(cp)) Directory.Delete(cp, true); } catch { }
        }
        try
        {
            // Runs a global npm uninstall and waits at most ten seconds; this runs on the UI
            // thread, so the window waits with it.
            using (var p = new Process { StartInfo = new ProcessStartInfo("npm", "uninstall -g openclaw") { CreateNoWindow = true, UseShellExecute = false } })
            { p.Start(); p.WaitForExit(10000); }
        }
        catch { }
        // The done text and message appear whatever the steps above returned, since their errors
        // are swallowed.
        conflictLabel.Text = "✅ 本地 OpenClaw 已清理";
        conflictBtn.Visible = false;
        MessageBox.Show("本地 OpenClaw 已清理完成", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void DoAction(string mode)
    {
        // Trimming trailing backslashes makes "E:\" and "E:" the same target.
        string target = pathBox.Text.Trim().TrimEnd('\\');
        if (string.IsNullOrEmpty(target) || !Directory.Exists(target))
        {
            MessageBox.Show("请选择有效的安装路径", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        string appDir = Path.Combine(target, "app");
        if (!Directory.Exists(appDir))
        {
            MessageBox.Show("未找到 app/ 目录", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The checks above run on the UI thread; from here the buttons stay disabled until success
        // closes the form or failure re-enables them.
        SetButtons(false);
        progressBar.Visible = true;
        progressBar.Value = 0;

        new Thread(() =>
        {
            // Set only once app has been moved to app.bak; the failure handler rolls back only
            // then, so a failed download leaves app in place with nothing to restore.
            bool backedUp = false;
            try
            {
                WriteLog(target, $"=== {mode} started ===");

                // Step 1: Download or find
                string updateZip = Path.Combine(Path.GetTempPath(), "openclaw-update.zip");
                string localExeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string sideLoadZip = Path.Combine(localExeDir, "update.zip");

                // An update.zip beside the exe takes priority over the server download, so no
                // server is needed when one is present.
                if (File.Exists(sideLoadZip))
                {
                    SetStatus(5, "发现本地更新包...");
                    File.Copy(sideLoadZip, updateZip, true);
                    SetStatus(35, "更新包就绪");
                }
                else if (!string.IsNullOrEmpty(downloadUrl))
                {
                    SetStatus(5, "正在下载更新包...");
                    using (var wc = new WebClient())
                    {
                        // Download progress is mapped onto 5 to 35; at 50 percent the bar shows 5
                        // + 50*30/100 = 20.
                        wc.DownloadProgressChanged += (s, e) => SetStatus(5 + e.ProgressPercentage * 30 / 100, $"正在下载... {e.ProgressPercentage}%");
                        // The blocking Wait keeps the steps sequential on this worker thread; a
                        // failed download surfaces as an exception that reaches the catch below.
                        wc.DownloadFileTaskAsync(new Uri(downloadUrl), updateZip).Wait();
                    }
                    SetStatus(35, "下载完成");
                    WriteLog(target, $"Downloaded: {downloadUrl}");
                }
                else
                {
                    throw new Exception("没有可用的更新包");
                }

                // Step 2: Kill
                SetStatus(40, "正在关闭 OpenClaw...");
                // Both are ended by image name, so all node.exe processes taskkill can end are
                // stopped, not only the app's; the sleep gives files time to be released before
                // app is moved.
                KillProcess("OpenClaw.exe");
                KillProcess("node.exe");
                Thread.Sleep(2000);

                // Step 3: Mode-specific
                if (mode == "repair" || mode == "reinstall")
                {
                    SetStatus(45, "正在清理缓存...");
                    // Repair and reinstall both remove the per-user local runtime folder first.
                    string localApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenClaw");
                    try { if (Directory.Exists(localApp)) Directory.Delete(localApp, true); } catch { }
                    WriteLog(target, $"Cleared local runtime");

                    // Repair removes only extensions, logs and the cache, keeping config and
                    // conversation data under data.
                    if (mode == "repair")
                    {
                        try { DeleteDir(Path.Combine(target, "data", ".openclaw", "extensions")); } catch { }
                        try { DeleteDir(Path.Combine(target, "data", ".openclaw", "logs")); } catch { }
                        try { DeleteDir(Path.Combine(target, "data", "electron-cache")); } catch { }
                        WriteLog(target, "Cleared extensions/logs/cache (kept config+memory)");
                    }

                    if (mode == "reinstall")
                    {
                        SetStatus(48, "正在清除所有数据...");
                        // Reinstall removes all of data plus license.enc; the next WriteLog
                        // recreates data only to hold update.log.
                        try { DeleteDir(Path.Combine(target, "data")); } catch { }
                        try { File.Delete(Path.Combine(target, "license.enc")); } catch { }
                        WriteLog(target, "Cleared ALL data + license");
                    }
                }

                // Step 4: Backup
                SetStatus(50, "正在备份旧版本...");
                string backupDir = Path.Combine(target, "app.bak");
                // A stale backup is removed first so the move can succeed.
                try { if (Directory.Exists(backupDir)) Directory.Delete(backupDir, true); } catch { }
                // If the move fails, the old app is deleted instead and backedUp stays false, so a
                // later failure has nothing to roll back.
                try { Directory.Move(appDir, backupDir); backedUp = true; }
                catch { try { Directory.Delete(appDir, true); } catch { } }
                WriteLog(target, "Backed up app/");

                // Step 5: Extract
                SetStatus(60, "正在安装...");
                // tar is tried first with a ten-minute limit (600000 ms); a timeout kills it, and
                // a non-zero exit or a failed launch falls through to the catch.
                Directory.CreateDirectory(appDir);
                try
                {
                    using (var p = new Process { StartInfo = new ProcessStartInfo("tar", $"-xf \"{updateZip}\" -C \"{appDir}\"") { CreateNoWindow = true, UseShellExecute = false } })
                    {
                        p.Start(); if (!p.WaitForExit(600000)) { p.Kill(); p.WaitForExit(); }
                        if (p.ExitCode != 0) throw new Exception("tar exit " + p.ExitCode);
                    }
                }
                catch
                {
                    SetStatus(65, "正在安装（较慢）...");
                    // The fallback clears whatever tar partly wrote before extracting with
                    // ZipFile, which throws if files already exist.
                    DeleteDir(appDir); Directory.CreateDirectory(appDir);
                    ZipFile.ExtractToDirectory(updateZip, appDir);
                }
                SetStatus(90, "安装完成");
                WriteLog(target, "Extracted to app/");

                // Step 6: Cleanup
                try { File.Delete(updateZip); } catch { }
                // The backup is dropped only after extraction succeeded.
                try { if (Directory.Exists(backupDir)) Directory.Delete(backupDir, true); } catch { }

                SetStatus(100, "✅ 更新成功！正在启动...");
                WriteLog(target, $"=== {mode} complete ===");

                // Shell execution starts the new executable with app as its working directory; a
                // launch failure does not fail the update.
                try { Process.Start(new ProcessStartInfo { FileName = Path.Combine(appDir, "OpenClaw.exe"), WorkingDirectory = appDir, UseShellExecute = true })?.Dispose(); }
                catch { }

                Thread.Sleep(2000);
                // After a pause the result message is shown on the UI thread and the form closes,
                // which ends Application.Run.
                Invoke(new Action(() =>
                {
                    string msg = mode == "reinstall" ? "完全重装成功！请重新激活。" : mode == "repair" ? "深度修复成功！" : "更新成功！";
                    MessageBox.Show(msg, "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }));
            }
            catch (Exception ex)
            {
                WriteLog(target, $"ERROR: {ex.Message}");
                Invoke(new Action(() =>
                {
                    // Rollback deletes the partly installed app and moves app.bak back; data
                    // removed by repair or reinstall is not restored.
                    string backupDir = Path.Combine(target, "app.bak");
                    statusLabel.Text = $"失败: {ex.Message}";
                    if (backedUp && Directory.Exists(backupDir))
                    {
                        try { DeleteDir(appDir); Directory.Move(backupDir, appDir); statusLabel.Text += " (已回滚)"; } catch { }
                    }
                    // Red marks the failure until the next SetStatus resets the color.
                    statusLabel.ForeColor = Color.FromArgb(248, 113, 113);
                    SetButtons(true);
                }));
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Runs taskkill /f /im with the image name and waits up to five seconds; errors and a process
    /// that is not running are ignored.
    /// </summary>
    void KillProcess(string name)
    {
        try
        {
            using (var p = new Process { StartInfo = new ProcessStartInfo("taskkill", "/f /im " + name) { CreateNoWindow = true, UseShellExecute = false } })
            { p.Start(); p.WaitForExit(5000); }
        }
        catch { }
    }

    void DeleteDir(string path)
    {
        // A missing folder is a no-op; other errors propagate, and most callers wrap the call in
        // try.
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }

    void WriteLog(string target, string msg)
    {
        try
        {
            string logDir = Path.Combine(target, "data");
            if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
            // Appends one timestamped line per call, creating data if needed; logging errors are
            // ignored so they never stop an action.
            File.AppendAllText(Path.Combine(logDir, "update.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\r\n");
        }
        catch { }
    }

    void SetStatus(int pct, string text)
    {
        // Usable from worker threads because the change is marshalled with Invoke; pct must stay
        // within 0 to 100, the bar's default range, and the color is reset from the failure red.
        try { Invoke(new Action(() => { progressBar.Value = pct; statusLabel.Text = text; statusLabel.ForeColor = Color.FromArgb(148, 163, 184); })); }
        catch { }
    }

    void SetButtons(bool enabled)
    {
        // Same marshalling for the four action and browse buttons; the conflict button is left as
        // it is.
        try { Invoke(new Action(() => { updateBtn.Enabled = enabled; repairBtn.Enabled = enabled; reinstallBtn.Enabled = enabled; browseBtn.Enabled = enabled; })); }
        catch { }
    }

    /// <summary>
    /// Returns the value after the first occurrence of "key": or "key" : anywhere in the text,
    /// nested or not, found by text search rather than parsing.
    /// </summary>
    static string JsonValue(string json, string key)
    {
        // Find "key": or "key" :
        string search = "\"" + key + "\":";
        int pos = json.IndexOf(search);
        if (pos < 0) { search = "\"" + key + "\" :"; pos = json.IndexOf(search); }
        if (pos < 0) return "";
        // Starting at pos + key.Length lands inside the quoted key, so the first colon found is
        // the one after the key.
        int colonPos = json.IndexOf(":", pos + key.Length);
        if (colonPos < 0) return "";
        int valStart = colonPos + 1;
        // skip whitespace
        while (valStart < json.Length && (json[valStart] == ' ' || json[valStart] == '\t')) valStart++;
        // Unquoted values run until a comma or closing brace and are trimmed; for "size": 42} the
        // result is 42.
        if (valStart >= json.Length || json[valStart] != '"')
        {
            // not quoted (number, bool), read until comma or }
            int end = valStart;
            while (end < json.Length && json[end] != ',' && json[end] != '}') end++;
            return json.Substring(valStart, end - valStart).Trim();
        }
        valStart++; // skip opening quote
        // Find the closing quote without requiring it to be followed by , or }
        var sb = new System.Text.StringBuilder();
        // Quoted values are copied up to the first unescaped quote, decoding escapes on the way.
        for (int i = valStart; i < json.Length; i++)
        {
            if (json[i] == '\\' && i + 1 < json.Length)
            {
                char c = json[i+1];
                if (c == 'u' && i + 5 < json.Length) { sb.Append((char)Convert.ToInt32(json.Substring(i + 2, 4), 16)); i += 4; }
                else sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c == 'b' ? '\b' : c == 'f' ? '\f' : c);
                i++;
            }
            else if (json[i] == '"')
            {
                // Found unescaped closing quote
                break;
            }
            else
            {
                sb.Append(json[i]);
            }
        }
        // A value without a closing quote returns everything after the opening quote.
        return sb.ToString();
    }

    [STAThread]
    static void Main(string[] args)
    {
        // WebClient connections in this process use TLS 1.2.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        string mode = "";
        // Accepts --mode=update or --mode update; only update and repair start automatically, and
        // any other value just opens the window.
        foreach (var a in args) { if (a.StartsWith("--mode")) { int i = a.IndexOf("="); if (i > 0) mode = a.Substring(i+1); else if (Array.IndexOf(args, a)+1 < args.Length) mode = args[Array.IndexOf(args, a)+1]; } }
        Application.Run(new UpdateForm(mode));
    }
}
