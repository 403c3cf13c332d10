// Stand-in for the SanVPN API, the product's server, which can't be had here. Not part of the client.
// Accounts come from accounts.json beside it, sessions are kept in sessions.json there; Setup.exe files for the update feed from its releases folder.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SanVPN.Stubs;

public sealed class ApiStub : IDisposable
{
    private const string SetupPrefix = "SanVPN-Setup-";
    private readonly HttpListener _listener = new();
    private readonly JArray _accounts;
    private readonly string _sessionsFile;
    private readonly JObject _sessions;
    private readonly ConcurrentDictionary<string, JObject> _paid = new();

    public ApiStub(string prefix, string folder)
    {
        _accounts = JArray.Parse(File.ReadAllText(Path.Combine(folder, "accounts.json")));
        _sessionsFile = Path.Combine(folder, "sessions.json");
        _sessions = File.Exists(_sessionsFile) ? JObject.Parse(File.ReadAllText(_sessionsFile)) : new JObject();
        Releases = Directory.CreateDirectory(Path.Combine(folder, "releases")).FullName;
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        Task.Run(ServeAsync);
    }

    public string Releases { get; }

    // The stand-in answers every account unpaid: only a test's own call makes one paid.
    public void MarkPaid(string email, string plan, DateTime expires)
    {
        _paid[email] = new JObject { ["plan"] = plan, ["expiresAt"] = expires };
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url.AbsolutePath;
        if (request.HttpMethod == "POST" && path == "/api/auth/login")
        {
            var body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
            var email = ((string?)body["email"] ?? string.Empty).Trim();
            var password = (string?)body["password"] ?? string.Empty;
            var account = _accounts.FirstOrDefault(a => string.Equals((string?)a["email"], email, StringComparison.OrdinalIgnoreCase));
            if (email.Length == 0 || password.Length == 0)
            {
                Reply(context, 400, new JObject { ["message"] = "Введите email и пароль" });
            }
            else if (account is null || (string?)account["password"] != password)
            {
                Reply(context, 401, new JObject { ["message"] = "Неверный email или пароль" });
            }
            else
            {
                var token = Guid.NewGuid().ToString("N");
                lock (_sessions)
                {
                    _sessions[token] = account["email"];
                    File.WriteAllText(_sessionsFile, _sessions.ToString());
                }
                Reply(context, 200, new JObject { ["token"] = token });
            }
        }
        else if (request.HttpMethod == "GET" && path == "/api/me")
        {
            var token = (request.Headers["Authorization"] ?? string.Empty).Replace("Bearer ", string.Empty);
            string? email;
            lock (_sessions)
            {
                email = (string?)_sessions[token];
            }
            var account = _accounts.FirstOrDefault(a => (string?)a["email"] == email);
            if (account is null)
            {
                Reply(context, 401, new JObject { ["message"] = "Сессия истекла, войдите снова" });
                return;
            }

            _paid.TryGetValue(email!, out var paid);
            Reply(context, 200, new JObject
            {
                ["email"] = email,
                ["active"] = paid is not null,
                ["plan"] = paid?["plan"],
                ["expiresAt"] = paid?["expiresAt"],
                ["deviceLimit"] = account["deviceLimit"],
                ["devicesUsed"] = account["devicesUsed"],
                ["trafficBytes"] = account["trafficBytes"],
                ["serverName"] = account["serverName"],
                ["singBoxConfig"] = SingBoxConfig(account)
            });
        }
        else if (request.HttpMethod == "GET" && path == "/api/updates/windows")
        {
            var newest = Directory.GetFiles(Releases, SetupPrefix + "*.exe")
                .Select(file => Version.TryParse(Path.GetFileNameWithoutExtension(file).Substring(SetupPrefix.Length), out var version) ? version : null)
                .Max();
            Reply(context, 200, new JObject
            {
                ["version"] = newest?.ToString(),
                ["url"] = newest is null ? null : new Uri(request.Url, $"/releases/{SetupPrefix}{newest}.exe").ToString()
            });
        }
        else if (request.HttpMethod == "GET" && path.StartsWith("/releases/") && File.Exists(Path.Combine(Releases, Path.GetFileName(path))))
        {
            var bytes = File.ReadAllBytes(Path.Combine(Releases, Path.GetFileName(path)));
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        else
        {
            Reply(context, 404, new JObject { ["message"] = "Не найдено" });
        }
    }

    // The account's sing-box config: a local mixed inbound that sets the system proxy, VLESS over WebSocket and TLS to its server.
    private static JObject SingBoxConfig(JToken account)
    {
        var host = account["serverHost"];
        return new JObject
        {
            ["log"] = new JObject { ["level"] = "info" },
            ["inbounds"] = new JArray(new JObject
            {
                ["type"] = "mixed",
                ["tag"] = "mixed-in",
                ["listen"] = "127.0.0.1",
                ["listen_port"] = 2080,
                ["set_system_proxy"] = true
            }),
            ["outbounds"] = new JArray(new JObject
            {
                ["type"] = "vless",
                ["tag"] = "proxy",
                ["server"] = host,
                ["server_port"] = 443,
                ["uuid"] = account["id"],
                ["tls"] = new JObject { ["enabled"] = true, ["server_name"] = host },
                ["transport"] = new JObject { ["type"] = "ws", ["path"] = "/ws", ["headers"] = new JObject { ["Host"] = host } }
            })
        };
    }

    private static void Reply(HttpListenerContext context, int status, JObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
