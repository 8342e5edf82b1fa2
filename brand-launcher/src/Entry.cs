/*
 * Starts an executable sitting beside this launcher, but only when resources\app\build.json exists
 * in the same folder; a missing file or a failed start is shown as an error message box.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;

internal class Entry {
    [STAThread]
    private static void Main() {
        try {
            // Paths come from the launcher's own location, not the current directory.
            string baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string target = Path.Combine(baseDirectory, "烤鱼电商工具.exe");
            if (!File.Exists(Path.Combine(baseDirectory, "resources", "app", "build.json"))) {
                throw new Exception("请将入口保留在海耀软件安装文件夹内。");
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(target);
            startInfo.WorkingDirectory = baseDirectory;
            startInfo.UseShellExecute = true;
            // Nothing waits on the started process, so the launcher exits right after.
            Process.Start(startInfo);
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "海耀启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
