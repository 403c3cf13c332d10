using static SanVPN.Windows.Tests.TestSupport;

namespace SanVPN.Windows.Tests;

[Collection(nameof(SanVpnCollection))]
public class WindowTests
{
    public WindowTests()
    {
        new SanVpnApi().Logout();
    }

    [Fact]
    public void OpensOnTheLoginCard()
    {
        OnUiThread(() =>
        {
            using var form = Open("Войти");
            Assert.True(Shows(form, "Вход"));
            Assert.True(Shows(form, "Email"));
            Assert.True(Shows(form, "Пароль"));
            Assert.True(Shows(form, "Версия 1.0.0"));
        });
    }

    [Fact]
    public void SignsInToHomeAndRefusesToConnectWithoutSubscription()
    {
        OnUiThread(() =>
        {
            using var form = Open("Войти");
            var boxes = All(form).OfType<TextBox>().ToList();
            boxes[0].Text = Ivan;
            boxes[1].Text = IvanPassword;
            Assert.False(Shows(form, "Email"));
            Click(form, "Войти");
            PumpUntil(() => Shows(form, "Главная") && Shows(form, Ivan));
            Assert.True(Shows(form, "Не активна"));
            Assert.True(Shows(form, "2 из 5"));
            Assert.True(Shows(form, "300 МБ"));
            Assert.True(Shows(form, "Нидерланды WS"));

            var warning = AnswerWarnings();
            Click(form, "Подключить");
            PumpUntil(() => warning() is not null);
            Assert.Equal("Подписка не активна", warning());
            PumpUntil(() => Shows(form, "Подключить"));
            Assert.True(Shows(form, "VPN выключен"));
        });
    }

    [Fact]
    public async Task RestoresTheSessionUntilSignOut()
    {
        await new SanVpnApi().LoginAsync(Ivan, IvanPassword, CancellationToken.None);
        File.AppendAllText(AppPaths.LogFile, "строка лога" + Environment.NewLine);
        Api.Dispose();
        try
        {
            OnUiThread(() =>
            {
                using var offline = Open("Выйти");
                Assert.True(Shows(offline, "—"));
            });
        }
        finally
        {
            StartApi();
        }

        OnUiThread(() =>
        {
            using (var form = Open(Ivan))
            {
                var home = All(form).OfType<Label>().Single(label => label.Text == Ivan);
                Click(form, "≡  Логи");
                PumpUntil(() => Shows(form, "Лог найден"));
                Assert.True(home.IsDisposed);
                Assert.ThrowsAny<ArgumentException>(() => home.Font.GetHeight());
                Assert.Contains("строка лога", All(form).OfType<TextBox>().Single().Text);
                Click(form, "Выйти");
                PumpUntil(() => Shows(form, "Войти"));
            }

            using var next = Open("Войти");
        });
    }
}
