using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace MiteTec.Tests;

/// <summary>A started program whose standard output and error are collected.</summary>
public sealed class Run : IDisposable {
    /// <summary>
    /// Output and error events arrive on other threads, so all access to this text goes through the
    /// lock.
    /// </summary>
    private readonly StringBuilder text = new();
    public Process Process { get; }

    public Run(string file, Dictionary<string, string> environment, params string[] arguments) {
        ProcessStartInfo info = new(file, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Without XDG_DATA_HOME, LocalApplicationData is derived from the HOME passed in.
        info.Environment.Remove("XDG_DATA_HOME");
        foreach ((string name, string value) in environment) info.Environment[name] = value;
        Process = Process.Start(info)!;
        Process.OutputDataReceived += (_, e) => Add(e.Data);
        Process.ErrorDataReceived += (_, e) => Add(e.Data);
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public string Output { get { lock (text) return text.ToString(); } }

    public static void Until(Func<bool> condition, string what) {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition()) {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), $"waited for {what}");
            Thread.Sleep(50);
        }
    }

    public void WaitFor(string part) => Until(() => Output.Contains(part), part);

    public int Exit() {
        Assert.True(Process.WaitForExit(20000), "the program did not exit");
        // The timed wait can return before the redirected output is drained, and the parameterless
        // wait also waits for that.
        Process.WaitForExit();
        return Process.ExitCode;
    }

    public void Dispose() {
        // Kills the whole process tree, so a game or bridge started by the launcher goes with it.
        if (!Process.HasExited) { Process.Kill(true); Process.WaitForExit(); }
        Process.Dispose();
    }

    /// <summary>
    /// A null line marks the end of a stream.
    /// </summary>
    private void Add(string? line) { if (line is not null) lock (text) text.AppendLine(line); }
}

/// <summary>The relay server stand-in, and a release laid out by stubs/release.sh when first asked for.</summary>
[CollectionDefinition("port 14445")]
public sealed class Stand : IDisposable, ICollectionFixture<Stand> {
    public static readonly string Bin = AppContext.BaseDirectory;
    private readonly Run server;
    private readonly Lazy<string> release = new(LayOutRelease);

    public Stand() {
        int port = FreePort();
        server = new Run(Path.Combine(Bin, "relay"), [], "--urls", $"http://127.0.0.1:{port}");
        // Waits for ASP.NET Core's startup line before handing out the URL.
        server.WaitFor("Now listening");
        Url = $"ws://127.0.0.1:{port}/ws";
    }

    public string Url { get; }
    public string Release => release.Value;

    public static int FreePort() {
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose() {
        server.Dispose();
        if (release.IsValueCreated) Directory.Delete(release.Value, true);
    }

    private static string LayOutRelease() {
        // Walks up from the build output to the folder that holds the solution file.
        string root = Bin;
        while (!File.Exists(Path.Combine(root, "MiteTec.slnx"))) root = Path.GetDirectoryName(root)!;
        string directory = Directory.CreateTempSubdirectory("mitetec-release").FullName;
        using Run script = new("bash", [], Path.Combine(root, "stubs", "release.sh"), directory);
        Assert.True(script.Exit() == 0, script.Output);
        return directory;
    }
}
