/*
 * Runs the installer guard and the launcher end to end, then checks exit codes, stderr text and
 * the files left behind. Package builds a folder whose manifest hashes match what the guard
 * computes. Each test then changes one file or marker to reach a single outcome. Every test gets a
 * fresh folder in dir, which Dispose deletes recursively. The shortcuts test points HOME at that
 * folder, so mono's registry and the Desktop folder are read from there.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Xunit;

// Runs the built programs under mono as child processes, each test in its own temporary folder.
public class JobTests : IDisposable {
    /// <summary>
    /// Repo is four levels above the test output folder, and the three executable paths assume
    /// Debug net48 builds under it.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Guard = Path.Combine(Repo, "SetupGuard/bin/Debug/net48/SetupGuard.exe");
    static readonly string Launcher = Path.Combine(Repo, "brand-launcher/bin/Debug/net48/brand-launcher.exe");
    /// <summary>
    /// The stub is built under the desktop app's file name because the launcher starts that fixed
    /// name.
    /// </summary>
    static readonly string App = Path.Combine(Repo, "stubs/bin/Debug/net48/烤鱼电商工具.exe");
    readonly string dir = Directory.CreateTempSubdirectory("jobs").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    static (int Code, string Out, string Err) Run(string exe, string[] args, string? cwd = null, string? home = null) {
        // A null cwd becomes an empty string, so the child inherits the test's current directory.
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = cwd ?? "" };
        start.ArgumentList.Add(exe);
        foreach (string a in args) start.ArgumentList.Add(a);
        if (home != null) start.Environment["HOME"] = home;
        using var p = Process.Start(start)!;
        // Stderr is read asynchronously while stdout is drained. Otherwise a child that fills the
        // stderr pipe could block while the parent waits on stdout.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    static (int Code, string Out, string Err) Guarded(params string[] args) => Run(Guard, args);

    static void Write(string root, string path, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
        File.WriteAllText(Path.Combine(root, path), text);
    }

    // A small package: listed files with their SHA-256 in 文件校验.json, build.json, the mode file, and
    // the launcher both listed under resources and unlisted as the top-level executable.
    static void Package(string root, string channel = "正式发布") {
        Write(root, "a.txt", "alpha");
        Write(root, "sub/b.txt", "beta");
        Write(root, "resources/app/build.json", "{\"channel\":\"" + channel + "\"}");
        Write(root, "zendeza-install-mode.txt", "normal");
        Directory.CreateDirectory(Path.Combine(root, "resources/app/code/desktop"));
        File.Copy(Launcher, Path.Combine(root, "resources/app/code/desktop/brand-launcher.exe"));
        File.Copy(Launcher, Path.Combine(root, "lanvevia AI 电商工具.exe"));
        // Convert.ToHexStringLower gives lowercase hex without dashes, the same form as the
        // guard's Hash. The mode file stays unlisted because uninstall deletes it by name.
        var entries = new[] { "a.txt", "sub/b.txt", "resources/app/build.json", "resources/app/code/desktop/brand-launcher.exe" }
            .Select(p => "{\"path\":\"" + p + "\",\"sha256\":\"" + Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, p)))) + "\"}");
        Write(root, "文件校验.json", "{\"files\":[" + string.Join(",", entries) + "]}");
    }

    [Fact]
    public void PreflightTellsNewFromUsedFolders() {
        // The folder app does not exist yet, so the not-empty and marker checks find nothing.
        Assert.Equal(0, Guarded("preflight", Path.Combine(dir, "app")).Code);
        Write(dir, "used/x.txt", "x");
        Assert.Equal(13, Guarded("preflight", Path.Combine(dir, "used")).Code);
        Write(dir, "again/zendeza-install-mode.txt", "normal");
        // This returns 12, not 13, though the folder is not empty, because the marker check comes
        // first.
        Assert.Equal(12, Guarded("preflight", Path.Combine(dir, "again")).Code);
    }

    [Fact]
    public void StageAndCommitMoveTheCheckedPackageIntoPlace() {
        string root = Path.Combine(dir, "app"), stage = root + ".zendeza-install-1";
        Assert.Equal(0, Guarded("stage", root, stage).Code);
        Assert.Equal(root, File.ReadAllText(Path.Combine(stage, ".zendeza-stage")));
        Package(stage);
        // Root is still missing here, so commit skips deleting it and Directory.Move creates it.
        Assert.Equal(0, Guarded("commit", root, stage).Code);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(root, "a.txt")));
        Assert.False(File.Exists(Path.Combine(root, ".zendeza-stage")));
        Assert.False(Directory.Exists(stage));
    }

    [Fact]
    public void VerifyFindsAChangedFile() {
        string root = Path.Combine(dir, "app");
        Package(root);
        Assert.Equal(0, Guarded("verify", root).Code);
        Write(root, "sub/b.txt", "changed");
        var (code, _, err) = Guarded("verify", root);
        Assert.Equal(1, code);
        // Only b.txt changed, so the message names that path; a.txt before it still matches.
        Assert.Contains("文件校验失败：sub/b.txt", err);
    }

    [Fact]
    public void UninstallKeepsOnlyChangedFiles() {
        string root = Path.Combine(dir, "app");
        Package(root);
        Write(root, "sub/b.txt", "changed");
        Assert.Equal(0, Guarded("uninstall", root).Code);
        // The matching files are deleted, and so are the top-level copy of the launcher, whose
        // hash equals the listed one, the manifest and the mode file. RemoveEmptyFolders then
        // prunes the empty resources tree, leaving only the changed file and its folder.
        Assert.Equal(new[] { Path.Combine(root, "sub/b.txt") }, Directory.GetFiles(root, "*", SearchOption.AllDirectories));
        Assert.Equal(new[] { Path.Combine(root, "sub") }, Directory.GetDirectories(root, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void ShortcutsLeaveLinksOfUnlistedAppsAndOfTheTargetItself() {
        string home = Path.Combine(dir, "home"), root = Path.Combine(dir, "app"), old = Path.Combine(dir, "old");
        Write(home, "Desktop/海曜电商工具.lnk", "link");
        Write(old, "resources/app/build.json", "{\"app\":\"别的工具\"}");
        Write(root, "resources/app/build.json", "{\"app\":\"海曜电商工具\"}");
        // In the first pass the old folder names an unlisted app; in the second the old folder
        // equals root. Both return early, so the plain-text .lnk is never opened.
        foreach (string installDir in new[] { old, root }) {
            Write(home, ".mono/registry/CurrentUser/software/zendeza/values.xml",
                "<values><value name=\"InstallDir\" type=\"string\">" + installDir + "</value></values>");
            Assert.Equal(0, Run(Guard, new[] { "shortcuts", root }, home: home).Code);
            Assert.True(File.Exists(Path.Combine(home, "Desktop/海曜电商工具.lnk")));
        }
    }

    [Fact]
    public void LauncherStartsTheApplicationInItsOwnFolder() {
        string install = Path.Combine(dir, "install");
        Write(install, "resources/app/build.json", "{}");
        File.Copy(Launcher, Path.Combine(install, "brand-launcher.exe"));
        File.Copy(App, Path.Combine(install, "烤鱼电商工具.exe"));
        // The working directory is dir, not install, so the printed folder shows the launcher set
        // WorkingDirectory from its own location.
        var (code, output, _) = Run(Path.Combine(install, "brand-launcher.exe"), Array.Empty<string>(), cwd: dir);
        Assert.Equal(0, code);
        Assert.Contains("started in " + install, output);
    }

    [Fact]
    public void StepsFailWithTheirMessage() {
        // Root checks dir before dispatch, so dir must pass those checks for the unknown-action
        // message to appear.
        Assert.Equal((1, "未知操作"), Trimmed(Guarded("bogus", dir)));
        Assert.Equal((1, "参数缺失"), Trimmed(Guarded("verify")));
        string root = Path.Combine(dir, "app");
        foreach (string bad in new[] { "../a.txt", "/etc/passwd" }) {
            // The relative path fails on its .. segment and the other on being rooted. Both stop
            // in Safe before the hash "0" is compared.
            Write(root, "文件校验.json", "{\"files\":[{\"path\":\"" + bad + "\",\"sha256\":\"0\"}]}");
            Assert.Equal((1, "安装清单路径无效"), Trimmed(Guarded("verify", root)));
        }
        Directory.CreateDirectory(Path.Combine(dir, "real"));
        Directory.CreateSymbolicLink(Path.Combine(dir, "link"), Path.Combine(dir, "real"));
        Assert.Equal((1, "安装目录不能经过链接或重定向目录"), Trimmed(Guarded("preflight", Path.Combine(dir, "link/app"))));
        string stage = root + ".zendeza-install-1";
        Guarded("stage", root, stage);
        // The hashes are valid but the channel is not the release value, so commit fails in
        // Validate's channel check.
        Package(stage, "测试");
        Assert.Equal((1, "不是正式发行文件"), Trimmed(Guarded("commit", root, stage)));
        Package(root);
        Write(root, "zendeza-install-mode.txt", "other");
        Assert.Equal((1, "未识别的安装目录"), Trimmed(Guarded("uninstall", root)));
    }

    /// <summary>
    /// Trimming removes the newline that Console.Error.WriteLine adds.
    /// </summary>
    static (int, string) Trimmed((int Code, string Out, string Err) run) => (run.Code, run.Err.Trim());
}
