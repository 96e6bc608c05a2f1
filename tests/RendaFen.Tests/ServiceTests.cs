/*
 * Runs the desktop services over real loopback sockets on fixed ports, and presses a real mouse
 * button on the X display with xdotool, so these tests belong to the serial Desktop collection.
 * One test drives the relay through a simulated PC 2, one checks that the pairing code guards
 * frames and survives a restart, and one checks that capture reuses an image while the screen does
 * not change.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RenviRex;
using RenviRex.Companion;

namespace RendaFen.Tests;

[Collection("Desktop")]
public class ServiceTests
{
    [Fact]
    public async Task Relay_serves_PC_2_until_it_disconnects()
    {
        var statuses = new ConcurrentQueue<RelayServer.ConnectionStatus?>();
        bool closed = false;
        var siege = new SiegeSharing();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The simulated PC 2 listens on ButtonsPort, where the relay sends the button reports.
        using var pc2 = new UdpClient(new IPEndPoint(IPAddress.Loopback, MouseInputProtocol.ButtonsPort));
        var relay = RelayServer.RunAsync(statuses.Enqueue, siege, () => closed = true, stop.Token);
        var endpoint = new IPEndPoint(IPAddress.Loopback, RelayServer.Port);
        async Task Send(string text) => await pc2.SendAsync(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetByteCount(text), endpoint);

        // An oversized ping must not produce any connection status.
        await Send(MouseInputProtocol.Ping + new string(' ', 600));
        await Task.Delay(300);
        Assert.Empty(statuses);

        await Send(MouseInputProtocol.Encode(new MouseInputCommand("bindings", 70, -4)));
        await Until(() => !statuses.IsEmpty);
        // The bindings 70 and -4 appear in the status as "F" and "Mouse 4", and the other two
        // slots as "None".
        Assert.Equal(new RelayServer.ConnectionStatus("127.0.0.1", "F", "Mouse 4", "None", "None"), statuses.Last());

        Process.Start("xdotool", "mousedown 1")!.WaitForExit();
        var buttons = await pc2.ReceiveAsync();
        Process.Start("xdotool", "mouseup 1")!.WaitForExit();
        Assert.Equal("JINX_BUTTONS:1,0,0", Encoding.UTF8.GetString(buttons.Buffer));

        // A correct code with nothing shared fails as unreadable, while an unknown code gets no
        // reply at all.
        var unreadable = await Assert.ThrowsAsync<IOException>(() => SiegeSettingsExchange.FetchAsync(siege.Code, stop.Token, endpoint));
        Assert.Contains("could not read", unreadable.Message);
        var unanswered = await Assert.ThrowsAsync<IOException>(() => SiegeSettingsExchange.FetchAsync(Guid.NewGuid().ToString("N"), stop.Token, endpoint));
        Assert.StartsWith("No Siege settings reply", unanswered.Message);

        // Disconnecting ends RunAsync and calls the close callback.
        await Send(MouseInputProtocol.Disconnect);
        await relay;
        Assert.True(closed);
    }

    [Fact]
    public void Pairing_code_unlocks_desktop_frames()
    {
        string code;
        using (var server = new SmartAiServer(_ => { }))
        {
            code = server.PairingCode;
            // A wrong code gets no line back, so Ask returns null.
            Assert.Null(Ask("0123456789abcdef0123456789abcdef"));
            var frame = Ask(code);
            Assert.StartsWith("data:image/jpeg;base64,", frame);
            // 23 is the length of the "data:image/jpeg;base64," prefix that comes before the
            // base64 image.
            using var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(frame![23..])));
            Assert.Equal(new Size(SmartAiServer.FrameWidth, SmartAiServer.FrameHeight), image.Size);
        }
        using var restarted = new SmartAiServer(_ => { });
        // The new server must come up with the same pairing code as the first one.
        Assert.Equal(code, restarted.PairingCode);
    }

    [Fact]
    public void Capture_repeats_the_previous_image_without_a_new_frame()
    {
        using var capture = new DesktopCapture(64, 36);
        var first = capture.Capture();
        Assert.NotNull(first);
        // With nothing changed on screen, the second call returns the same image object.
        Assert.Same(first, capture.Capture());
    }

    private static string? Ask(string code)
    {
        using var client = new TcpClient("127.0.0.1", SmartAiServer.Port);
        var stream = client.GetStream();
        // The protocol is two lines: first the pairing code, then the "frame" command.
        var request = Encoding.ASCII.GetBytes(code + "\nframe\n");
        stream.Write(request, 0, request.Length);
        return new StreamReader(stream).ReadLine();
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls for up to about five seconds and returns quietly on timeout, leaving the failure
        // to the next assertion.
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
    }
}
