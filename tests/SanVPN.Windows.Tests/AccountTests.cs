using static SanVPN.Windows.Tests.TestSupport;

namespace SanVPN.Windows.Tests;

[Collection(nameof(SanVpnCollection))]
public class AccountTests
{
    private readonly SanVpnApi _api = new();

    public AccountTests()
    {
        _api.Logout();
    }

    [Fact]
    public async Task RefusalsCarryTheApiMessageAndKeepNoToken()
    {
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.LoginAsync(Ivan, "wrong", CancellationToken.None));
        Assert.Equal("Неверный email или пароль", wrong.Message);
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.LoginAsync(Ivan, "", CancellationToken.None));
        Assert.Equal("Введите email и пароль", empty.Message);
        Assert.False(_api.HasToken);

        File.WriteAllText(AppPaths.TokenFile, "unknown");
        var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.MeAsync(CancellationToken.None));
        Assert.Equal("Сессия истекла, войдите снова", expired.Message);
    }

    [Fact]
    public async Task PaidAccountShowsPlanExpiryAndTrafficInGigabytes()
    {
        Api.MarkPaid(Anna, "Премиум", new DateTime(2027, 3, 1));
        await _api.LoginAsync(Anna, AnnaPassword, CancellationToken.None);

        var state = await new SanVpnApi().MeAsync(CancellationToken.None);
        Assert.True(state.IsActive);
        Assert.Equal("Премиум", state.PlanLabel);
        Assert.Equal("01.03.2027", state.ExpirationLabel);
        Assert.Equal("4,5 ГБ", state.TrafficLabel);
    }
}
