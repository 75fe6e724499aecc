/*
 * Finds the Python script next to the launcher, picks an interpreter and checks that its packages
 * import before starting the GUI, explaining each failure in a dialog. Main drives the whole flow
 * and returns an exit code: 1 when the script or Python is missing, 2 when packages are missing,
 * and otherwise the GUI's own code. FindSystemPythonW and FindUnder search for an interpreter.
 * PythonExe swaps in the console interpreter for the check. RunProcess runs each child hidden and
 * writes its captured output to one shared log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// EVA 便携启动器。
/// 只做最小必要的工作，把会出问题的情况在前面检查清楚 ——
///   ① 没有 Python → MessageBox 解释怎么办
///   ② 有 Python 但没装齐它的包 → 同上
///   ③ eva_gui.py 用 Process 接住输出并存入文件，崩了也有日志
/// </summary>
internal static class Program
{
    [STAThread]
    static int Main()
    {
        Application.EnableVisualStyles();

        // BaseDirectory normally ends with a backslash, so trimming it gives a plain folder path
        // for the dialogs and for Path.Combine.
        string root = AppContext.BaseDirectory.TrimEnd('\\');
        string logs = Path.Combine(root, "logs");
        try { if (!Directory.Exists(logs)) Directory.CreateDirectory(logs); }
        catch
        {
            // If the folder beside the program cannot be created, logs go to the user's temp
            // folder instead; if that also fails, later log writes fail inside RunProcess and are
            // ignored.
            logs = Path.Combine(Path.GetTempPath(), "EVA-logs");   // 退路
            try { if (!Directory.Exists(logs)) Directory.CreateDirectory(logs); } catch { }
        }
        // Both runs write this same file and each write replaces it, so after a passing dependency
        // check it holds only the GUI's output.
        string log = Path.Combine(logs, "gui_launch.log");

        string app = Path.Combine(root, "eva_gui.py");
        string pyw = Path.Combine(root, "python\\pythonw.exe");

        if (!File.Exists(app))
        {
            MessageBox.Show(
                "找不到 eva_gui.py。\r\n\r\n" +
                "请确认压缩包已完整解压，并且本程序与 eva_gui.py 在同一个文件夹里。\r\n" +
                "当前文件夹：" + root,
                "EVA 启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // 用哪个 Python：包内的 python\pythonw.exe 优先；否则找一份系统 Python。
        bool bundled = File.Exists(pyw);
        // Once the bundled pythonw.exe exists it is always used, even if a system Python is also
        // present.
        string runner = bundled ? pyw : FindSystemPythonW(root);
        if (runner == null)
        {
            MessageBox.Show(
                "没找到可用的 Python，EVA 无法启动。\r\n\r\n" +
                "本便携版应自带 python\\pythonw.exe（随包分发）。出现这个提示通常是压缩包没有完整解压，" +
                "或 python 文件夹被安全软件隔离/删除。\r\n\r\n请把 zip 重新完整解压到一个普通文件夹（不要只把 EVA.exe 拖出来），再双击本程序。\r\n\r\n排查记录：" + log,
                "EVA 运行环境缺失", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // -3 必须放在 -c 之前（Python 启动选项，在 -c 之后就成了 -c 的选项，它就不认了）
        string launchArgs = string.Equals(Path.GetFileName(runner), "pyw.exe", StringComparison.OrdinalIgnoreCase) ? " -3" : "";

        // 检查依赖：缺了就别拉起 GUI，而是自己解释清楚。
        // 提示里带上记录，用户发给开发者就能看。
        string py = PythonExe(runner);
        // Python stops at the first module that fails to import and exits nonzero, which is the
        // only signal checked here; the traceback lands in the log.
        string dependencyImports = "import tkinter, numpy, sounddevice, speech_recognition, pynput, comtypes, edge_tts";
        string depArgs = launchArgs + " -c \"" + dependencyImports + "\"";
        // When the runner is pythonw.exe this runs python.exe from the same folder if present, so
        // the check can write to standard output and standard error.
        int depCode = RunProcess(py, depArgs, log, root);
        if (depCode != 0)
        {
            if (bundled)
            {
                MessageBox.Show(
                    "包内 Python 已找到，但缺少 EVA 需要的组件。\r\n\r\n" +
                    "这通常说明压缩包不完整，或包内文件被杀毒软件隔离。请重新完整解压一次；\r\n仍不行请把排查记录发给开发者，不要另外安装 Python 再运行本启动器。\r\n\r\n排查记录：" + log,
                    "EVA 运行环境不完整", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                MessageBox.Show(
                    "用的是系统 Python，但缺少 EVA 需要的组件（首次运行需要联网安装）。\r\n\r\n" +
                    "请双击同一个文件夹里的「启动.bat」，它会自动安装依赖；装完后再双击本程序。\r\n\r\n安装记录：" + log,
                    "EVA 缺少依赖", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // The GUI is not started at all when the check fails.
            return 2;
        }

        // -X faulthandler makes Python dump a traceback on a hard crash, and that output is
        // captured into the log along with everything else.
        int code = RunProcess(runner, launchArgs +
            " -X faulthandler \"" + app + "\"", log, root);
        if (code != 0)
        {
            MessageBox.Show(
                "EVA 启动后异常退出（退出码 " + code + "）。\r\n\r\n" +
                "启动记录：" + log + "\r\n" +
                "崩溃记录：" + logs + "\\crash_*.log\r\n" +
                "运行日志：" + logs + "\\eva_*.log\r\n\r\n" +
                "请把这些文件发给开发者。",
                "EVA 启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return code;
    }

    // ---------------- 启动 ----------------
    static int RunProcess(string exe, string args, string logFile, string workDir)
    {
        try
        {
            // args is passed as one ready-made command line, so the callers add the quotes around
            // paths and code.
            ProcessStartInfo si = new ProcessStartInfo(exe, args);
            si.WorkingDirectory = workDir;
            si.CreateNoWindow = true;
            si.UseShellExecute = false;
            si.WindowStyle = ProcessWindowStyle.Hidden;
            si.RedirectStandardOutput = true;   // 捕获 — 崩了也有记录
            si.RedirectStandardError = true;

            StringBuilder sb = new StringBuilder();
            using (Process p = new Process())
            {
                p.StartInfo = si;
                // Both streams raise events on pool threads and can interleave, so appends to the
                // shared builder are locked.
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // The wait without a timeout also waits for both redirected streams to reach their
                // end, so sb is complete before it is written.
                p.WaitForExit();

                try { File.WriteAllText(logFile, sb.ToString(), new UTF8Encoding(false)); } catch { }
                return p.ExitCode;
            }
        }
        catch (Exception ex)
        {
            // The process could not be started (blocked, or not runnable): the log keeps the
            // command and the reason, so the dialog that follows points at a record of why.
            try { File.WriteAllText(logFile, exe + args + "\r\n" + ex, new UTF8Encoding(false)); } catch { }
            // -1 is also nonzero, so Main treats a child that never started the same as one that
            // failed.
            return -1;
        }
    }

    /// <summary>pythonw.exe 同目录下有 python.exe 就用它，没有就还是用原路径。</summary>
    static string PythonExe(string pywPath)
    {
        // Only an exact pythonw.exe name is swapped; pyw.exe or any other runner comes back
        // unchanged.
        if (string.Equals(Path.GetFileName(pywPath), "pythonw.exe", StringComparison.OrdinalIgnoreCase))
        {
            string py = Path.Combine(Path.GetDirectoryName(pywPath), "python.exe");
            if (File.Exists(py)) return py;
        }
        return pywPath;
    }

    /// <summary>
    /// 找一份可用的系统 Python：
    /// 先项目目录下的 .venv311，再 PATH，再 PATH 里的 pyw.exe，再常见安装目录下的 Python*。
    /// </summary>
    static string FindSystemPythonW(string baseDir)
    {
        // Search order is the folder's .venv311, then pythonw.exe on PATH, then pyw.exe on PATH,
        // then the usual install folders, and the first hit wins.
        string p = Path.Combine(baseDir, ".venv311\\Scripts\\pythonw.exe");
        if (File.Exists(p)) return p;

        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        string[] parts = path.Split(';');
        foreach (var d in parts)
        {
            string dir = d.Trim(); if (dir.Length == 0) continue;
            p = Path.Combine(dir, "pythonw.exe");
            // Any PATH match whose path contains a WindowsApps folder is skipped and the search
            // moves on.
            if (File.Exists(p) && p.ToLowerInvariant().IndexOf("\\windowsapps\\") < 0) return p;
        }
        foreach (var d in parts)
        {
            string dir = d.Trim(); if (dir.Length == 0) continue;
            p = Path.Combine(dir, "pyw.exe");            // 仅有 pyw.exe 的环境
            if (File.Exists(p) && p.ToLowerInvariant().IndexOf("\\windowsapps\\") < 0) return p;
        }

        // 常见安装目录
        string localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
        string found = FindUnder(Path.Combine(localAppData, "Programs\\Python"));
        if (found != null) return found;
        // If ProgramFiles is unset, the empty string makes FindUnder test an empty path, which
        // does not exist, so it returns null.
        found = FindUnder(Environment.GetEnvironmentVariable("ProgramFiles") ?? "");
        if (found != null) return found;
        p = Path.Combine(localAppData, "Python\\bin\\pythonw.exe");
        if (File.Exists(p)) return p;
        return null;
    }

    /// <summary>在给定父目录下找 Python*\pythonw.exe，或 Python*\bin\pythonw.exe。</summary>
    static string FindUnder(string parent)
    {
        try
        {
            if (!Directory.Exists(parent)) return null;
            // Folders are taken in the order the file system lists them, so with several Python*
            // folders the first listed one that holds an interpreter wins.
            foreach (string dir in Directory.GetDirectories(parent))
            {
                string name = Path.GetFileName(dir);
                if (name.StartsWith("Python", StringComparison.OrdinalIgnoreCase))
                {
                    string cand = Path.Combine(dir, "pythonw.exe");
                    if (File.Exists(cand)) return cand;

                    cand = Path.Combine(Path.Combine(dir, "bin"), "pythonw.exe");
                    if (File.Exists(cand)) return cand;
                }
            }
        }
        catch { }
        // Any error while listing folders, such as denied access, ends the search here with null.
        return null;
    }
}
