/*
 * Talks to the SanVPN HTTP API. Login stores the returned bearer token in a file, and every later
 * request reads that file to authenticate. The shared HttpClient takes its base address from the
 * ApiBaseUrl app setting and is also used by the updater. Login ends with a call to api/me, so
 * callers get an AppState rather than the raw login answer.
 */
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SanVPN.Windows;

public sealed class SanVpnApi
{
    internal static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ConfigurationManager.AppSettings["ApiBaseUrl"]),
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Being logged in means only that the token file exists; its contents are not checked.
    /// </summary>
    public bool HasToken => File.Exists(AppPaths.TokenFile);

    public async Task<AppState> LoginAsync(string email, string password, CancellationToken ct)
    {
        var answer = await SendAsync(HttpMethod.Post, "api/auth/login", new JObject { ["email"] = email, ["password"] = password }, ct);
        Directory.CreateDirectory(AppPaths.Root);
        File.WriteAllText(AppPaths.TokenFile, (string?)answer["token"]);
        return await MeAsync(ct);
    }

    public async Task<AppState> MeAsync(CancellationToken ct)
    {
        return AppState.FromAccount(await SendAsync(HttpMethod.Get, "api/me", null, ct));
    }

    public void Logout()
    {
        // Logout only deletes the token file, and File.Delete does nothing when the file is
        // already gone.
        File.Delete(AppPaths.TokenFile);
    }

    private async Task<JObject> SendAsync(HttpMethod method, string path, JObject? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (HasToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", File.ReadAllText(AppPaths.TokenFile));
        }
        if (body is not null)
        {
            request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        }

        using var response = await Http.SendAsync(request, ct);
        // Error answers are read as JSON too; their message field becomes the exception text, with
        // the HTTP reason phrase as fallback.
        var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException((string?)answer["message"] ?? response.ReasonPhrase);
        }
        return answer;
    }
}
