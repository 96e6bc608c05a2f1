/*
 * Pairs two apps on the local network over UDP. One side runs OfferAsync, which listens on a fixed
 * port and answers any valid request with an offer carrying a flow id and its machine name. The
 * other side runs CompanionLoginLink.RunAsync, which broadcasts a request with its own nonce,
 * accepts only an offer that echoes that nonce, checks the flow through DiscordClient, and links
 * only after the user confirms a short code. Both sides drop datagrams from non-private senders.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using RenviRex.Licensing;

namespace RenviRex;

internal sealed record CompanionLoginOffer(string Kind, string Nonce, string FlowId, string DeviceName);

internal static class CompanionLoginDiscovery
{
    internal const int Port = 5012;
    internal const string Kind = "citadel-companion-login-v1";

    internal static bool PrivateAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)) return true;
        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 && (bytes[0] == 10 || bytes[0] == 192 && bytes[1] == 168 ||
            bytes[0] == 172 && bytes[1] is >= 16 and <= 31);
    }

    internal static async Task OfferAsync(string flowId, CancellationToken token)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
        while (true)
        {
            var packet = await udp.ReceiveAsync(token);
            if (packet.Buffer.Length > 512 || !PrivateAddress(packet.RemoteEndPoint.Address)) continue;
            try
            {
                using var document = JsonDocument.Parse(packet.Buffer);
                // GetProperty throws KeyNotFoundException for a missing field and GetString throws
                // InvalidOperationException for a non-string, so the filtered catch skips these
                // packets and malformed JSON without stopping the listener.
                if (document.RootElement.GetProperty("kind").GetString() != Kind) continue;
                var nonce = document.RootElement.GetProperty("nonce").GetString() ?? "";
                // Only a 32-hex-digit GUID without dashes is answered, which is the form the
                // broadcaster creates with ToString("N").
                if (!Guid.TryParseExact(nonce, "N", out _)) continue;
                var response = JsonSerializer.SerializeToUtf8Bytes(
                    new CompanionLoginOffer(Kind, nonce, flowId, Environment.MachineName), LicenseCrypto.Json);
                await udp.SendAsync(response, packet.RemoteEndPoint, token);
            }
            catch (Exception exception)
                when (exception is JsonException or KeyNotFoundException or InvalidOperationException) { }
        }
    }
}

internal sealed class CompanionLoginLink
{
    private readonly DiscordClient client;
    private readonly Func<string, Task<bool>> approve;

    public CompanionLoginLink(DiscordClient client, Func<string, Task<bool>> approve)
    {
        this.client = client;
        this.approve = approve;
    }

    /// <summary>
    /// Repeats broadcast and receive until the token is cancelled. Each pass waits at most 1.5 s
    /// for a reply. The nonce and both prompt records last for the whole run, so replies are
    /// matched to this run only.
    /// </summary>
    internal async Task RunAsync(CancellationToken token)
    {
        using var udp = new UdpClient { EnableBroadcast = true };
        var nonce = Guid.NewGuid().ToString("N");
        var prompted = new HashSet<string>(StringComparer.Ordinal);
        var promptTimes = new Dictionary<string, long>(StringComparer.Ordinal);
        while (!token.IsCancellationRequested)
        {
            try
            {
                var request = JsonSerializer.SerializeToUtf8Bytes(
                    new { kind = CompanionLoginDiscovery.Kind, nonce });
                await udp.SendAsync(request, new IPEndPoint(IPAddress.Broadcast, CompanionLoginDiscovery.Port), token);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(1500);
                var packet = await udp.ReceiveAsync(timeout.Token);
                // A continue inside the try skips the 2 s delay, so a rejected reply triggers a
                // new broadcast right away. A plain receive timeout still waits.
                if (packet.Buffer.Length > 1024 ||
                    !CompanionLoginDiscovery.PrivateAddress(packet.RemoteEndPoint.Address)) continue;
                var offer = JsonSerializer.Deserialize<CompanionLoginOffer>(packet.Buffer, LicenseCrypto.Json);
                if (offer == null || offer.Kind != CompanionLoginDiscovery.Kind || offer.Nonce != nonce ||
                    !LicenseCrypto.IsToken(offer.FlowId)) continue;
                var authenticated = await client.LinkCompanionAsync(offer.FlowId, false, token);
                var source = packet.RemoteEndPoint.Address.ToString();
                // Prompts only once per flow id, and at most once a minute per sender address. The
                // flow id is recorded before the user answers, so a declined flow is never asked
                // about again.
                if (authenticated && !prompted.Contains(offer.FlowId) &&
                    (!promptTimes.TryGetValue(source, out var last) ||
                     Environment.TickCount64 - last >= 60000))
                {
                    prompted.Add(offer.FlowId);
                    promptTimes[source] = Environment.TickCount64;
                    // The code comes from the first eight characters, so "abcd1234…" is shown as
                    // "ABCD-1234".
                    var code = offer.FlowId[..4].ToUpperInvariant() + "-" + offer.FlowId[4..8].ToUpperInvariant();
                    var device = new string((offer.DeviceName ?? "Companion").Where(c => !char.IsControl(c))
                        .Take(60).ToArray());
                    if (await approve($"Link Companion on {device} ({packet.RemoteEndPoint.Address})?\n\n" +
                        $"Verification code: {code}\n\nConfirm that this code matches Companion on PC 1."))
                        await client.LinkCompanionAsync(offer.FlowId, true, token);
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (Exception exception) when (exception is SocketException or JsonException or IOException or
                HttpRequestException)
            {
                // Discovery retries while Companion waits.
            }
            await Task.Delay(2000, token);
        }
    }
}
