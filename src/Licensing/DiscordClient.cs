using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenviRex.Licensing;

/// <summary>
/// Discord sign-in on the licence server. The main app signs in in the browser; a companion waits
/// until the main app on PC 2 approves it. The session is kept with ProtectedData for the current
/// user, and leases replace the key validation of the LicenseClient.
/// </summary>
internal sealed class DiscordClient : IDisposable
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RenviRex.Discord.v1");
    private readonly LicenseClient client;
    private readonly string product;
    private readonly Action<Uri> openBrowser;
    private readonly HttpClient http;
    private readonly string path;
    private DiscordSession? session;

    internal DiscordClient(LicenseClient client, string product, Action<Uri>? openBrowser = null)
    {
        this.client = client;
        this.product = product;
        this.openBrowser = openBrowser ?? (uri =>
        {
            using var _ = Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        });
        http = new(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = client.Server,
            Timeout = TimeSpan.FromSeconds(12)
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RenviRex/1.0 DiscordClient");
        http.DefaultRequestHeaders.Add("X-Fenlalio-Version", AppUpdater.CurrentVersion);
        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenviRex", "Discord", product + ".dat");
        session = Load();
        client.DiscordValidation = token => LeaseAsync(token);
    }

    internal bool HasSession => session is not null;
    internal DiscordProfile? Profile { get; private set; }
    /// <summary>The avatar as a data URI, from the last lease.</summary>
    internal string? AvatarData { get; private set; }

    /// <summary>
    /// Browser sign-in: starts a flow, shows its code, opens the browser and polls until the
    /// session is granted. Gives up after 10 minutes with OperationCanceledException.
    /// </summary>
    internal async Task SignInAsync(Action<string> showCode, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        var flow = await StartAsync(false, timeout.Token);
        showCode(Code(flow.FlowId));
        openBrowser(new Uri(client.Server, flow.Url ?? throw new IOException("The sign-in address is missing.")));
        await PollAsync(flow.FlowId, timeout.Token);
    }

    /// <summary>
    /// Companion sign-in: starts a companion flow, shows its code and answers the main app's LAN
    /// discovery with the flow id while polling, until PC 2 approves the flow.
    /// </summary>
    internal async Task WaitForMainAsync(Action<string> showCode, CancellationToken token)
    {
        var flow = await StartAsync(true, token);
        showCode(Code(flow.FlowId));
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        var offer = CompanionLoginDiscovery.OfferAsync(flow.FlowId, stop.Token);
        var poll = PollAsync(flow.FlowId, stop.Token);
        try { await await Task.WhenAny(offer, poll); }
        finally
        {
            // The other task ends with the cancellation, which is expected here.
            stop.Cancel();
            await Task.WhenAll(offer, poll).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Main app side: with confirm false this only asks whether the flow may be linked; with
    /// confirm true it approves the companion. False without a session.
    /// </summary>
    internal async Task<bool> LinkCompanionAsync(string flowId, bool confirm, CancellationToken token)
    {
        if (session is null) return false;
        using var response = await SendAsync("v1/discord/link", new { flowId, confirm }, token);
        return true;
    }

    internal async Task<LicenseLease> LeaseAsync(CancellationToken token = default)
    {
        if (session is null) throw SignInRequired();
        string challenge = LicenseCrypto.RandomToken();
        var watch = Stopwatch.StartNew();
        using var response = await SendAsync("v1/discord/lease",
            new { deviceId = client.Activation.DeviceId, challenge }, token);
        var reply = await response.Content.ReadFromJsonAsync<LeaseReply>(LicenseCrypto.Json, token)
            ?? throw new IOException("The lease response was empty.");
        var lease = client.VerifyDiscord(reply.Receipt, challenge, watch.Elapsed);
        Profile = reply.Profile;
        AvatarData = reply.AvatarData;
        return lease;
    }

    private async Task<Flow> StartAsync(bool companion, CancellationToken token)
    {
        using var response = await SendAsync("v1/discord/start", new
        {
            product, deviceId = client.Activation.DeviceId, companion, deviceName = Environment.MachineName
        }, token);
        var flow = await response.Content.ReadFromJsonAsync<Flow>(LicenseCrypto.Json, token);
        if (flow is null || !LicenseCrypto.IsToken(flow.FlowId)) throw new IOException("The sign-in flow is invalid.");
        return flow;
    }

    /// <summary>
    /// 202 means the flow is still waiting; 200 carries the session token.
    /// </summary>
    private async Task PollAsync(string flowId, CancellationToken token)
    {
        while (true)
        {
            await Task.Delay(2000, token);
            using var response = await SendAsync("v1/discord/poll", new { flowId }, token);
            if (response.StatusCode == HttpStatusCode.Accepted) continue;
            var granted = await response.Content.ReadFromJsonAsync<Grant>(LicenseCrypto.Json, token);
            if (granted is null || !LicenseCrypto.IsToken(granted.Token))
                throw new CryptographicException("Invalid Discord session credential.");
            Save(new DiscordSession(granted.Token, client.Activation.DeviceId, product));
            return;
        }
    }

    /// <summary>
    /// 401 drops the session. 403 means the account has no licence, 426 that this version is
    /// refused; other failures throw HttpRequestException.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(string endpoint, object body, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(body, options: LicenseCrypto.Json)
        };
        if (session is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        var response = await http.SendAsync(request, token);
        try
        {
            switch (response.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    Drop();
                    throw SignInRequired();
                case HttpStatusCode.Forbidden:
                    throw new DiscordLicenseNeededException("This Discord account has no active Contesso license.");
                case HttpStatusCode.UpgradeRequired:
                    throw new LicenseUpdateRequiredException();
            }
            response.EnsureSuccessStatusCode();
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    private Exception SignInRequired() => product == "companion"
        ? new CompanionMainSignInRequiredException("Sign in to Contesso on PC 2 to access Companion.")
        : new ActivationRejectedException();

    /// <summary>
    /// A session stored for another product or device is ignored, as is one that cannot be read.
    /// </summary>
    private DiscordSession? Load()
    {
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<DiscordSession>(plain, LicenseCrypto.Json);
            return stored is not null && stored.Product == product && stored.DeviceId == client.Activation.DeviceId
                ? stored : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            CryptographicException or JsonException) { return null; }
    }

    private void Save(DiscordSession created)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(created, LicenseCrypto.Json), Entropy, DataProtectionScope.CurrentUser));
        session = created;
    }

    private void Drop()
    {
        session = null;
        Profile = null;
        AvatarData = null;
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// The code both PCs show for a flow: "ab12cd34…" shows as "AB12-CD34".
    /// </summary>
    private static string Code(string flowId) =>
        flowId[..4].ToUpperInvariant() + "-" + flowId[4..8].ToUpperInvariant();

    public void Dispose() => http.Dispose();

    private sealed record Flow(string FlowId, string? Url);
    private sealed record Grant(string Token);
    private sealed record LeaseReply(SignedReceipt Receipt, DiscordProfile? Profile, string? AvatarData);
}
