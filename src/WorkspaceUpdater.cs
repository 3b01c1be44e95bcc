/*
 * Installs an update by copying a fixed set of files from a staging folder into a target folder,
 * then launches the main executable there. Main checks the arguments, requires the staging folder
 * to lie under the per-user local application data updates folder, waits for the given parent
 * process to exit, and then calls Apply with the expected version. Apply checks that every file
 * exists and that the executable's file version matches, then swaps each file in. If any step
 * throws, it rolls back the files it has already replaced. Exit codes are 0 on success, 1 on
 * failure after a message box, and 2 on a wrong argument count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

static class WorkspaceUpdater
{
    /// <summary>
    /// Apply installs these files in this order, and rollback undoes them in reverse order. The
    /// last entry is the executable that Apply version-checks and Main launches.
    /// </summary>
    internal static readonly string[] Files = new[] {
        "Microsoft.Web.WebView2.Core.dll",
        "Microsoft.Web.WebView2.WinForms.dll",
        "WebView2Loader.dll",
        "ProductWorkspaceUpdater.exe",
        "产品查找工作台.exe"
    };

    [STAThread]
    static int Main(string[] args)
    {
        // The arguments are parent process id, staging folder, target folder, expected version,
        // and an optional fifth value that is forwarded as --server.
        if (args.Length != 4 && args.Length != 5) return 2;
        bool installed = false;
        try
        {
            var updateRoot = Path.GetFullPath(args[1]);
            var target = Path.GetFullPath(args[2]);
            // The trailing separator makes the prefix test reject sibling folders whose names
            // merely begin with the same text.
            var trusted = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProductWorkspace", "updates") + Path.DirectorySeparatorChar;
            if (!updateRoot.StartsWith(trusted, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新目录无效。");
            var parentId = int.Parse(args[0]);
            var executable = Path.Combine(target, "产品查找工作台.exe");
            // A process that cannot be found counts as exited. A running one must exit within 25
            // seconds, or the update aborts before any file is touched.
            using (var parent = FindParent(parentId)) if (parent != null && !System.Threading.SpinWait.SpinUntil(() => parent.HasExited, 25000)) throw new IOException("请关闭正在运行的工作台后重试。");
            Apply(updateRoot, target, new Version(args[3]));
            // This is set before the launch, so a failed start still reports the update as
            // installed.
            installed = true;
            var childArgs = args.Length == 5 ? "--server " + QuoteArgument(args[4]) : "";
            using (var process = Process.Start(new ProcessStartInfo(executable, childArgs) { WorkingDirectory = target, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Normal }))
            {
                if (process == null) throw new IOException("无法启动工作台。");
            }
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show((installed ? "已安装更新，请重新打开工作台。" : "更新未完成。") + Environment.NewLine + ex.Message, "产品查找工作台");
            return 1;
        }
    }

    static Process FindParent(int id) { try { return Process.GetProcessById(id); } catch (ArgumentException) { return null; } }

    /// <summary>
    /// Quotes the value by Windows command-line rules, doubling backslashes only before a quote or
    /// the closing quote. For example, ab\ becomes "ab\\" and a"b becomes "a\"b".
    /// </summary>
    static string QuoteArgument(string value)
    {
        var builder = new StringBuilder("\"");
        int backslashes = 0;
        foreach (var ch in value)
        {
            if (ch == '\\') { backslashes++; continue; }
            if (ch == '"') builder.Append('\\', backslashes * 2 + 1);
            else builder.Append('\\', backslashes);
            builder.Append(ch);
            backslashes = 0;
        }
        builder.Append('\\', backslashes * 2).Append('"');
        return builder.ToString();
    }

    internal static void Apply(string source, string target, Version version)
    {
        foreach (var file in Files)
        {
            if (!File.Exists(Path.Combine(source, file))) throw new FileNotFoundException("缺少更新文件 " + file);
        }
        var actual = FileVersionInfo.GetVersionInfo(Path.Combine(source, "产品查找工作台.exe")).FileVersion;
        if (new Version(actual) != version) throw new InvalidDataException("待安装客户端版本不一致。");
        // A fresh suffix keeps the pending and backup names from colliding with files left over
        // from earlier runs.
        var suffix = "." + Guid.NewGuid().ToString("N");
        var applied = new List<string>();
        try
        {
            foreach (var file in Files)
            {
                var destination = Path.Combine(target, file);
                var pending = destination + suffix + ".new";
                File.Copy(Path.Combine(source, file), pending);
                try
                {
                    // File.Replace keeps the old file as a .bak for rollback. A destination that
                    // did not exist is moved into place and so has no backup.
                    if (File.Exists(destination)) File.Replace(pending, destination, destination + suffix + ".bak");
                    else File.Move(pending, destination);
                    applied.Add(destination);
                }
                finally { if (File.Exists(pending)) File.Delete(pending); }
            }
        }
        catch
        {
            // Files that have a backup get it restored, and newly created files are deleted. The
            // original exception is then rethrown.
            applied.Reverse();
            foreach (var destination in applied)
            {
                var backup = destination + suffix + ".bak";
                if (File.Exists(backup)) File.Replace(backup, destination, null); else if (File.Exists(destination)) File.Delete(destination);
            }
            throw;
        }
        // Backups are removed only after every file is applied. A failed delete is ignored, so a
        // leftover .bak cannot fail the install.
        foreach (var destination in applied)
        {
            var backup = destination + suffix + ".bak";
            try { File.Delete(backup); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
