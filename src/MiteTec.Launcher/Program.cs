/*
 * Runs as a single-instance launcher that takes a named mutex, sets up a size-rotated log and
 * writes the server profile. It then reuses a bridge already listening on loopback port 14445 or
 * starts one hidden with its output piped to the log. Once the bridge accepts a connection, within
 * 15 seconds, it starts the game and waits for it to exit. A bridge started here is stopped at the
 * end and a reused one is left running. Failures show an error box and return 1.
 */
using System.Diagnostics;
using System.Net.Sockets;
using MiteTec.Launcher;

static class Program
{
    private static readonly object LogLock = new();
    private static string logPath = "";

    [STAThread]
    private static int Main()
    {
        using var mutex = new Mutex(false, "Local\\MiteTec.DragonBoy.Launcher.v3");
        bool owns;
        // WaitOne(0) tries without blocking. A mutex abandoned by a crashed earlier instance still
        // grants ownership, so that case counts as owning.
        try { owns = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owns = true; }
        if (!owns)
        {
            Native.MessageBoxW(0, "Trò chơi đang chạy.", "DragonBoy", 0x40);
            return 0;
        }
        Process? bridge = null;
        Process? game = null;
        try
        {
            var logDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MiteTec","logs");
            Directory.CreateDirectory(logDir);
            logPath=Path.Combine(logDir,"pc-launcher.log");
            // Logs over 4 MiB are moved to .previous, replacing any older copy, so at most two log
            // files exist.
            if(File.Exists(logPath)&&new FileInfo(logPath).Length>4L*1024*1024)
                File.Move(logPath,logPath+".previous",true);
            Log($"launcher started PID={Environment.ProcessId} version={typeof(Program).Assembly.GetName().Version}");
            string directory=AppContext.BaseDirectory,
            bridgeExe=Path.Combine(directory,"runtime","MiteTec-WSS-Bridge.exe"),
            gameDir=Path.Combine(directory,"GameCore"),
            gameExe=Path.Combine(gameDir,"DragonBoy.exe");
            if(!File.Exists(bridgeExe)||!File.Exists(gameExe)||!Directory.Exists(Path.Combine(gameDir,"DragonBoy_Data")))
                throw new FileNotFoundException("Release is incomplete.");
            // LocalLow is reached as the sibling of LocalAppData, and the full path is normalized
            // to remove the "..".
            var saveRoot=Path.GetFullPath(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),"..","LocalLow","DefaultCompany","DragonBoy"));
            ServerConfig.Initialize(saveRoot);
            Log("server configuration initialized 127.0.0.1:14445");
            // FindBridge throws if anything other than this bridge executable holds the port, so a
            // foreign listener ends the launch with the error box.
            int? reusablePid=FindBridge(bridgeExe);
            if(reusablePid is null)
            {
                var info=new ProcessStartInfo(bridgeExe)
                {WorkingDirectory=Path.GetDirectoryName(bridgeExe)!,UseShellExecute=false,CreateNoWindow=true,
                    WindowStyle=ProcessWindowStyle.Hidden,
                    RedirectStandardOutput=true,RedirectStandardError=true};
                bridge=new Process{StartInfo=info};
                bridge.OutputDataReceived+=(_,e)=>{if(e.Data is not null)Log("bridge "+e.Data);};
                bridge.ErrorDataReceived+=(_,e)=>{if(e.Data is not null)Log("bridge error "+e.Data);};
                if(!bridge.Start()) throw new IOException("Bridge did not start.");
                // The asynchronous reads must begin after Start, and they keep both redirected
                // pipes drained while the bridge runs.
                bridge.BeginOutputReadLine(); bridge.BeginErrorReadLine();
                Log($"bridge started hidden PID={bridge.Id}");
            }
            else Log($"bridge reused PID={reusablePid}; not owned by launcher");
            var timer=Stopwatch.StartNew();
            bool ready=false;
            while(timer.Elapsed<TimeSpan.FromSeconds(15))
            {
                // Early exit is watched only for a bridge started here; a reused bridge leaves
                // bridge null.
                if(bridge?.HasExited==true) throw new IOException("Bridge exited before ready.");
                int? listenerPid=FindBridge(bridgeExe);
                // An owned bridge must be the listener itself, while in reuse mode any verified
                // listener is accepted.
                if(listenerPid is not null&&(bridge is null||listenerPid==bridge.Id))
                {
                    using var check=new TcpClient();
                    using var timeout=new CancellationTokenSource(500);
                    // Each probe waits at most 500 ms. Refused or timed-out connects are
                    // swallowed, and the loop retries after 100 ms until 15 seconds pass.
                    try{check.ConnectAsync(System.Net.IPAddress.Loopback,14445,
                        timeout.Token).AsTask().GetAwaiter().GetResult();ready=true;}
                    catch(Exception ex)when(ex is SocketException or OperationCanceledException){}
                    if(ready){Log($"local listener ready 127.0.0.1:14445 PID={listenerPid}");break;}
                }
                Thread.Sleep(100);
            }
            if(!ready) throw new TimeoutException("Bridge readiness timed out.");
            game=Process.Start(new ProcessStartInfo(gameExe){WorkingDirectory=gameDir,UseShellExecute=false})
                ??throw new IOException("Game did not start.");
            Log($"game started PID={game.Id}");
            game.WaitForExit();
            Log($"game exit PID={game.Id} code={game.ExitCode}");
            return 0;
        }
        catch(Exception exception)
        {
            Log($"launcher failed type={exception.GetType().Name}");
            Native.MessageBoxW(0,"Không thể kết nối máy chủ trò chơi.\nVui lòng kiểm tra kết nối Internet và thử lại.",
                "DragonBoy",0x10);
            return 1;
        }
        finally
        {
            if(bridge is not null)
            {
                try
                {
                    // The bridge gets 500 ms to exit on its own before it is killed, and the
                    // second wait makes sure it is gone before disposal.
                    if(!bridge.WaitForExit(500)){bridge.Kill();bridge.WaitForExit();}
                    Log($"bridge cleanup owned PID={bridge.Id}");
                }
                catch(Exception exception){Log("bridge cleanup failed type="+exception.GetType().Name);}
                bridge.Dispose();
            }
            else Log("bridge cleanup skipped: no owned bridge");
            game?.Dispose();
            Log("launcher exit");
            // Release happens on the same thread that acquired the mutex, after all cleanup
            // logging.
            mutex.ReleaseMutex();
        }
    }
    private static int? FindBridge(string expected)
    {
        // Returns null when nothing listens. Otherwise every listener must be on loopback and run
        // the expected executable, and the first one's PID is returned.
        var listeners=Native.Listeners(14445);
        if(listeners.Count==0)return null;
        foreach(var item in listeners)
        {
            using var process=Process.GetProcessById(item.Pid);
            if(!item.Address.Equals(System.Net.IPAddress.Loopback)||
                !string.Equals(process.MainModule?.FileName,expected,StringComparison.OrdinalIgnoreCase))
                throw new IOException("Local port belongs to a different program.");
        }
        return listeners[0].Pid;
    }
    private static void Log(string message)
    {
        // Messages before logPath is set are dropped. The lock serializes bridge output callbacks,
        // which arrive on other threads, with the main thread. File errors are ignored so logging
        // cannot stop the launcher.
        if(logPath.Length==0)return;
        lock(LogLock)
        {
            try{File.AppendAllText(logPath,$"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");}
            catch(IOException){}
            catch(UnauthorizedAccessException){}
        }
    }
}
