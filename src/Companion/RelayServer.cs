using System.Net;
using System.Net.Sockets;
using System.Text;
using RenviRex.Receiver;

namespace RenviRex.Companion;

/// <summary>
/// The keyboard relay on UDP port 5007. PC 2 sends its bindings, pings and Siege settings
/// requests; this side sends PC 1's physical mouse buttons and preset shortcuts back to PC 2.
/// </summary>
internal static class RelayServer
{
    internal const int Port = 5007;

    internal sealed record ConnectionStatus(string Address, string Primary, string Secondary, string Both, string RcsToggle);

    /// <summary>
    /// Runs until token is cancelled or PC 2 disconnects, which calls close. report gets null while
    /// waiting for PC 2, which happens again after 5 s without a message.
    /// </summary>
    internal static async Task RunAsync(Action<ConnectionStatus?> report, SiegeSharing siege, Action close,
        CancellationToken token)
    {
        using var monitor = new PhysicalMouseMonitor();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
        IPAddress? peer = null;
        (int Primary, int Secondary) bindings = (0, 0);
        var heard = Environment.TickCount64;
        int buttons = monitor.Buttons;
        var preset = monitor.Preset;
        var receive = udp.ReceiveAsync(token).AsTask();
        while (true)
        {
            await Task.WhenAny(receive, Task.Delay(5, token));
            token.ThrowIfCancellationRequested();
            if (receive.IsCompleted)
            {
                var packet = await receive;
                receive = udp.ReceiveAsync(token).AsTask();
                var address = packet.RemoteEndPoint.Address;
                var text = Encoding.UTF8.GetString(packet.Buffer);
                if (text.Length > 512 || !CompanionLoginDiscovery.PrivateAddress(address)) continue;
                if (text.StartsWith(SiegeSettingsExchange.RequestPrefix, StringComparison.Ordinal))
                {
                    if (SiegeSettingsExchange.ReadRequest(text, siege.Code) is { } nonce)
                    {
                        var reply = Encoding.UTF8.GetBytes(SiegeSettingsExchange.CreateReply(siege.Code, nonce, siege.Read()!));
                        await udp.SendAsync(reply, reply.Length, packet.RemoteEndPoint);
                    }
                }
                // The first message makes its sender PC 2; others are ignored until it falls silent.
                if (peer is not null && !peer.Equals(address)) continue;
                heard = Environment.TickCount64;
                bool changed = peer is null;
                peer = address;
                if (text == MouseInputProtocol.Disconnect)
                {
                    close();
                    return;
                }
                if (MouseInputProtocol.TryDecode(text, out var command) && command!.Action == "bindings")
                {
                    monitor.ConfigureShortcuts(command.X, command.Y);
                    changed |= bindings != (command.X, command.Y);
                    bindings = (command.X, command.Y);
                }
                if (changed)
                    report(new ConnectionStatus(address.ToString(), KeyName(bindings.Primary),
                        KeyName(bindings.Secondary), KeyName(0), KeyName(0)));
            }
            if (peer is null) continue;
            if (Environment.TickCount64 - heard > 5000)
            {
                peer = null;
                report(null);
                continue;
            }
            if (monitor.Buttons == buttons && monitor.Preset == preset) continue;
            buttons = monitor.Buttons;
            preset = monitor.Preset;
            var state = Encoding.UTF8.GetBytes(FormattableString.Invariant(
                $"{MouseInputProtocol.ButtonsPrefix}{buttons},{preset.Id},{preset.Sequence}"));
            await udp.SendAsync(state, state.Length, new IPEndPoint(peer, MouseInputProtocol.ButtonsPort));
        }
    }

    /// <summary>
    /// Key codes 8..254 are named like Keys; the negative codes are the mouse shortcuts.
    /// </summary>
    internal static string KeyName(int code) => code switch
    {
        0 => "None",
        -4 => "Mouse 4",
        -5 => "Mouse 5",
        MouseInputProtocol.WheelUp => "Wheel up",
        MouseInputProtocol.WheelDown => "Wheel down",
        _ => ((Keys)code).ToString()
    };
}
