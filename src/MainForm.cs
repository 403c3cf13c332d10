/*
 * Builds and runs the whole client window: a login screen, and after sign-in a four-tab app with
 * home, servers, profile and logs pages. All screens are drawn into one root panel, which is
 * emptied, disposed and rebuilt from the form's fields whenever state changes, so the fields are
 * the only lasting state and every Render method reads them afresh. Account data comes from the
 * API object, the tunnel from the VPN controller and version checks from the updater, with the
 * cancellation source shared by every async call and cancelled on closing. Async handlers
 * serialise through the _busy and _updateBusy flags, and RefreshAppSurface marshals background
 * redraws onto the UI thread.
 */
namespace SanVPN.Windows;

public sealed class MainForm : Form
{
    private readonly SanVpnApi _api = new();
    private readonly VpnController _vpn = new();
    private readonly UpdaterService _updates = new();
    /// <summary>
    /// Cancelled in FormClosing, so pending API, VPN and update calls started with this token can
    /// stop when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Loaded once and shared by every brand header that later renders, so redrawing the screen
    /// never reloads the file.
    /// </summary>
    private readonly Image? _logo;
    /// <summary>
    /// Set by BuildRoot in the constructor before anything renders; all screens are children of
    /// this panel.
    /// </summary>
    private GradientPanel _root = null!;
    /// <summary>
    /// The login inputs and _primary are reassigned on each render; after a re-render they may
    /// point at disposed controls, which is why SetBusy checks IsDisposed.
    /// </summary>
    private TextBox _email = null!;
    private TextBox _password = null!;
    private SanButton _primary = null!;
    /// <summary>
    /// Stays null until the logs tab has been shown once, and keeps pointing at the disposed box
    /// after leaving it; AppendLog guards both cases.
    /// </summary>
    private TextBox _log = null!;
    /// <summary>
    /// Null before login, after logout, or when the account fetch failed with a non-session error;
    /// the cards then show "—" placeholders.
    /// </summary>
    private AppState? _state;
    /// <summary>
    /// Selected page: 0 home, 1 servers, 2 profile; RenderApp sends any other value to logs, and
    /// Nav only ever assigns 0 to 3.
    /// </summary>
    private int _tab;
    /// <summary>
    /// True while a login, account load, VPN start or install runs; the async handlers return early
    /// while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Separate from _busy so a background update check does not block the VPN button, while the
    /// update button is still disabled by either.
    /// </summary>
    private bool _updateBusy;
    /// <summary>
    /// Download percentage 0 to 100 during an install; null hides the progress meter in UpdateCard.
    /// </summary>
    private int? _updateProgress;
    private UpdateCheckStatus _updateStatus;
    /// <summary>
    /// Status line shown in the update card and on the login screen; starts as the current version
    /// text.
    /// </summary>
    private string _updateMessage;

    public MainForm()
    {
        _logo = LoadLogo();
        _updateMessage = $"Версия {_updates.CurrentVersion}";
        Text = "SanVPN";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(980, 660);
        Size = new Size(1140, 760);
        BackColor = Ui.WindowBottom;
        ForeColor = Ui.Text;
        Font = Ui.Font(10f);
        DoubleBuffered = true;
        TrySetIcon();

        // The controller may raise Log off the UI thread; AppendLog marshals itself back before
        // touching the text box.
        _vpn.Log += AppendLog;
        BuildRoot();
        // Waiting for Shown means the handle exists, so BeginInvoke in the refresh paths works and
        // dialogs have an owner window.
        Shown += async (_, _) =>
        {
            await LoadAccountAsync();
            // The update check is not awaited: the screen is usable while it runs, and it redraws
            // itself when done.
            _ = CheckUpdatesAsync(manual: false);
        };
        FormClosing += (_, _) =>
        {
            // Cancelling first lets in-flight awaits end before the VPN controller is torn down.
            _cts.Cancel();
            _vpn.Dispose();
        };
    }

    /// <summary>
    /// Replaces every form child with a single docked root panel, so the Render methods only ever
    /// swap the root's contents.
    /// </summary>
    private void BuildRoot()
    {
        Controls.Clear();
        _root = new GradientPanel { Dock = DockStyle.Fill, Padding = new Padding(26) };
        Controls.Add(_root);
    }

