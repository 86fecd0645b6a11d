using System.Diagnostics;
using System.Security.Cryptography;

namespace PelraTia.App.Services;

/// <summary>
/// The host of the bundled engine's process. The launch contract (README, "The engine"):
/// <c>&lt;python&gt; -I -B -X utf8 &lt;engine/server.py&gt; --config &lt;engine/config.json&gt; --state-dir &lt;dir&gt;
/// --port-file &lt;file&gt; --key-file &lt;file&gt; [--mock]</c>, started in the engine's folder with its output
/// in <see cref="OutPath"/>. The engine listens on a free loopback port and writes its number to the
/// port file once it answers; every request carries the key file's key in the
/// <c>X-ZALVAREN-Style-Key</c> header, and the engine refuses one without it.
/// </summary>
public sealed class LocalServer(ServerLayout layout, bool mock, string? stateDir, string? keyPath)
{
    /// <summary>What a quit gives a file run to save before the engine is ended.</summary>
    public static TimeSpan FilesQuitGrace { get; } = TimeSpan.FromSeconds(15);
    /// <summary>What the engine is given to exit after it was told to quit (or save at once).</summary>
    public static TimeSpan QuitNowExitGrace { get; } = TimeSpan.FromSeconds(5);
    /// <summary>The screenshot pass runs the engine without its model.</summary>
    public static bool MockRequested { get; } =
        Environment.GetCommandLineArgs().Contains("--shots", StringComparer.OrdinalIgnoreCase);

    private static readonly TimeSpan PortWait = TimeSpan.FromSeconds(60);

    private readonly object _gate = new();
    private string? _key;
    private Process? _child;
    private int? _port;

    public sealed record Started(int? Port, string? FatalKey);

    public ServerLayout Layout { get; } = layout;
    public bool Mock { get; } = mock;
    public string StateDir { get; } = stateDir ?? AppPaths.ServerStateDir;
    public string KeyPath { get; } = keyPath ?? Path.Combine(stateDir ?? AppPaths.ServerStateDir, "server.key");
    public string PortFile => Path.Combine(StateDir, "server.port");
    /// <summary>The engine's own output, where its problems are told.</summary>
    public string OutPath => Path.Combine(StateDir, "server.out");

