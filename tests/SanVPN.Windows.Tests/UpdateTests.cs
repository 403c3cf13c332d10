using static SanVPN.Windows.Tests.TestSupport;

namespace SanVPN.Windows.Tests;

[Collection(nameof(SanVpnCollection))]
public class UpdateTests : IDisposable
{
    private readonly string _installedMark = Path.Combine(AppContext.BaseDirectory, "unins000.exe");

    public void Dispose()
    {
        File.Delete(_installedMark);
        foreach (var file in Directory.GetFiles(Api.Releases))
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task CheckTellsUpToDatePortableAndFailed()
    {
        var updates = new UpdaterService();
        Assert.Equal(UpdateCheckStatus.UpToDate, (await updates.CheckAsync(CancellationToken.None)).Status);

        File.WriteAllText(Path.Combine(Api.Releases, "SanVPN-Setup-1.0.0.exe"), "same");
        Assert.Equal(UpdateCheckStatus.UpToDate, (await updates.CheckAsync(CancellationToken.None)).Status);

        File.WriteAllText(Path.Combine(Api.Releases, "SanVPN-Setup-1.9.0.exe"), "older");
        File.WriteAllText(Path.Combine(Api.Releases, "SanVPN-Setup-1.10.0.exe"), "newer");
        var portable = await updates.CheckAsync(CancellationToken.None);
        Assert.Equal(UpdateCheckStatus.PortableRun, portable.Status);
        Assert.Contains("1.10.0", portable.Message);
        Assert.False(updates.HasPendingUpdate);

        Api.Dispose();
        try
        {
            Assert.Equal(UpdateCheckStatus.Failed, (await updates.CheckAsync(CancellationToken.None)).Status);
        }
        finally
        {
            StartApi();
        }
    }

    [Fact]
    public async Task InstalledCopyDownloadsSetupAndStartsIt()
    {
        File.WriteAllText(_installedMark, "");
        var setup = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "sing-box.exe"));
        File.WriteAllBytes(Path.Combine(Api.Releases, "SanVPN-Setup-1.2.0.exe"), setup);
        var updates = new UpdaterService();

        var result = await updates.CheckAsync(CancellationToken.None);
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.True(updates.HasPendingUpdate);

        var percents = new List<int>();
        await updates.DownloadAndRestartAsync(new SyncProgress(percents), CancellationToken.None);
        Assert.Equal(100, percents.Last());
        Assert.Equal(setup, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "SanVPN-Setup-1.2.0.exe")));
    }

    private sealed class SyncProgress(List<int> percents) : IProgress<int>
    {
        public void Report(int value) => percents.Add(value);
    }
}