    /// <summary>
    /// Without a saved token the login screen is shown at once; otherwise the account is fetched
    /// and the app shown.
    /// </summary>
    private async Task LoadAccountAsync()
    {
        if (!_api.HasToken)
        {
            RenderLogin();
            return;
        }

        try
        {
            SetBusy(true);
            _state = await _api.MeAsync(_cts.Token);
            RenderApp();
        }
        catch (InvalidOperationException)
        {
            _api.Logout();
            _state = null;
            RenderLogin();
        }
        catch
        {
            // No answer from the API (network, timeout, closing window): the saved session stays.
            RenderApp();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Rebuilds the root as a two-column screen: brand text on the left 55% and a fixed 430 by 430
    /// login card centred on the right 45%.
    /// </summary>
    private void RenderLogin()
    {
        // Old controls are disposed before being detached, because Clear alone would leave them
        // and their fonts alive.
        DisposeChildren(_root);
        _root.Controls.Clear();

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 2,
            RowCount = 1
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        _root.Controls.Add(grid);

        var brandPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(10, 76, 36, 20)
        };
        grid.Controls.Add(brandPanel, 0, 0);

        brandPanel.Controls.Add(BrandHeader(440, 34));
        brandPanel.Controls.Add(Spacer(34));
        brandPanel.Controls.Add(TextLabel("SanVPN Windows", 38, Ui.Text, FontStyle.Bold, 470, 60));
        brandPanel.Controls.Add(TextLabel("Аккуратный клиент для аккаунта, подписки и подключения.", 13.5f, Ui.Muted, FontStyle.Regular, 470, 56));
        brandPanel.Controls.Add(Spacer(10));
        var badgeFlow = new FlowLayoutPanel
        {
            Width = 500,
            Height = 44,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent
        };
        badgeFlow.Controls.Add(Pill("Windows", Ui.Blue, 112));
        badgeFlow.Controls.Add(Pill("Setup.exe", Ui.Accent, 130));
        badgeFlow.Controls.Add(Pill("Auto update", Ui.Amber, 142));
        brandPanel.Controls.Add(badgeFlow);

        // A 3 by 3 grid whose outer rows and columns share leftover space 50/50, so the fixed
        // middle cell keeps the card centred at any window size.
        var loginBack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 3,
            RowCount = 3
        };
        loginBack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        loginBack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430));
        loginBack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        loginBack.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        loginBack.RowStyles.Add(new RowStyle(SizeType.Absolute, 430));
        loginBack.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grid.Controls.Add(loginBack, 1, 0);
        var card = CardPanel(new Padding(28));
        card.Width = 430;
        card.Height = 430;
        loginBack.Controls.Add(card, 1, 1);
        var loginFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent
        };
        card.Controls.Add(loginFlow);

        loginFlow.Controls.Add(TextLabel("Вход", 28, Ui.Text, FontStyle.Bold, 360, 44));
        loginFlow.Controls.Add(TextLabel("Личный кабинет SanVPN", 11.5f, Ui.Muted, FontStyle.Regular, 360, 28));
        loginFlow.Controls.Add(Spacer(20));

        _email = Input("Email");
        _password = Input("Пароль", true);
        loginFlow.Controls.Add(_email);
        loginFlow.Controls.Add(Spacer(12));
        loginFlow.Controls.Add(_password);
        loginFlow.Controls.Add(Spacer(18));

        // The login button becomes _primary, so SetBusy disables it during the request.
        _primary = PrimaryButton("Войти", 374);
        _primary.Click += async (_, _) => await LoginAsync();
        loginFlow.Controls.Add(_primary);
        loginFlow.Controls.Add(Spacer(18));
        // Shows the update status text as it stood at render time; it only changes if the screen
        // is rebuilt.
        loginFlow.Controls.Add(TextLabel(_updateMessage, 10, Ui.Muted, FontStyle.Regular, 374, 40));
    }

    /// <summary>
    /// Rebuilds the signed-in layout: a 246-pixel sidebar and a main column with a 92-pixel top bar
    /// over the page chosen by _tab.
    /// </summary>
    private void RenderApp()
    {
        DisposeChildren(_root);
        _root.Controls.Clear();

        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 2,
            RowCount = 1
        };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 246));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _root.Controls.Add(shell);

        shell.Controls.Add(BuildSidebar(), 0, 0);

        var main = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(24, 0, 0, 0)
        };
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.Controls.Add(main, 1, 0);

        main.Controls.Add(BuildTopBar(), 0, 0);

        var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        main.Controls.Add(content, 0, 1);

        // Each page builder reads current VPN, account and update fields, so switching tabs always
        // shows fresh values.
        if (_tab == 0)
        {
            AddHome(content);
        }
        else if (_tab == 1)
        {
            AddServers(content);
        }
        else if (_tab == 2)
        {
            AddProfile(content);
        }
        else
        {
            AddLogs(content);
        }
    }

    /// <summary>
    /// The sidebar is a three-row stack: brand header, the navigation buttons filling the middle,
    /// and a 64-pixel row for the sign-out button.
    /// </summary>
    private Control BuildSidebar()
    {
        var panel = CardPanel(new Padding(18));
        panel.Dock = DockStyle.Fill;
        panel.FillColor = Color.FromArgb(0x0A, 0x12, 0x15);

        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 1,
            RowCount = 3
        };
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        panel.Controls.Add(stack);

        stack.Controls.Add(BrandHeader(198, 23), 0, 0);

        var nav = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 10, 0, 0)
        };
        // Each Nav button carries its tab index and highlights itself when it matches _tab at
        // render time.
        nav.Controls.Add(Nav("⌂  Главная", 0));
        nav.Controls.Add(Nav("◈  Серверы", 1));
        nav.Controls.Add(Nav("◇  Профиль", 2));
        nav.Controls.Add(Nav("≡  Логи", 3));
        stack.Controls.Add(nav, 0, 1);

        var quit = GhostButton("Выйти", 198);
        // Sign-out stops the tunnel before clearing the token, and resets the tab so the next
        // login opens on home.
        quit.Click += (_, _) =>
        {
            _vpn.Stop();
            _api.Logout();
            _state = null;
            _tab = 0;
            RenderLogin();
        };
        stack.Controls.Add(quit, 0, 2);

        return panel;
    }

    /// <summary>
    /// Left side shows the tab title and subtitle; the right side, laid out right to left, shows
    /// the VPN pill at the far right with the update pill to its left.
    /// </summary>
    private Control BuildTopBar()
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 2,
            RowCount = 1
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));

        var left = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 8, 0, 0)
        };
        left.Controls.Add(TextLabel(TabTitle(), 25, Ui.Text, FontStyle.Bold, 420, 38));
        left.Controls.Add(TextLabel(TabSubtitle(), 10.5f, Ui.Muted, FontStyle.Regular, 520, 26));
        grid.Controls.Add(left, 0, 0);

        var right = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 16, 0, 0)
        };
        right.Controls.Add(Pill(_vpn.IsRunning ? "VPN включен" : "VPN выключен", _vpn.IsRunning ? Ui.Accent : Ui.Muted, 136));
        right.Controls.Add(Pill(UpdateBadgeText(), UpdateColor(), 178));
        grid.Controls.Add(right, 1, 0);

        return grid;
    }

    /// <summary>
    /// Home is a 2 by 2 grid: connection and account on top, server and update cards below.
    /// </summary>
    private void AddHome(Control parent)
    {
        var grid = DashboardGrid();
        parent.Controls.Add(grid);

        grid.Controls.Add(ConnectionCard(), 0, 0);
        grid.Controls.Add(AccountCard(), 1, 0);
        grid.Controls.Add(ServerCard(), 0, 1);
        grid.Controls.Add(UpdateCard(), 1, 1);
    }

    private void AddServers(Control parent)
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 2,
            RowCount = 2
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        parent.Controls.Add(grid);

        grid.Controls.Add(ServerCard(), 0, 0);
        // These cards show fixed text; only the route and state cards change with whether the VPN
        // is running.
        grid.Controls.Add(InfoCard("Протокол", "VLESS · WebSocket · TLS", "Конфигурация приходит из SanVPN API", Ui.Blue), 1, 0);
        grid.Controls.Add(InfoCard("Маршрут", "Системный proxy", _vpn.IsRunning ? "Активен сейчас" : "Будет включен при подключении", Ui.Accent), 0, 1);
        grid.Controls.Add(InfoCard("Состояние", _vpn.IsRunning ? "Подключено" : "Ожидание", _vpn.IsRunning ? "Можно отключить на главной" : "Готово к старту", _vpn.IsRunning ? Ui.Accent : Ui.Amber), 1, 1);
    }

    private void AddProfile(Control parent)
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 2,
            RowCount = 3
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 34));
        parent.Controls.Add(grid);

        // Profile shows six cards in a 2 by 3 grid; the third row is 34% so the three rows add up
        // to 100.
        grid.Controls.Add(InfoCard("Аккаунт", _state?.Email ?? "—", "SanVPN ID", Ui.Blue), 0, 0);
        grid.Controls.Add(InfoCard("Подписка", SubscriptionValue(), "Статус доступа", (_state?.IsActive ?? false) ? Ui.Accent : Ui.Amber), 1, 0);
        grid.Controls.Add(InfoCard("Устройства", _state?.DeviceLabel ?? "—", "Лимит тарифа", Ui.Amber), 0, 1);
        grid.Controls.Add(InfoCard("Трафик", _state?.TrafficLabel ?? "—", "Общий расход", Ui.Blue), 1, 1);
        grid.Controls.Add(InfoCard("Текущая версия", _updates.CurrentVersion, "Windows client", Ui.Accent), 0, 2);
        grid.Controls.Add(UpdateCard(), 1, 2);
    }

    /// <summary>
    /// The log page loads the file once at render time; later lines arrive through AppendLog into
    /// the same box.
    /// </summary>
    private void AddLogs(Control parent)
    {
        var wrap = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 1,
            RowCount = 2
        };
        wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        parent.Controls.Add(wrap);

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent
        };
        // The pill only reports whether the log file exists, not whether it has content.
        top.Controls.Add(Pill(File.Exists(AppPaths.LogFile) ? "Лог найден" : "Лог пуст", File.Exists(AppPaths.LogFile) ? Ui.Accent : Ui.Muted, 126));
        wrap.Controls.Add(top, 0, 0);

        _log = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(0x07, 0x10, 0x13),
            ForeColor = Ui.Text,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 9.5f),
            Dock = DockStyle.Fill,
            Margin = new Padding(0)
        };
        wrap.Controls.Add(_log, 0, 1);

        if (File.Exists(AppPaths.LogFile))
        {
            // Only the last 18000 characters are shown; for a 20000-character file the first 2000
            // are dropped.
            _log.Text = Tail(File.ReadAllText(AppPaths.LogFile), 18000);
        }
    }

    /// <summary>
    /// The large round button and the wide button below both toggle the VPN; only the wide one is
    /// _primary and gets disabled by SetBusy, so the round one relies on the _busy check inside
    /// ToggleVpnAsync.
    /// </summary>
    private Control ConnectionCard()
    {
        // "ready" means stopped and waiting: the round button is drawn dark with an accent symbol,
        // and filled with the accent colour once running.
        var ready = !_vpn.IsRunning;
        var card = CardPanel(new Padding(26));
        card.Dock = DockStyle.Fill;
        card.Margin = new Padding(0, 0, 14, 14);

        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 1,
            RowCount = 4
        };
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        card.Controls.Add(stack);

        var titleWrap = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent
        };
        titleWrap.Controls.Add(TextLabel(_vpn.IsRunning ? "VPN включен" : "VPN выключен", 27, Ui.Text, FontStyle.Bold, 520, 38));
        titleWrap.Controls.Add(TextLabel(_vpn.IsRunning ? "Системный proxy активен" : "Готов к подключению", 10.5f, Ui.Muted, FontStyle.Regular, 520, 24));
        stack.Controls.Add(titleWrap, 0, 0);

        var center = new SanButton
        {
            Width = 144,
            Height = 144,
            Radius = 72,
            Text = "⏻",
            Font = new Font("Segoe UI Symbol", 42, FontStyle.Bold),
            FillColor = ready ? Color.FromArgb(0x0B, 0x15, 0x18) : Ui.Accent,
            HoverFillColor = ready ? Color.FromArgb(0x14, 0x23, 0x28) : Color.FromArgb(0x60, 0xF2, 0xC6),
            PressedFillColor = ready ? Color.FromArgb(0x10, 0x20, 0x27) : Color.FromArgb(0x20, 0xC4, 0x92),
            BorderColor = ready ? Ui.Stroke : Ui.Accent,
            BorderSize = 2,
            ForeColor = ready ? Ui.Accent : Color.FromArgb(0x06, 0x10, 0x0D)
        };
        center.Click += async (_, _) => await ToggleVpnAsync();
        stack.Controls.Add(Center(center), 0, 1);

        _primary = PrimaryButton(_vpn.IsRunning ? "Отключить" : "Подключить", 250);
        _primary.FillColor = _vpn.IsRunning ? Ui.Danger : Ui.Accent;
        _primary.HoverFillColor = _vpn.IsRunning ? Color.FromArgb(0xFF, 0x87, 0x91) : Color.FromArgb(0x57, 0xF0, 0xC3);
        _primary.PressedFillColor = _vpn.IsRunning ? Color.FromArgb(0xE4, 0x5A, 0x66) : Color.FromArgb(0x26, 0xC9, 0x9A);
        _primary.Click += async (_, _) => await ToggleVpnAsync();
        stack.Controls.Add(Center(_primary), 0, 2);
        // The server name falls back to the fixed default text when no account state has loaded.
        stack.Controls.Add(TextLabel(_state?.ServerName ?? "Финляндия WS", 10.5f, _vpn.IsRunning ? Ui.Accent : Ui.Muted, FontStyle.Bold, 520, 28, true), 0, 3);

        return card;
    }

    private Control AccountCard()
    {
        var card = CardPanel(new Padding(24));
        card.Dock = DockStyle.Fill;
        card.Margin = new Padding(0, 0, 0, 14);

        var flow = CardFlow();
        card.Controls.Add(flow);
        flow.Controls.Add(TextLabel("Аккаунт", 17, Ui.Text, FontStyle.Bold, 320, 32));
        flow.Controls.Add(TextLabel(_state?.Email ?? "—", 11, Ui.Muted, FontStyle.Regular, 320, 28));
        flow.Controls.Add(Spacer(18));
        // The subscription line turns amber when the account is inactive or not loaded.
        flow.Controls.Add(MetricLine("Подписка", SubscriptionValue(), (_state?.IsActive ?? false) ? Ui.Accent : Ui.Amber));
        flow.Controls.Add(MetricLine("Устройства", _state?.DeviceLabel ?? "—", Ui.Blue));
        flow.Controls.Add(MetricLine("Трафик", _state?.TrafficLabel ?? "—", Ui.Amber));
        return card;
    }

    private Control ServerCard()
    {
        var card = CardPanel(new Padding(24));
        card.Dock = DockStyle.Fill;
        card.Margin = new Padding(0, 0, 14, 0);

        var flow = CardFlow();
        card.Controls.Add(flow);
        flow.Controls.Add(TextLabel("Сервер", 17, Ui.Text, FontStyle.Bold, 420, 32));
        flow.Controls.Add(TextLabel(_state?.ServerName ?? "Финляндия WS", 24, Ui.Text, FontStyle.Bold, 520, 44));
        flow.Controls.Add(TextLabel("VLESS · WebSocket · TLS", 10.5f, Ui.Muted, FontStyle.Regular, 420, 28));
        flow.Controls.Add(Spacer(12));
        var chips = new FlowLayoutPanel
        {
            Width = 480,
            Height = 40,
            BackColor = Color.Transparent,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        chips.Controls.Add(Pill("Рекомендуемый", Ui.Accent, 146));
        chips.Controls.Add(Pill(_vpn.IsRunning ? "Online" : "Ready", _vpn.IsRunning ? Ui.Accent : Ui.Blue, 100));
        flow.Controls.Add(chips);
        return card;
    }

    /// <summary>
    /// Shared by home and profile; it shows the status message, the current version, a progress
    /// meter while downloading, and one action button.
    /// </summary>
    private Control UpdateCard()
    {
        var card = CardPanel(new Padding(24));
        card.Dock = DockStyle.Fill;
        card.Margin = new Padding(0);

        var flow = CardFlow();
        card.Controls.Add(flow);
        flow.Controls.Add(TextLabel("Обновления", 17, Ui.Text, FontStyle.Bold, 340, 32));
        flow.Controls.Add(TextLabel(_updateMessage, 10.5f, UpdateColor(), FontStyle.Bold, 340, 32));
        flow.Controls.Add(TextLabel($"Текущая версия: {_updates.CurrentVersion}", 10, Ui.Muted, FontStyle.Regular, 340, 26));
        if (_updateProgress is not null)
        {
            flow.Controls.Add(Spacer(8));
            // The meter takes a 0 to 1 ratio, so 45 percent becomes 0.45.
            flow.Controls.Add(Meter(_updateProgress.Value / 100d, UpdateColor(), 320));
        }
        flow.Controls.Add(Spacer(16));
        // A pending update turns the button into an install action; otherwise it runs a manual
        // check and reads as checking while one is in progress.
        var button = _updates.HasPendingUpdate ? PrimaryButton("Установить", 168) : GhostButton(_updateBusy ? "Проверяем..." : "Проверить", 168);
        // Disabled during any update work or busy action, so a check cannot start during an
        // install or a VPN start.
        button.Enabled = !_updateBusy && !_busy;
        button.Click += async (_, _) =>
        {
            if (_updates.HasPendingUpdate)
            {
                await InstallUpdateAsync();
            }
            else
            {
                await CheckUpdatesAsync(manual: true);
            }
        };
        flow.Controls.Add(button);
        return card;
    }

    /// <summary>
    /// Generic card: coloured pill title, large value and a muted caption.
    /// </summary>
    private Control InfoCard(string title, string value, string meta, Color accent)
    {
        var card = CardPanel(new Padding(24));
        card.Dock = DockStyle.Fill;
        card.Margin = new Padding(0, 0, 14, 14);

        var flow = CardFlow();
        card.Controls.Add(flow);
        // Pill width grows with the title and is clamped to 112 to 180: "Протокол" has 8 letters,
        // so 8 × 11 + 40 = 128, while a 14-letter title gives 194, which is capped at 180.
        flow.Controls.Add(Pill(title, accent, Math.Min(180, Math.Max(112, title.Length * 11 + 40))));
        flow.Controls.Add(Spacer(10));
        flow.Controls.Add(TextLabel(value, 20, Ui.Text, FontStyle.Bold, 360, 42));
        flow.Controls.Add(TextLabel(meta, 10.5f, Ui.Muted, FontStyle.Regular, 360, 28));
        return card;
    }

    /// <summary>
    /// The _busy guard drops repeated clicks while a login request is outstanding.
    /// </summary>
    private async Task LoginAsync()
    {
        if (_busy)
        {
            return;
        }

        try
        {
            SetBusy(true);
            _primary.Text = "Входим...";
            // The email is trimmed but the password is sent exactly as typed.
            _state = await _api.LoginAsync(_email.Text.Trim(), _password.Text, _cts.Token);
            _tab = 0;
            RenderApp();
            // Each successful login starts a background update check, as at start-up.
            _ = CheckUpdatesAsync(manual: false);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "SanVPN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Only the label is restored on failure; the fields keep their text so the user can
            // correct them.
            _primary.Text = "Войти";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Stopping is synchronous and skips the busy state; starting first refetches the account so
    /// the check and the config come from the server's current answer.
    /// </summary>
    private async Task ToggleVpnAsync()
    {
        if (_busy)
        {
            return;
        }

        if (_vpn.IsRunning)
        {
            _vpn.Stop();
            RenderApp();
            return;
        }

        try
        {
            SetBusy(true);
            _state = await _api.MeAsync(_cts.Token);
            if (!_state.IsActive)
            {
                // Thrown into the shared catch below, so an inactive subscription is reported with
                // the same dialog as any other start failure.
                throw new InvalidOperationException("Подписка не активна");
            }
            await _vpn.StartAsync(_state.SingBoxConfig, _cts.Token);
            RenderApp();
        }
        catch (Exception ex)
        {
            // Stop is called on every start failure so a half-started tunnel does not stay
            // running.
            _vpn.Stop();
            MessageBox.Show(ex.Message, "SanVPN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            RenderApp();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Re-entry is blocked by _updateBusy, and nothing starts once the window is closing.
    /// </summary>
    private async Task CheckUpdatesAsync(bool manual)
    {
        if (_updateBusy || _cts.IsCancellationRequested)
        {
            return;
        }

        try
        {
            _updateBusy = true;
            _updateProgress = null;
            _updateMessage = "Проверяем обновления...";
            // Redraws at once so the card shows the checking text and a disabled button while the
            // request runs.
            RefreshAppSurface();
            var result = await _updates.CheckAsync(_cts.Token);
            _updateStatus = result.Status;
            _updateMessage = result.Message;
            // Failures are shown in a dialog only when the user asked for the check; automatic
            // checks just update the badge and message.
            if (manual && result.Status == UpdateCheckStatus.Failed)
            {
                MessageBox.Show(result.Message, "SanVPN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _updateBusy = false;
            RefreshAppSurface();
        }
    }

    /// <summary>
    /// Asks for confirmation, then downloads while reporting progress; the dialog says the app
    /// restarts when done.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (_busy || _updateBusy)
        {
            return;
        }

        var confirmed = MessageBox.Show(
            "SanVPN скачает обновление и перезапустится.",
            "Установить обновление",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Question);
        if (confirmed != DialogResult.OK)
        {
            return;
        }

        try
        {
            SetBusy(true);
            _updateBusy = true;
            _updateProgress = 0;
            _updateMessage = "Скачиваем обновление 0%";
            RefreshAppSurface();
            // Progress created on the UI thread posts each report back to it, so the handler can
            // set fields and redraw directly.
            var progress = new Progress<int>(value =>
            {
                _updateProgress = value;
                _updateMessage = $"Скачиваем обновление {value}%";
                // Every percentage report rebuilds the whole app surface, meter included.
                RefreshAppSurface();
            });
            await _updates.DownloadAndRestartAsync(progress, _cts.Token);
        }
        catch (Exception ex)
        {
            // Marks the status failed so the badge and update colour turn red until the next
            // successful check.
            _updateStatus = UpdateCheckStatus.Failed;
            _updateMessage = "Не удалось установить обновление";
            MessageBox.Show(ex.Message, "SanVPN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _updateBusy = false;
            SetBusy(false);
            RefreshAppSurface();
        }
    }

    /// <summary>
    /// Safe to call from any thread: it hops onto the UI thread, then redraws the app screen if the
    /// user is signed in.
    /// </summary>
    private void RefreshAppSurface()
    {
        // After the form or root is disposed, during close, late update callbacks do nothing.
        if (IsDisposed || _root.IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(RefreshAppSurface));
            return;
        }

        // On the login screen there is no state and no token, so it is left alone instead of being
        // replaced by the app.
        if (_state is not null || _api.HasToken)
        {
            RenderApp();
        }
    }

    /// <summary>
    /// Home grid: the wide left column (62%) holds the connection and server cards, and the taller
    /// top row (58%) holds the main controls.
    /// </summary>
    private TableLayoutPanel DashboardGrid()
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 2,
            RowCount = 2
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        return grid;
    }

    /// <summary>
    /// Every card shares this fill, border and 8-pixel radius; callers set dock, margins and
    /// sometimes override the fill.
    /// </summary>
    private RoundedPanel CardPanel(Padding padding)
    {
        return new RoundedPanel
        {
            FillColor = Ui.Surface,
            BorderColor = Ui.StrokeSoft,
            Radius = 8,
            Padding = padding
        };
    }

    private FlowLayoutPanel CardFlow()
    {
        return new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };
    }

    /// <summary>
    /// Logo tile plus "SanVPN" title; used at large size on the login page and compact in the
    /// sidebar.
    /// </summary>
    private Control BrandHeader(int width, float titleSize)
    {
        var flow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Width = width,
            Height = 72,
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };

        var logoFrame = new RoundedPanel
        {
            Width = 58,
            Height = 58,
            FillColor = Color.FromArgb(0x10, 0x1C, 0x20),
            BorderColor = Ui.Stroke,
            Radius = 8,
            Margin = new Padding(0, 0, 12, 0)
        };
        // When the logo failed to load, the frame is shown empty rather than leaving out the tile.
        if (_logo is not null)
        {
            var picture = new PictureBox
            {
                Image = _logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                BackColor = Color.Transparent
            };
            logoFrame.Controls.Add(picture);
        }
        flow.Controls.Add(logoFrame);

        // The title gets the width left after the 58-pixel tile and its margin, at least 120: 440
        // gives 360, while 198 gives 118, raised to 120.
        var title = TextLabel("SanVPN", titleSize, Ui.Text, FontStyle.Bold, Math.Max(120, width - 80), 58);
        title.Margin = new Padding(0, 8, 0, 0);
        flow.Controls.Add(title);
        return flow;
    }

    /// <summary>
    /// Clicking a nav button only changes _tab and redraws, so page content is always rebuilt from
    /// current state.
    /// </summary>
    private SanButton Nav(string text, int tab)
    {
        var active = _tab == tab;
        var button = new SanButton
        {
            Text = text,
            Width = 198,
            Height = 44,
            Radius = 8,
            FillColor = active ? Color.FromArgb(0x16, 0x35, 0x2F) : Color.FromArgb(0x0B, 0x15, 0x18),
            HoverFillColor = active ? Color.FromArgb(0x1C, 0x43, 0x3B) : Color.FromArgb(0x12, 0x21, 0x26),
            PressedFillColor = Color.FromArgb(0x10, 0x2A, 0x26),
            BorderColor = active ? Color.FromArgb(120, Ui.Accent) : Ui.StrokeSoft,
            BorderSize = 1,
            ForeColor = active ? Ui.Text : Ui.Muted,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 0, 0),
            Margin = new Padding(0, 0, 0, 10)
        };
        button.Click += (_, _) =>
        {
            _tab = tab;
            RenderApp();
        };
        return button;
    }

    /// <summary>
    /// Login inputs use placeholder text instead of labels; the password field masks input with the
    /// system character.
    /// </summary>
    private TextBox Input(string placeholder, bool password = false)
    {
        return new TextBox
        {
            Width = 374,
            Height = 44,
            Font = Ui.Font(12, FontStyle.Regular),
            BackColor = Ui.Surface3,
            ForeColor = Ui.Text,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = placeholder,
            UseSystemPasswordChar = password,
            Margin = new Padding(0)
        };
    }

    private SanButton PrimaryButton(string text, int width)
    {
        return new SanButton
        {
            Text = text,
            Width = width,
            Height = 46,
            FillColor = Ui.Accent,
            HoverFillColor = Color.FromArgb(0x57, 0xF0, 0xC3),
            PressedFillColor = Color.FromArgb(0x26, 0xC9, 0x9A),
            ForeColor = Color.FromArgb(0x06, 0x10, 0x0D),
            Margin = new Padding(0, 0, 0, 8)
        };
    }

    private SanButton GhostButton(string text, int width)
    {
        return new SanButton
        {
            Text = text,
            Width = width,
            Height = 44,
            FillColor = Color.FromArgb(0x0B, 0x15, 0x18),
            HoverFillColor = Color.FromArgb(0x12, 0x21, 0x26),
            PressedFillColor = Color.FromArgb(0x10, 0x1C, 0x20),
            BorderColor = Ui.Stroke,
            BorderSize = 1,
            ForeColor = Ui.Text,
            Margin = new Padding(0, 0, 0, 8)
        };
    }

    /// <summary>
    /// Pill children are positioned absolutely: the dot at x 12 and the text at x 30, 42 pixels
    /// narrower than the shell, so for width 112 the text gets 70 pixels and long text is cut with
    /// an ellipsis.
    /// </summary>
    private Control Pill(string text, Color dot, int width)
    {
        var shell = new RoundedPanel
        {
            Width = width,
            Height = 34,
            FillColor = Color.FromArgb(0x0B, 0x15, 0x18),
            BorderColor = Ui.StrokeSoft,
            Radius = 8,
            Padding = new Padding(12, 7, 10, 6),
            Margin = new Padding(0, 0, 8, 0)
        };

        var icon = TextLabel("●", 9f, dot, FontStyle.Bold, 18, 18);
        icon.Location = new Point(12, 8);
        var label = TextLabel(text, 9.2f, Ui.Text, FontStyle.Bold, width - 42, 20);
        label.Location = new Point(30, 7);
        shell.Controls.Add(icon);
        shell.Controls.Add(label);
        return shell;
    }

    /// <summary>
    /// Two-column row with the label in the narrower 42% column and the coloured value in the 58%
    /// column.
    /// </summary>
    private Control MetricLine(string label, string value, Color accent)
    {
        var row = new TableLayoutPanel
        {
            Width = 330,
            Height = 38,
            BackColor = Color.Transparent,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 8)
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));

        row.Controls.Add(TextLabel(label, 10, Ui.Muted, FontStyle.Regular, 120, 28), 0, 0);
        row.Controls.Add(TextLabel(value, 11, accent, FontStyle.Bold, 190, 28), 1, 0);
        return row;
    }

    /// <summary>
    /// Draws a rounded track and a filled bar on each paint; the ratio is captured once, so a new
    /// value needs a new meter, which the re-render provides.
    /// </summary>
    private Control Meter(double ratio, Color color, int width)
    {
        var meter = new Panel
        {
            Width = width,
            Height = 8,
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };
        meter.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Width and height minus one keep the anti-aliased edge inside the panel bounds.
            using var track = Ui.RoundedRect(new Rectangle(0, 0, meter.Width - 1, meter.Height - 1), 4);
            using var brush = new SolidBrush(Color.FromArgb(0x20, 0x31, 0x37));
            e.Graphics.FillPath(brush, track);
            // Ratio is clamped to 0..1 and the bar is at least 4 pixels wide, so 0% still shows a
            // sliver: with width 320, 0.5 gives round(319 × 0.5) = 160 pixels.
            var fill = Math.Max(4, (int)Math.Round((meter.Width - 1) * Math.Clamp(ratio, 0, 1)));
            using var active = Ui.RoundedRect(new Rectangle(0, 0, fill, meter.Height - 1), 4);
            using var fillBrush = new SolidBrush(color);
            e.Graphics.FillPath(fillBrush, active);
        };
        return meter;
    }

    /// <summary>
    /// Fixed-size labels with ellipsis: text longer than the given width is shortened rather than
    /// resizing the layout.
    /// </summary>
    private Label TextLabel(string text, float size, Color color, FontStyle style, int width, int height, bool center = false)
    {
        return new Label
        {
            Text = text,
            ForeColor = color,
            BackColor = Color.Transparent,
            Font = Ui.Font(size, style),
            AutoSize = false,
            Width = width,
            Height = height,
            TextAlign = center ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Margin = new Padding(0, 0, 0, 4)
        };
    }

    /// <summary>
    /// One-pixel-wide transparent panel used only to add vertical gaps in top-down flows.
    /// </summary>
    private static Control Spacer(int height)
    {
        return new Panel
        {
            Width = 1,
            Height = height,
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };
    }

    /// <summary>
    /// Keeps the child centred by repositioning it on each host resize; offsets are clamped at 0,
    /// so a host of 300 × 200 places a 144-pixel button at (78, 28), and a host smaller than the
    /// child pins it at the top-left.
    /// </summary>
    private static Control Center(Control child)
    {
        var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        host.Controls.Add(child);
        host.Resize += (_, _) =>
        {
            child.Location = new Point(Math.Max(0, (host.Width - child.Width) / 2), Math.Max(0, (host.Height - child.Height) / 2));
        };
        return host;
    }

    // Controls.Clear only detaches: the old surface's controls, and the fonts they set for themselves, are disposed here.
    private static void DisposeChildren(Control parent)
    {
        // The list copy is needed because disposing a child removes it from the collection being
        // walked.
        foreach (var control in parent.Controls.Cast<Control>().ToList())
        {
            // Grandchildren go first so each level's font check still sees a living parent.
            DisposeChildren(control);
            var font = control.Font;
            // A control with no font of its own reports its parent's Font object, so this
            // reference check keeps inherited fonts from being disposed by a child.
            var ownFont = !ReferenceEquals(font, parent.Font);
            control.Dispose();
            if (ownFont)
            {
                font.Dispose();
            }
        }
    }

    /// <summary>
    /// Also switches the cursor; _primary may belong to an earlier screen and already be disposed,
    /// hence the check.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        if (_primary is not null && !_primary.IsDisposed)
        {
            _primary.Enabled = !busy;
        }
    }

    /// <summary>
    /// Called from the VPN log event; when off the UI thread it re-posts itself, and lines are
    /// dropped while the logs tab is not showing.
    /// </summary>
    private void AppendLog(string line)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => AppendLog(line));
            return;
        }

        if (_log is not null && !_log.IsDisposed)
        {
            _log.AppendText(line + Environment.NewLine);
        }
    }

    private string TabTitle() => _tab switch
    {
        1 => "Серверы",
        2 => "Профиль",
        3 => "Логи",
        _ => "Главная"
    };

    /// <summary>
    /// Only the home subtitle depends on live state, whether the VPN is running.
    /// </summary>
    private string TabSubtitle() => _tab switch
    {
        1 => "Выбор и состояние доступного узла",
        2 => "Аккаунт, подписка и версия приложения",
        3 => "Журнал работы Windows-клиента",
        _ => _vpn.IsRunning ? "Подключение активно" : "Подключение ожидает запуска"
    };

    /// <summary>
    /// Returns a dash without state, "Не активна" when inactive, otherwise the plan and expiry
    /// joined, such as "Plan · до date".
    /// </summary>
    private string SubscriptionValue()
    {
        if (_state is null)
        {
            return "—";
        }
        return _state.IsActive ? $"{_state.PlanLabel} · до {_state.ExpirationLabel}" : "Не активна";
    }

    /// <summary>
    /// Statuses without a case here show the current version as the badge.
    /// </summary>
    private string UpdateBadgeText() => _updateStatus switch
    {
        UpdateCheckStatus.UpdateAvailable => "Есть обновление",
        UpdateCheckStatus.PortableRun => "Setup.exe нужен",
        UpdateCheckStatus.Failed => "Проверка не удалась",
        _ => $"Версия {_updates.CurrentVersion}"
    };

    /// <summary>
    /// Kept in step with UpdateBadgeText so the badge dot, message and meter share one colour per
    /// status.
    /// </summary>
    private Color UpdateColor() => _updateStatus switch
    {
        UpdateCheckStatus.UpdateAvailable => Ui.Amber,
        UpdateCheckStatus.PortableRun => Ui.Blue,
        UpdateCheckStatus.Failed => Ui.Danger,
        _ => Ui.Accent
    };

    /// <summary>
    /// A missing or unreadable icon file leaves the default window icon.
    /// </summary>
    private void TrySetIcon()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            if (File.Exists(path))
            {
                Icon = new Icon(path);
            }
        }
        catch
        {
            // Icon fallback is not required for client operation.
        }
    }

    /// <summary>
    /// Returns null when the file is missing or cannot be read, which BrandHeader handles by
    /// showing an empty frame.
    /// </summary>
    private static Image? LoadLogo()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "app.png");
            return File.Exists(path) ? Image.FromFile(path) : null;
        }
        catch
        {
            return null;
        }
    }

    private static string Tail(string text, int maxChars)
    {
        // Keeps only the last maxChars characters; shorter text is returned unchanged.
        return text.Length <= maxChars ? text : text[^maxChars..];
    }
}
