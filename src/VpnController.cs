/*
 * Writes the config to the app folder and starts sing-box.exe on it as a hidden child process. The
 * core's stdout and stderr lines go to the log file and the Log event. StartAsync treats an exit
 * within two seconds as a refused config and throws with everything the core printed, and Stop
 * kills the process and waits for it. All log lines pass through Write.
 */
using System.Diagnostics;
using System.Text;

namespace SanVPN.Windows;

// Runs the sing-box core beside SanVPN.exe with the config that the SanVPN API sends; the core sets the system proxy itself.
public sealed class VpnController : IDisposable
{
    /// <summary>
    /// Serializes appends to the log file, since output and error lines arrive on separate threads.
    /// </summary>
    private readonly object _logLock = new();
    private Process? _core;

    public event Action<string>? Log;

    /// <summary>
    /// A core that exits by itself leaves _core set, but it reads as not running.
    /// </summary>
    public bool IsRunning => _core is { HasExited: false };

    public async Task StartAsync(string config, CancellationToken ct)
    {
        Directory.CreateDirectory(AppPaths.Root);
        File.WriteAllText(AppPaths.ConfigFile, config);
        var printed = new StringBuilder();
        var core = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "sing-box.exe"), $"run -c \"{AppPaths.ConfigFile}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            }
        };
        DataReceivedEventHandler onLine = (_, e) =>
        {
            if (e.Data is not null)
            {
                // The output and error handlers can run at the same time, so the shared buffer is
                // locked.
                lock (printed)
                {
                    printed.AppendLine(e.Data);
                }
                Write(e.Data);
            }
        };
        core.OutputDataReceived += onLine;
        core.ErrorDataReceived += onLine;

        Write("Запуск sing-box");
        core.Start();
        // Reading starts right after Start, so neither pipe fills up and blocks the core.
        core.BeginOutputReadLine();
        core.BeginErrorReadLine();
        _core = core;

        // A config that the core refuses ends it at once; what it printed says why.
        if (await Task.Run(() => core.WaitForExit(2000), ct))
        {
            // The parameterless wait returns only after the redirected streams are drained, so
            // printed holds every line before it is read.
            core.WaitForExit();
            _core = null;
            Write($"sing-box завершился с кодом {core.ExitCode}");
            throw new InvalidOperationException(printed.ToString().Trim());
        }
    }

    public void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        _core!.Kill();
        _core.WaitForExit();
        _core = null;
        Write("sing-box остановлен");
    }

    public void Dispose()
    {
        Stop();
    }

    private void Write(string line)
    {
        lock (_logLock)
        {
            // Each line is prefixed with the local time in yyyy-MM-dd HH:mm:ss form.
            File.AppendAllText(AppPaths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        // Log is raised on the calling thread, which for core output is a stream-reading thread,
        // not the UI thread.
        Log?.Invoke(line);
    }
}
