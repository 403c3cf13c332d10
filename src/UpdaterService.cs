/*
 * Checks the API's Windows update feed against the assembly version and, for an installed copy,
 * downloads Setup.exe and runs it silently before exiting the app. CheckAsync must run first,
 * because it sets the setup URL that HasPendingUpdate reports and DownloadAndRestartAsync uses.
 * Each check clears that URL, so a download is possible only after a check that returns
 * UpdateAvailable.
 */
using System.Diagnostics;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace SanVPN.Windows;

public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    PortableRun,
    Failed
}

public sealed record UpdateCheckResult(UpdateCheckStatus Status, string Message);

// Updates come as Setup.exe from the feed of the SanVPN API. Setup.exe puts its uninstaller beside SanVPN.exe:
// a copy without it runs from a build folder and cannot update itself.
public sealed class UpdaterService
{
    private const string SilentInstall = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
    private Uri? _setupUrl;

    public string CurrentVersion { get; } = typeof(UpdaterService).Assembly.GetName().Version.ToString(3);

    public bool HasPendingUpdate => _setupUrl is not null;

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        _setupUrl = null;
        JObject feed;
        try
        {
            using var response = await SanVpnApi.Http.GetAsync("api/updates/windows", ct);
            response.EnsureSuccessStatusCode();
            feed = JObject.Parse(await response.Content.ReadAsStringAsync());
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, "Проверка обновлений не удалась");
        }

        var latest = (string?)feed["version"];
        // Versions compare part by part, so 1.10.0 is newer than 1.9.5. A feed without a version
        // counts as up to date.
        if (latest is null || new Version(latest) <= new Version(CurrentVersion))
        {
            return new UpdateCheckResult(UpdateCheckStatus.UpToDate, "Установлена последняя версия");
        }
        // Without the uninstaller, the newer version is only reported and no URL is kept.
        if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe")))
        {
            return new UpdateCheckResult(UpdateCheckStatus.PortableRun, $"Версия {latest} — через Setup.exe");
        }

        // A relative url in the feed resolves against the API base address, and an absolute one
        // replaces it.
        _setupUrl = new Uri(SanVpnApi.Http.BaseAddress, (string?)feed["url"]);
        return new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, $"Доступна версия {latest}");
    }

    public async Task DownloadAndRestartAsync(IProgress<int> progress, CancellationToken ct)
    {
        // The installer is saved in the temp folder under the file name from the URL path,
        // replacing any earlier download with the same name.
        var setup = Path.Combine(Path.GetTempPath(), Path.GetFileName(_setupUrl!.LocalPath));
        using (var response = await SanVpnApi.Http.GetAsync(_setupUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            using var source = await response.Content.ReadAsStreamAsync();
            using var target = File.Create(setup);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            progress.Report(0);
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                await target.WriteAsync(buffer, 0, read, ct);
                done += read;
                // Without a Content-Length, only 0 and the final 100 are reported. Otherwise,
                // 40960 of 163840 bytes reports 25.
                if (total > 0)
                {
                    progress.Report((int)(done * 100 / total));
                }
            }
            progress.Report(100);
        }

        // The using block has closed the file by now, so Setup.exe can open it; the app then
        // exits.
        Process.Start(setup, SilentInstall);
        Application.Exit();
    }
}
