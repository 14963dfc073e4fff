/*
 * Runs the released launcher with HOME in a temporary folder and checks its exit code, its output,
 * the files in the save folder and its log. Each test instance gets its own home, which Dispose
 * removes, and takes the shared release and relay URL from Stand. The shared collection name stops
 * these tests and the relay tests from running at the same time on port 14445.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace MiteTec.Tests;

/// <summary>Runs the launcher of a release laid out by stubs/release.sh, with HOME in a fresh folder.</summary>
[Collection("port 14445")]
public class LauncherTests(Stand stand) : IDisposable {
    private readonly string home = Directory.CreateTempSubdirectory("mitetec-home").FullName;

    private string LogPath => Path.Combine(home, ".local", "share", "MiteTec", "logs", "pc-launcher.log");
    private string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

    [Fact]
    public void A_normal_start_writes_the_server_files_and_runs_the_game_through_an_owned_relay() {
        using Run launcher = Launcher("hello through the relay\n");
        Assert.Equal(0, launcher.Exit());
        Assert.Contains("hello through the relay", launcher.Output);
        // A two-byte big-endian length, 31, comes before the text: 9 bytes of name, 9 of address,
        // 5 of port, 5 of tail and 3 colons. The game stub reads exactly that count and splits it
        // on the colons.
        Assert.Equal([0, 31, .. "DragonBoy:127.0.0.1:14445:0,0,0"u8], File.ReadAllBytes(Save("NRO_CUSTOM_SERVER")));
        // Only the shape is checked: a zero byte, one character, then uppercase hex pairs joined
        // by dashes.
        Assert.Matches("^\0.([0-9A-F]{2}-)+[0-9A-F]{2}$", File.ReadAllText(Save("NRlink2")));
        string log = Log;
        foreach (string step in new[] { "server configuration initialized", "local listener ready", "game started",
            "RELAY KEY", "game exit", "bridge cleanup owned", "launcher exit" })
            Assert.Contains(step, log);
        string relay = Regex.Match(log, "bridge started hidden PID=(\\d+)").Groups[1].Value;
        // If no PID was logged, the group is empty and /proc/ itself exists, so the check fails
        // instead of passing.
        Assert.False(Directory.Exists($"/proc/{relay}"), "the owned relay is stopped");
    }

    [Fact]
    public void A_second_launcher_leaves_the_first_running() {
        using Run first = Launcher(null);
        // No input was written and standard input stays open, so the game stub keeps waiting on
        // its read and the first launcher stays up.
        Run.Until(() => Log.Contains("game started"), "the first game");
        using (Run second = Launcher("")) {
            Assert.Equal(0, second.Exit());
            Assert.Contains("Trò chơi đang chạy.", second.Output);
        }
        Assert.False(first.Process.HasExited);
        first.Process.StandardInput.Close();
        Assert.Equal(0, first.Exit());
    }

    [Fact]
    public void A_relay_of_the_same_release_is_reused_and_left_running() {
        using Run relay = new(Path.Combine(stand.Release, "runtime", "MiteTec-WSS-Bridge.exe"), new() { ["MITETEC_RELAY"] = stand.Url });
        relay.WaitFor("LISTEN");
        using Run launcher = Launcher("reused\n");
        Assert.Equal(0, launcher.Exit());
        Assert.Contains("reused", launcher.Output);
        Assert.Contains($"bridge reused PID={relay.Process.Id}; not owned by launcher", Log);
        Assert.Contains("bridge cleanup skipped: no owned bridge", Log);
        Assert.False(relay.Process.HasExited);
    }

    [Fact]
    public void Another_program_on_the_port_stops_the_launch() {
        using TcpListener foreign = new(IPAddress.Loopback, 14445);
        foreign.Start();
        using Run launcher = Launcher("");
        Assert.Equal(1, launcher.Exit());
        Assert.Contains("Không thể kết nối máy chủ trò chơi.", launcher.Output);
        Assert.Contains("launcher failed type=IOException", Log);
        Assert.DoesNotContain("bridge started", Log);
        Assert.DoesNotContain("game started", Log);
    }

    [Fact]
    public void An_incomplete_release_stops_the_launch() {
        string game = Path.Combine(stand.Release, "GameCore", "DragonBoy.exe");
        // Every test in the collection shares the release, so the finally block moves the file
        // back even when an assertion fails.
        File.Move(game, game + ".away");
        try {
            using Run launcher = Launcher("");
            Assert.Equal(1, launcher.Exit());
            Assert.Contains("Không thể kết nối máy chủ trò chơi.", launcher.Output);
            Assert.Contains("launcher failed type=FileNotFoundException", Log);
        } finally { File.Move(game + ".away", game); }
    }

    [Fact]
    public void A_differing_file_is_backed_up_once_an_unchanged_one_is_kept_and_a_large_log_moves() {
        Directory.CreateDirectory(Save(""));
        File.WriteAllText(Save("NRO_CUSTOM_SERVER"), "old");
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        // One byte past 4 MiB (4194305 bytes) makes the launcher move the old log to .previous
        // before it writes.
        File.WriteAllBytes(LogPath, new byte[4 * 1024 * 1024 + 1]);
        using (Run first = Launcher("")) Assert.Equal(0, first.Exit());
        Assert.Equal(4 * 1024 * 1024 + 1, new FileInfo(LogPath + ".previous").Length);
        Assert.StartsWith(DateTime.Now.Year.ToString(), Log);
        File.WriteAllText(Save("NRO_CUSTOM_SERVER"), "other");
        DateTime stamp = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // If this old timestamp survives the second run, NRlink2 was left untouched because its
        // content already matched.
        File.SetLastWriteTimeUtc(Save("NRlink2"), stamp);
        using (Run second = Launcher("")) Assert.Equal(0, second.Exit());
        // The backup still holds "old", not "other", so a later run does not overwrite an existing
        // backup.
        Assert.Equal("old", File.ReadAllText(Save("NRO_CUSTOM_SERVER.before-mitetec")));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(Save("NRlink2")));
        Assert.False(File.Exists(Save("NRlink2.before-mitetec")));
    }

    public void Dispose() => Directory.Delete(home, true);

    /// <summary>
    /// Mirrors the game's save root: LocalApplicationData under this HOME, one folder up, then
    /// LocalLow.
    /// </summary>
    private string Save(string name) => Path.Combine(home, ".local", "LocalLow", "DefaultCompany", "DragonBoy", name);

    /// <summary>Starts the launcher; the input, when given, is the game's whole standard input.</summary>
    private Run Launcher(string? input) {
        // LocalApplicationData resolves to "" until the folder exists.
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Run launcher = new(Path.Combine(stand.Release, "MiteTec.Launcher"), new() { ["HOME"] = home, ["MITETEC_RELAY"] = stand.Url });
        if (input is not null) {
            // The whole input is written and the stream closed, so the game sees end of input
            // after the last line and exits.
            launcher.Process.StandardInput.Write(input);
            launcher.Process.StandardInput.Close();
        }
        return launcher;
    }
}