    /// <summary>Reads the key file, or makes it with a new random key; false when neither works.</summary>
    public bool EnsureKey()
    {
        try
        {
            if (File.Exists(KeyPath) && File.ReadAllText(KeyPath).Trim() is { Length: >= 32 } kept)
            {
                _key = kept;
                return true;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
            var key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            File.WriteAllText(KeyPath, key);
            _key = key;
            NativeLog.Write("server: made a new key in " + KeyPath);
            return true;
        }
        catch (Exception ex)
        {
            NativeLog.Write($"server: no key at {KeyPath} ({ex.GetType().Name}: {ex.Message})");
            return false;
        }
    }

    /// <summary>
    /// Starts the engine and waits for its port. A missing file of the layout is fatal; an engine
    /// that exits or never tells its port gives neither port nor key, and may be started again.
    /// </summary>
    public async Task<Started> StartChildAsync()
    {
        if (Layout.FirstMissing() is { } missing)
        {
            NativeLog.Write("server: not started, missing " + missing);
            return new Started(null, "status_error_model_missing");
        }
        Process child;
        try
        {
            Directory.CreateDirectory(StateDir);
            File.Delete(PortFile);
            var psi = new ProcessStartInfo(Layout.Python)
            {
                WorkingDirectory = Layout.EngineDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in new[] { "-I", "-B", "-X", "utf8", Layout.Script, "--config", Layout.Config,
                         "--state-dir", StateDir, "--port-file", PortFile, "--key-file", KeyPath })
                psi.ArgumentList.Add(a);
            if (Mock) psi.ArgumentList.Add("--mock");
            child = new Process { StartInfo = psi, EnableRaisingEvents = true };
            var output = new StreamWriter(OutPath, append: false) { AutoFlush = true };
            void Keep(object? _, DataReceivedEventArgs e)
            {
                lock (output) if (e.Data is { } line) output.WriteLine(line);
            }
            child.OutputDataReceived += Keep;
            child.ErrorDataReceived += Keep;
            child.Exited += (_, _) => { child.WaitForExit(); lock (output) output.Dispose(); };
            child.Start();
            child.BeginOutputReadLine();
            child.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            NativeLog.Write($"server: could not start {Layout.Python} ({ex.GetType().Name}: {ex.Message})");
            return new Started(null, "status_error_generic");
        }
        lock (_gate) { _child = child; _port = null; }
        NativeLog.Write($"server: started pid {child.Id}; waiting for {PortFile}");

        var until = DateTime.UtcNow + PortWait;
        while (DateTime.UtcNow < until)
        {
            if (ReadPort() is { } port)
            {
                lock (_gate) _port = port;
                NativeLog.Write($"server: pid {child.Id} answers on port {port}");
                return new Started(port, null);
            }
            if (child.HasExited)
            {
                NativeLog.Write($"server: pid {child.Id} exited ({child.ExitCode}) before telling its port; see {OutPath}");
                return new Started(null, null);
            }
            await Task.Delay(100);
        }
        NativeLog.Write($"server: pid {child.Id} told no port in {PortWait.TotalSeconds:0} s; ended");
        Kill(child);
        return new Started(null, null);
    }

    private int? ReadPort()
    {
        try
        {
            return int.TryParse(File.ReadAllText(PortFile).Trim(), out var port) && port is > 0 and < 65536 ? port : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>The engine's client: its port, with the key, sending only while the engine lives.</summary>
    public Backend? BackendForChild()
    {
        lock (_gate)
        {
            if (_child is not { } child || _port is not { } port || _key is not { } key) return null;
            return new Backend("http://127.0.0.1:" + port, key, () => IsAlive(child));
        }
    }

    public Task WaitForChildExitAsync()
    {
        lock (_gate) return _child?.WaitForExitAsync() ?? Task.CompletedTask;
    }

    public void ForgetDeadChild()
    {
        lock (_gate)
        {
            _child?.Dispose();
            _child = null;
            _port = null;
        }
    }

    /// <summary>
    /// Tells the engine to quit (at once when the session ends) and gives it the grace, else
    /// <see cref="QuitNowExitGrace"/>, to exit; then it is ended.
    /// </summary>
    public async Task StopAsync(TimeSpan? grace, bool sessionEnd)
    {
        Process? child;
        lock (_gate) child = _child;
        if (child is null || !IsAlive(child)) return;
        var backend = BackendForChild();
        try
        {
            if (backend is not null)
                NativeLog.Write($"server: quit{(sessionEnd ? " now" : "")} -> {await backend.Quit(sessionEnd)}");
        }
        catch (Exception ex)
        {
            NativeLog.Write("server: quit not taken (" + ex.GetType().Name + ")");
        }
        using var wait = new CancellationTokenSource(grace ?? QuitNowExitGrace);
        try
        {
            await child.WaitForExitAsync(wait.Token);
            NativeLog.Write("server: exited");
        }
        catch (OperationCanceledException)
        {
            NativeLog.Write("server: still running after its grace; ended");
            Kill(child);
        }
    }

    /// <summary>Tells the engine to save what it holds at once (the session is ending).</summary>
    public async Task SaveNowAsync()
    {
        if (BackendForChild() is { } backend) await backend.Quit(now: true);
    }

    private static bool IsAlive(Process child)
    {
        try { return !child.HasExited; }
        catch (InvalidOperationException) { return false; }
    }

    private static void Kill(Process child)
    {
        try { child.Kill(entireProcessTree: true); }
        catch (Exception ex) { NativeLog.Write("server: could not end it (" + ex.GetType().Name + ")"); }
    }
}
