/*
 * Exercises the licensing layer from receipt signatures through the local activation file to the
 * HTTP, Discord and UDP paths of the client, plus the companion sign-in dialog. StatusServer gives
 * each network test a real loopback endpoint that answers with one chosen status, so the client's
 * mapping from status codes to exception types can be checked without a licence service. The
 * file-local Licensing helper gives every store its own directory and a random hardware hash, so
 * no test sees another's activation. TestKey signs receipts with a throwaway P-256 key in the same
 * JSON form that LicenseCrypto reads.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using RenviRex;
using RenviRex.Licensing;

namespace RendaFen.Tests;

/// <summary>Answers every request on a free loopback port with one status code.</summary>
file sealed class StatusServer : IDisposable
{
    readonly HttpListener listener = new();
    internal Uri Url { get; }

    internal StatusServer(int status)
    {
        // Binding port 0 makes the OS choose a free loopback port; the probe is stopped so
        // HttpListener can take that port number next.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Url.ToString());
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Dispose closes the listener, which makes the pending GetContextAsync throw;
                // catching that is the only way the loop ends.
                try { context = await listener.GetContextAsync(); } catch { return; }
                // The request body is read to the end before the status is sent, so the client is
                // never answered in the middle of its upload.
                context.Request.InputStream.CopyTo(Stream.Null);
                context.Response.StatusCode = status;
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}

file static class Licensing
{
    /// <summary>
    /// Each call gives a new directory under TestHome.Root, so every store gets its own
    /// activation.dat.
    /// </summary>
    internal static string TempDir() => Path.Combine(TestHome.Root, "licensing-" + Guid.NewGuid().ToString("N"));

    internal static string NewHardware() => LicenseCrypto.Hash(Guid.NewGuid().ToString());

    /// <summary>A client with the product's trusted key, never a test key.</summary>
    internal static LicenseClient NewClient(Uri server)
    {
        // The hardware value is read once and captured, so the store's provider returns the same
        // identity on every call; a new value per call would look like moved hardware to the
        // store.
        string hardware = NewHardware();
        return new(server, LicenseTrust.PublicKeyPem, new ActivationStore(TempDir(), () => hardware));
    }
}

public class LicensingTests
{
    /// <summary>
    /// Every receipt below is issued for this device id; a receipt is only accepted when the caller
    /// passes the same id.
    /// </summary>
    const string Device = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    sealed class TestKey
    {
        readonly AsymmetricCipherKeyPair pair;
        internal string Pem { get; }

        internal TestKey()
        {
            // Creates a fresh P-256 key pair for each instance, so a second TestKey can never
            // verify against the first one's PEM.
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            pair = generator.GenerateKeyPair();
            var text = new StringWriter();
            var writer = new Org.BouncyCastle.OpenSsl.PemWriter(text);
            writer.WriteObject(pair.Public);
            // The PEM writer buffers its output; without this flush the StringWriter could still
            // be empty when Pem is read.
            writer.Writer.Flush();
            Pem = text.ToString();
        }

        internal SignedReceipt Sign(ReceiptData data)
        {
            // The payload is serialized with LicenseCrypto.Json, so its field names and layout
            // match what Verify parses back.
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(data, LicenseCrypto.Json);
            // PLAIN-ECDSA gives the signature as fixed-length r and s joined together, not DER,
            // which is the form this test expects Verify to accept.
            var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(true, pair.Private);
            signer.BlockUpdate(payload, 0, payload.Length);
            return new(Convert.ToBase64String(payload), Convert.ToBase64String(signer.GenerateSignature()));
        }
    }

    /// <summary>
    /// A single key is shared by all tests here; the mismatch cases build their own second key.
    /// </summary>
    static readonly TestKey Key = new();

    /// <summary>
    /// The first two timestamps are ten minutes apart, and the receipt names version "1.2", which
    /// is the version the success test checks against.
    /// </summary>
    static ReceiptData Data(string challenge) => new(Device, challenge, "pro",
        new DateTimeOffset(2030, 1, 1, 12, 0, 0, TimeSpan.Zero), new DateTimeOffset(2030, 1, 1, 12, 10, 0, TimeSpan.Zero),
        new DateTimeOffset(2031, 1, 1, 0, 0, 0, TimeSpan.Zero), "1.2");

    [Fact]
    public void Verify_accepts_a_matching_signed_receipt_with_or_without_a_version_check()
    {
        string challenge = LicenseCrypto.RandomToken();
        var data = Data(challenge);
        var receipt = Key.Sign(data);

        // Passing null for the version leaves that check out, and the same receipt still verifies.
        Assert.Equal(data, LicenseCrypto.Verify(receipt, Key.Pem, Device, challenge, "1.2"));
        Assert.Equal(data, LicenseCrypto.Verify(receipt, Key.Pem, Device, challenge, null));
    }

    [Theory]
    [InlineData("other key")]
    [InlineData("malformed")]
    [InlineData("device")]
    [InlineData("challenge")]
    [InlineData("version")]
    [InlineData("lease")]
    public void Verify_refuses_a_receipt_that_does_not_match(string fault)
    {
        string challenge = LicenseCrypto.RandomToken(), device = Device, version = "1.2";
        var data = Data(challenge);
        var receipt = Key.Sign(data);
        // Each case changes exactly one input, so a failing case points at a single check in
        // Verify.
        switch (fault)
        {
            case "other key": receipt = new TestKey().Sign(data); break;
            // A signature that is not base64 at all must also surface as CryptographicException,
            // not as a format error.
            case "malformed": receipt = receipt with { Signature = "not base64!" }; break;
            case "device": device = LicenseCrypto.Hash("other device"); break;
            case "challenge": challenge = LicenseCrypto.RandomToken(); break;
            case "version": version = "1.3"; break;
            // Re-signing with the lease ending at the moment of issue keeps the signature valid,
            // so only the lease rule can refuse it.
            case "lease": receipt = Key.Sign(data with { LeaseExpiresAt = data.IssuedAt }); break;
        }

        Assert.Throws<CryptographicException>(() => LicenseCrypto.Verify(receipt, Key.Pem, device, challenge, version));
    }

    [Fact]
    public void ActivationStore_creates_a_blank_bound_record_then_reloads_the_saved_token()
    {
        string directory = Licensing.TempDir(), hardware = LicenseCrypto.Hash("a");
        var store = new ActivationStore(directory, () => hardware);

        // The first Load on an empty directory writes activation.dat and returns a record bound to
        // the hardware with an empty token.
        var created = store.Load();
        Assert.Equal(new LocalActivation(hardware, "", hardware), created);
        Assert.True(File.Exists(Path.Combine(directory, "activation.dat")));

        var activated = created with { ActivationToken = LicenseCrypto.Hash("token") };
        store.Save(activated);
        // A second store on the same directory reads the token back, which proves it was saved to
        // disk and not held in memory.
        Assert.Equal(activated, new ActivationStore(directory, () => hardware).Load());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ActivationStore_on_other_hardware_resets_only_when_refresh_is_allowed(bool allowRefresh)
    {
        string directory = Licensing.TempDir(), first = LicenseCrypto.Hash("a"), second = LicenseCrypto.Hash("b");
        var store = new ActivationStore(directory, () => first);
        store.Save(store.Load() with { ActivationToken = LicenseCrypto.Hash("token") });

        // The third argument decides what a store does when the saved record belongs to other
        // hardware: with true, Load drops the saved token and binds a blank record to the new
        // hardware; with false, Load throws IOException.
        var moved = new ActivationStore(directory, () => second, allowRefresh);
        if (allowRefresh) Assert.Equal(new LocalActivation(second, "", second), moved.Load());
        else Assert.Throws<IOException>(() => moved.Load());
    }

    [Fact]
    public void ActivationStore_refuses_an_invalid_hardware_identity()
    {
        // An identity that is not in hash form is refused when Load runs, not when the store is
        // constructed.
        var store = new ActivationStore(Licensing.TempDir(), () => "not-a-hardware-hash");
        Assert.Throws<IOException>(() => store.Load());
    }

    [Theory]
    [InlineData(403, typeof(ActivationRejectedException))]
    [InlineData(426, typeof(LicenseUpdateRequiredException))]
    [InlineData(500, typeof(HttpRequestException))]
    public async Task ActivateAsync_maps_server_refusals(int status, Type expected)
    {
        // Each status is mapped to its own exception: 403 to a rejected activation, 426 to a
        // required update, and any other failure such as 500 to a plain HttpRequestException.
        using var server = new StatusServer(status);
        using var client = Licensing.NewClient(server.Url);

        await Assert.ThrowsAsync(expected, () => client.ActivateAsync(" abcd-efgh ", CancellationToken.None));
        // A failed activation must leave the client without an activation.
        Assert.False(client.HasActivation);
    }

    [Fact]
    public async Task ValidateAsync_without_an_activation_is_rejected()
    {
        // With no stored activation, validation is refused as rejected; the address itself is not
        // expected to answer.
        using var client = Licensing.NewClient(new Uri("http://127.0.0.1:9/"));
        await Assert.ThrowsAsync<ActivationRejectedException>(() => client.ValidateAsync(CancellationToken.None));
    }

    [Theory]
    [InlineData("http://licensing.example/")]
    [InlineData("https://licensing.example/?key=1")]
    public void LicenseClient_refuses_an_unsafe_server_url(string url)
    {
        // Plain http to a non-loopback host and an https address with a query string are both
        // refused in the constructor, while the http loopback address of StatusServer is accepted
        // by the other tests.
        var store = new ActivationStore(Licensing.TempDir(), Licensing.NewHardware);
        Assert.Throws<ArgumentException>(() => new LicenseClient(new Uri(url), LicenseTrust.PublicKeyPem, store));
    }
}

/// <summary>
/// xUnit runs the tests of one collection one after another, so these desktop tests never share the
/// display or fixed ports at the same time.
/// </summary>
[Collection("Desktop")]
public class LicensingDesktopTests
{
    /// <summary>
    /// The dialog test expects exactly two labels with this exact text.
    /// </summary>
    const string Hint = "Open Contesso on PC 2 and sign in to access Companion.";

    [Theory]
    [InlineData("companion", typeof(CompanionMainSignInRequiredException))]
    [InlineData("contesso", typeof(ActivationRejectedException))]
    public async Task DiscordClient_without_a_session_asks_for_sign_in(string product, Type expected)
    {
        using var client = Licensing.NewClient(new Uri("http://127.0.0.1:9/"));
        // The delegate throws if it is ever called, and that exception type matches none of the
        // expected ones, so every check below has to hold without it.
        using var discord = new DiscordClient(client, product, _ => throw new InvalidOperationException());

        await Assert.ThrowsAsync(expected, () => discord.LeaseAsync());
        // The Discord lease replaces the key validation of the licence client.
        await Assert.ThrowsAsync(expected, () => client.ValidateAsync(CancellationToken.None));
        // Linking a companion needs a session, so it returns false here instead of throwing.
        Assert.False(await discord.LinkCompanionAsync(LicenseCrypto.Hash("flow"), true, CancellationToken.None));
    }

    [Theory]
    [InlineData(403, typeof(DiscordLicenseNeededException))]
    [InlineData(426, typeof(LicenseUpdateRequiredException))]
    [InlineData(400, typeof(HttpRequestException))]
    public async Task WaitForMainAsync_maps_server_refusals(int status, Type expected)
    {
        using var server = new StatusServer(status);
        using var client = Licensing.NewClient(server.Url);
        using var discord = new DiscordClient(client, "companion");
        string? code = null;

        // No code is shown and no session is kept when the server refuses: 403 becomes a needed
        // Discord licence, 426 a required update, 400 an HttpRequestException.
        await Assert.ThrowsAsync(expected, () => discord.WaitForMainAsync(shown => code = shown, CancellationToken.None));
        Assert.Null(code);
        Assert.False(discord.HasSession);
    }

    [Fact]
    public async Task OfferAsync_answers_only_well_formed_discovery_requests()
    {
        string flow = LicenseCrypto.Hash("flow"), nonce = Guid.NewGuid().ToString("N");
        using var stop = new CancellationTokenSource();
        var offer = CompanionLoginDiscovery.OfferAsync(flow, stop.Token);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // With a 700 ms timeout, Receive returns null through the SocketException instead of
        // blocking when no reply comes.
        udp.Client.ReceiveTimeout = 700;
        var target = new IPEndPoint(IPAddress.Loopback, CompanionLoginDiscovery.Port);
        void Send(string json) { var bytes = Encoding.UTF8.GetBytes(json); udp.Send(bytes, bytes.Length, target); }
        byte[]? Receive()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            try { return udp.Receive(ref from); }
            catch (SocketException) { return null; }
        }

        // A request of the wrong kind and one whose nonce is not a GUID must both go unanswered
        // within the timeout.
        Send("{\"kind\":\"other-kind\",\"nonce\":\"" + Guid.NewGuid().ToString("N") + "\"}");
        Send("{\"kind\":\"" + CompanionLoginDiscovery.Kind + "\",\"nonce\":\"not-a-guid\"}");
        Assert.Null(Receive());

        // Malformed JSON is skipped and the listener keeps answering.
        Send("{");
        // After skipping the broken packet, the listener must answer a valid request with the
        // offer, echoing the nonce and carrying the flow id.
        Send("{\"kind\":\"" + CompanionLoginDiscovery.Kind + "\",\"nonce\":\"" + nonce + "\"}");
        var reply = Receive();
        Assert.NotNull(reply);
        var answer = JsonSerializer.Deserialize<CompanionLoginOffer>(reply, LicenseCrypto.Json);
        Assert.Equal(CompanionLoginDiscovery.Kind, answer.Kind);
        Assert.Equal(nonce, answer.Nonce);
        Assert.Equal(flow, answer.FlowId);

        stop.Cancel();
        // ThrowsAny also accepts TaskCanceledException, because it derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => offer);
    }

    [Fact]
    public void Companion_dialog_shows_the_sign_in_hint_when_the_licence_is_refused()
    {
        // Mono runs every WindowsFormsSynchronizationContext on the thread of the first control, so
        // the dialog's awaits come back through a queue that this thread runs.
        var previous = SynchronizationContext.Current;
        var context = new QueueContext();
        // Turning AutoInstall off keeps WinForms from replacing QueueContext when the first
        // control is created.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            using var server = new StatusServer(403);
            using var client = Licensing.NewClient(server.Url);
            using var discord = new DiscordClient(client, "companion");
            // Closing a modeless form disposes it; DiscordSignInDialog.Dispose must not run twice.
            var dialog = new DiscordSignInDialog(discord, companion: true, autoConnect: true);
            try
            {
                dialog.Show();
                var watch = Stopwatch.StartNew();
                // Each pass pumps window messages, runs the continuations the dialog posted, and
                // sleeps briefly; the loop stops once both hints appear or after ten seconds.
                while (HintLabels(dialog) < 2 && watch.Elapsed < TimeSpan.FromSeconds(10))
                {
                    Application.DoEvents();
                    context.Run();
                    Thread.Sleep(20);
                }

                Assert.Equal(2, HintLabels(dialog));
            }
            finally { dialog.Close(); }
        }
        finally
        {
            // The previous context and AutoInstall are put back even if the test fails, so later
            // desktop tests run as before.
            SynchronizationContext.SetSynchronizationContext(previous);
            WindowsFormsSynchronizationContext.AutoInstall = true;
        }
    }

    /// <summary>
    /// Only Post is overridden; the base Send runs its callback straight away on the calling
    /// thread.
    /// </summary>
    sealed class QueueContext : SynchronizationContext
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Callback, object? State)> work = new();
        public override void Post(SendOrPostCallback callback, object? state) => work.Enqueue((callback, state));
        /// <summary>
        /// Keeps dequeuing until the queue is empty, so work posted while a callback runs is also
        /// handled in the same call.
        /// </summary>
        public void Run() { while (work.TryDequeue(out var item)) item.Callback(item.State); }
    }

    /// <summary>
    /// Counts recursively through nested containers; each Label whose text equals Hint adds one.
    /// </summary>
    static int HintLabels(Control parent) => parent.Controls.Cast<Control>()
        .Sum(child => (child is Label && child.Text == Hint ? 1 : 0) + HintLabels(child));
}
