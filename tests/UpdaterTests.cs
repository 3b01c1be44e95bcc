/*
 * Runs the updater executable under mono, and calls its Apply method directly, against a temporary
 * data home to check both paths. Each test instance gets its own folder with an install directory
 * whose first file reads "old". Update builds the version folder, Run launches the process and
 * answers its prompts, and Installed lists what ended up installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class UpdaterTests
{
    static readonly string[] Files = WorkspaceUpdater.Files;
    /// <summary>
    /// A fresh folder for each test instance; Run passes it to the updater as XDG_DATA_HOME.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string install;

    public UpdaterTests() { install = Directory.CreateDirectory(Path.Combine(data, "install")).FullName; File.WriteAllText(Path.Combine(install, Files[0]), "old"); }

    // Lays out an update folder holding the five files: the built updater, the stand-in at 2.0.0.0 and placeholders.
    string Update(string folder = "updates")
    {
        var update = Directory.CreateDirectory(Path.Combine(data, "ProductWorkspace", folder, "2.0.0.0")).FullName;
        foreach (var file in Files)
        {
            var built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            // Uses the real build output where it exists, so the installed updater can run;
            // otherwise it writes the file's own name as its content.
            if (File.Exists(built)) File.Copy(built, Path.Combine(update, file)); else File.WriteAllText(Path.Combine(update, file), file);
        }
        return update;
    }

    // Starts the updater as the workbench does and answers its message box with Return until it exits.
    int Run(params string[] args)
    {
        // Every argument is wrapped in single quotes for mono's command line.
        var start = new ProcessStartInfo("mono", "'" + string.Join("' '", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProductWorkspaceUpdater.exe") }.Concat(args)) + "'") { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        using (var updater = Process.Start(start))
        {
            // Presses Return every half second for at most 120 rounds, about a minute, then kills
            // the updater.
            for (int i = 0; i < 120 && !updater.WaitForExit(500); i++) Process.Start("xdotool", "key Return").WaitForExit();
            if (!updater.HasExited) updater.Kill();
            return updater.ExitCode;
        }
    }

    string[] Installed() => Directory.GetFileSystemEntries(install).Select(Path.GetFileName).OrderBy(n => n).ToArray();

    [Theory, InlineData("0"), InlineData("2")]
    public void InstallsAndRestartsOnceTheWorkbenchHasExited(string lives)
    {
        var update = Update();
        // With "0" the process has already exited before the updater starts; with "2" the updater
        // must wait for it.
        var workbench = Process.Start("sleep", lives);
        if (lives == "0") workbench.WaitForExit();
        // The space, double quote and backslash check that the address reaches the restarted
        // program unchanged.
        const string server = "http://localhost:8080/a b\"c\\";
        Assert.Equal(0, Run(workbench.Id.ToString(), update, install, "2.0.0.0", server));
        Assert.True(workbench.HasExited);
        var started = Path.Combine(install, "started.txt");
        // Polls for up to ten seconds; the extra 200 ms gives the writer time to finish.
        for (int i = 0; i < 100 && !File.Exists(started); i++) System.Threading.Thread.Sleep(100);
        System.Threading.Thread.Sleep(200);
        Assert.Equal(new[] { "--server", server }, File.ReadAllLines(started));
        Assert.Equal(Files.Concat(new[] { "started.txt" }).OrderBy(n => n), Installed());
        foreach (var file in Files) Assert.Equal(File.ReadAllBytes(Path.Combine(update, file)), File.ReadAllBytes(Path.Combine(install, file)));
    }

    [Fact]
    public void MainRefusesWrongArgumentsAndUntrustedFolders()
    {
        var before = Installed();
        // Four arguments, without the version, yield exit code 2.
        Assert.Equal(2, Run("0", Update(), install));
        // A folder named other than "updates" is refused with exit code 1.
        Assert.Equal(1, Run("0", Update("updates2"), install, "2.0.0.0"));
        Assert.Equal(before, Installed());
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, Files[0])));
    }

    [Fact]
    public void ApplyRefusesAMissingFileOrAnotherVersion()
    {
        var update = Update();
        var before = Installed();
        Assert.Throws<InvalidDataException>(() => WorkspaceUpdater.Apply(update, install, new Version(1, 0)));
        File.Delete(Path.Combine(update, Files[2]));
        Assert.Throws<FileNotFoundException>(() => WorkspaceUpdater.Apply(update, install, new Version(2, 0, 0, 0)));
        Assert.Equal(before, Installed());
    }

    [Fact]
    public void ApplyRollsBackAFailureMidway()
    {
        // A directory occupying the last file's name makes the copy fail partway, so rollback must
        // restore the first file.
        Directory.CreateDirectory(Path.Combine(install, Files[4]));
        var before = Installed();
        Assert.ThrowsAny<IOException>(() => WorkspaceUpdater.Apply(Update(), install, new Version(2, 0, 0, 0)));
        Assert.Equal(before, Installed());
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, Files[0])));
    }
}
