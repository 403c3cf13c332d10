using System.Diagnostics;
using System.Reflection;
using static SanVPN.Windows.Tests.TestSupport;

namespace SanVPN.Windows.Tests;

[Collection(nameof(SanVpnCollection))]
public class VpnTests
{
    [Fact]
    public async Task PaidAccountRunsTheCoreUntilStopped()
    {
        Api.MarkPaid(Anna, "Премиум", DateTime.Today.AddDays(30));
        var state = await new SanVpnApi().LoginAsync(Anna, AnnaPassword, CancellationToken.None);
        using var vpn = new VpnController();
        var lines = new List<string>();
        vpn.Log += line => { lock (lines) lines.Add(line); };

        await vpn.StartAsync(state.SingBoxConfig, CancellationToken.None);
        var core = (Process)typeof(VpnController).GetField("_core", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vpn);
        Assert.True(vpn.IsRunning);
        lock (lines)
        {
            Assert.Contains("INFO inbound/mixed[mixed-in]: tcp server started at 127.0.0.1:2080", lines);
            Assert.Contains("INFO outbound/vless[proxy]: server fi1.sanvpn.example:443", lines);
        }
        Assert.Contains("fi1.sanvpn.example:443", File.ReadAllText(AppPaths.LogFile));

        vpn.Stop();
        Assert.False(vpn.IsRunning);
        Assert.True(core.HasExited);
        Assert.EndsWith("sing-box остановлен", lines.Last());
    }

    [Fact]
    public async Task ConfigWithoutInboundIsRefusedWithTheCoreMessage()
    {
        using var vpn = new VpnController();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => vpn.StartAsync("{ \"outbounds\": [] }", CancellationToken.None));
        Assert.Contains("missing inbound", error.Message);
        Assert.False(vpn.IsRunning);
    }
}
