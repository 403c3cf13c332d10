using System.Collections.Concurrent;
using System.Configuration;
using System.Reflection;
using System.Runtime.ExceptionServices;
using SanVPN.Stubs;

namespace SanVPN.Windows.Tests;

// All tests share the API stand-in, the user's SanVPN folder and the UI thread, so they run one at a time in one collection.
[CollectionDefinition(nameof(SanVpnCollection))]
public sealed class SanVpnCollection : ICollectionFixture<SanVpnCollection.Api>
{
    public sealed class Api
    {
        public Api() => TestSupport.StartApi();
    }
}

// Accounts of the stand-in's accounts.json: the tests make Anna paid, Ivan stays unpaid.
internal static class TestSupport
{
    public const string Anna = "anna@sanvpn.example";
    public const string AnnaPassword = "sanvpn-demo";
    public const string Ivan = "ivan@sanvpn.example";
    public const string IvanPassword = "ivan-2026";

    public static ApiStub Api { get; private set; } = null!;

    public static ApiStub StartApi() => Api = new ApiStub(ConfigurationManager.AppSettings["ApiBaseUrl"], AppContext.BaseDirectory);

    // WinForms wants one thread for its windows, in a single-threaded apartment, that lives as long as the tests.
    private static readonly BlockingCollection<Action> UiWork = new();

    static TestSupport()
    {
        var thread = new Thread(() =>
        {
            foreach (var work in UiWork.GetConsumingEnumerable())
            {
                work();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void OnUiThread(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            done.Set();
        });
        done.Wait();
        if (error is not null)
        {
            ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    public static void PumpUntil(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "the window did not get there in time");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static MainForm Open(string showing)
    {
        var form = new MainForm();
        form.Show();
        PumpUntil(() => Shows(form, showing));
        return form;
    }

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    public static bool Shows(Control root, string text) => All(root).Any(c => c.Visible && c.Text == text);

    public static void Click(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text).PerformClick();

    // Answers the next warning box of the window with OK and gives its text (Mono's MessageBox form keeps it in msgbox_text).
    public static Func<string?> AnswerWarnings()
    {
        string? text = null;
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not MainForm);
            if (box is not null)
            {
                text = (string?)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box);
                box.DialogResult = DialogResult.OK;
                box.Close();
                timer.Dispose();
            }
        };
        timer.Start();
        return () => text;
    }
}
