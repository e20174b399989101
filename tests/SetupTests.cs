/*
 * Tests the installer by starting setup.exe under mono with HOME set to a fresh temporary folder
 * and pressing Return through its dialogs. Each test then checks the game file under .local/share,
 * any .new or .backup files beside it, and what the started game printed. Changed writes a copy of
 * setup with one bit flipped, and PlaceEarlierGame puts a fake earlier install in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// Runs setup.exe under mono as its users do, one at a time on the test run's display.
public sealed class SetupTests : IDisposable {
    /// <summary>
    /// Four levels up from the test output folder; Setup and Payload are found relative to it.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Setup = Path.Combine(Root, "src/bin/Debug/net48/setup.exe");
    static readonly byte[] Payload = File.ReadAllBytes(Path.Combine(Root, "stubs/NeonFuryFPGA.exe"));
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    string Game => Path.Combine(home, ".local/share/NeonFuryFPGA/NeonFuryFPGA.exe");

    public void Dispose() => Directory.Delete(home, true);

    // Answers each message box with Return until setup closes; returns what setup printed.
    string Run(string setup) {
        var start = new ProcessStartInfo("mono", $"\"{setup}\"") { WorkingDirectory = home, RedirectStandardOutput = true };
        start.Environment["HOME"] = home;
        using var process = Process.Start(start)!;
        // Reading starts before the wait loop, so a full output pipe cannot stall setup.
        var output = process.StandardOutput.ReadToEndAsync();
        bool closed = false;
        // Up to 120 waits of 500 ms, about a minute; after each wait that ends with setup still
        // open, xdotool sends one Return key.
        for (int i = 0; i < 120 && !(closed = process.WaitForExit(500)); i++) Process.Start("xdotool", "key Return")!.WaitForExit();
        if (!closed) process.Kill();
        Assert.True(closed, "setup did not close");
        return output.Result;
    }

    // A copy of setup.exe with one byte changed where the given bytes first stand.
    string Changed(byte[] find, int offset) {
        var bytes = File.ReadAllBytes(Setup);
        // XOR with 1 flips only the lowest bit. With Payload.Length / 2 as the offset, the flipped
        // byte lies in the middle of the embedded payload.
        bytes[bytes.AsSpan().IndexOf(find) + offset] ^= 1;
        string path = Path.Combine(home, "changed.exe");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    void PlaceEarlierGame() {
        Directory.CreateDirectory(Path.GetDirectoryName(Game)!);
        File.WriteAllText(Game, "earlier game");
    }

    [Fact]
    public void FirstInstallCopiesThePayloadAndStartsIt() {
        string output = Run(Setup);
        Assert.Equal(Payload, File.ReadAllBytes(Game));
        Assert.False(File.Exists(Game + ".new"));
        Assert.Contains("started in " + Path.GetDirectoryName(Game), output);
    }

    [Fact]
    public void UpdateKeepsTheEarlierGameAsBackup() {
        PlaceEarlierGame();
        Run(Setup);
        Assert.Equal("earlier game", File.ReadAllText(Game + ".backup"));
        Assert.Equal(Payload, File.ReadAllBytes(Game));
    }

    [Fact]
    public void DamagedPayloadInstallsNothing() {
        PlaceEarlierGame();
        string output = Run(Changed(Payload, Payload.Length / 2));
        Assert.Equal("earlier game", File.ReadAllText(Game));
        Assert.False(File.Exists(Game + ".new"));
        Assert.False(File.Exists(Game + ".backup"));
        Assert.DoesNotContain("started in", output);
    }

    [Fact]
    public void MissingPayloadInstallsNothing() {
        // Offset 13 is the second "P", which the flip turns into "Q", so the name no longer
        // matches.
        string output = Run(Changed(Encoding.UTF8.GetBytes("NeonFuryFPGA.Payload"), 13));
        Assert.False(File.Exists(Game));
        Assert.False(File.Exists(Game + ".new"));
        Assert.DoesNotContain("started in", output);
    }
}
