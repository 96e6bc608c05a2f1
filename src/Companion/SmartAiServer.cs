using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace RenviRex.Companion;

/// <summary>
/// Serves desktop frames to Contesso AI on PC 2 over TCP port 5008. PC 2 sends the pairing code as
/// its first line; each further line asks for one frame, answered with one line holding a JPEG
/// data URI, or an empty line when there is no frame yet.
/// </summary>
internal sealed class SmartAiServer : IDisposable
{
    internal const int Port = 5008;
    internal const int FrameWidth = 640;
    internal const int FrameHeight = 360;
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RenviRex.SmartAi.v1");
    private readonly Action<string> log;
    private readonly CancellationTokenSource stop = new();

    /// <summary>
    /// The pairing code is kept with ProtectedData, so it stays the same across restarts.
    /// </summary>
    internal SmartAiServer(Action<string> log)
    {
        this.log = log;
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JinxCompanion", "smart-ai.dat");
        if (File.Exists(path))
            PairingCode = Encoding.ASCII.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser));
        if (!SiegeSettingsExchange.IsValidCode(PairingCode))
        {
            PairingCode = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, ProtectedData.Protect(
                Encoding.ASCII.GetBytes(PairingCode), Entropy, DataProtectionScope.CurrentUser));
        }
        _ = ListenAsync();
    }

    internal string PairingCode { get; } = "";

    private async Task ListenAsync()
    {
        var listener = new TcpListener(IPAddress.Any, Port);
        try
        {
            listener.Start();
            using var registration = stop.Token.Register(listener.Stop);
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync();
                if (CompanionLoginDiscovery.PrivateAddress(((IPEndPoint)client.Client.RemoteEndPoint).Address))
                    _ = ServeAsync(client);
                else client.Dispose();
            }
        }
        catch (Exception error) when (error is SocketException or ObjectDisposedException or InvalidOperationException)
        {
            if (!stop.IsCancellationRequested) log("Contesso AI pairing stopped: " + error.Message);
        }
        finally { listener.Stop(); }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        using (stop.Token.Register(client.Close))
        {
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                if (await reader.ReadLineAsync() != PairingCode) return;
                using var capture = new DesktopCapture(FrameWidth, FrameHeight);
                while (await reader.ReadLineAsync() is not null)
                    await writer.WriteLineAsync(capture.Capture() ?? "");
            }
            catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException or
                InvalidOperationException or System.Runtime.InteropServices.ExternalException or OpenCvSharp.OpenCVException or TypeInitializationException or DllNotFoundException)
            {
                if (!stop.IsCancellationRequested) log("Contesso AI frame request failed: " + error);
            }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        stop.Dispose();
    }
}
