/*
 * Reads Siege mouse sensitivity from GameSettings.ini and exchanges it between two machines over
 * UDP. SiegeSensitivity.ReadFile parses the [INPUT] and [DISPLAY_SETTINGS] sections into a record
 * that must pass IsValid. SiegeSettingsExchange signs every message with HMAC-SHA256 keyed by a
 * shared 32-hex-digit pairing code. FetchAsync broadcasts a timestamped request carrying a fresh
 * nonce, ReadRequest and CreateReply serve the answering side, and a reply counts only if its
 * signature verifies and it echoes that nonce.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

namespace RenviRex;

public sealed record SiegeSensitivity(
    int Horizontal,
    int Vertical,
    decimal Multiplier)
{
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "My Games", "Rainbow Six - Siege");

    /// <summary>
    /// Null optional values are left out of the JSON, so a reply carries only what the file
    /// supplied.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SiegeAdsSensitivity? Ads { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? FieldOfView { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SiegeAspectRatio? AspectRatio { get; init; }

    /// <summary>
    /// Kept out of the JSON; ReadFile and TryReadReply both reject records that fail it.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Horizontal is >= 1 and <= 100 &&
        Vertical is >= 1 and <= 100 &&
        Multiplier >= 0.000001m && Multiplier <= 10m;

    public static SiegeSensitivity ReadFile(string path)
    {
        // The sharing flags let the file be opened even while another process has it open for
        // writing or deletes it.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        if (stream.Length > 256 * 1024)
        {
            throw new IOException("GameSettings.ini is larger than 256 KB.");
        }

        using var reader = new StreamReader(stream);
        var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var display = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var section = "";
        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            line = line.Trim();
            // A header is the whole trimmed line; pairs before any header (section "") or in other
            // sections are ignored.
            if (line.StartsWith('['))
            {
                section = line;
            }
            else if (!line.StartsWith(';') &&
                     !line.StartsWith('#') &&
                     line.IndexOf('=') is var index and >= 0)
            {
                var key = line[..index].Trim();
                // Text after ';' or '#' is cut, so "MouseYawSensitivity=12 ; note" yields "12",
                // and a repeated key keeps its last value.
                var value = line[(index + 1)..].Split(';', '#')[0].Trim();
                if (section.Equals("[INPUT]", StringComparison.OrdinalIgnoreCase))
                {
                    entries[key] = value;
                }
                else if (section.Equals("[DISPLAY_SETTINGS]", StringComparison.OrdinalIgnoreCase))
                {
                    display[key] = value;
                }
            }
        }

        var adsKey = entries.ContainsKey("ADSMouseSensitivityGlobal")
            ? "ADSMouseSensitivityGlobal"
            : "AimDownSightsMouse";
        var ads1x = ReadInteger(adsKey);
        var ads2xHalf = ReadInteger("ADSMouseSensitivity2xHalf");
        var adsMultiplier = ReadPositiveDecimal("ADSMouseMultiplierUnit");
        // ADSMouseUseSpecific 0 uses one ADS value for both fields, 1 reads separate 1x and 2xHalf
        // values, and any other or missing value leaves Ads null.
        var ads = ReadInteger("ADSMouseUseSpecific") switch
        {
            0 => new SiegeAdsSensitivity(SiegeAdsMode.Standard, ads1x, ads1x, adsMultiplier),
            1 => new SiegeAdsSensitivity(SiegeAdsMode.Advanced, ReadInteger("ADSMouseSensitivity1x"), ads2xHalf, adsMultiplier),
            _ => null
        };

        var multiplier = ReadPositiveDecimal("MouseSensitivityMultiplierUnit");
        // Missing or negative yaw, pitch or multiplier become 0, which fails IsValid below, so the
        // method throws rather than return a partial record.
        var settings = new SiegeSensitivity(
            ReadInteger("MouseYawSensitivity") ?? 0,
            ReadInteger("MousePitchSensitivity") ?? 0,
            multiplier ?? 0m)
        {
            Ads = ads
        };
        // The FOV is kept only when strictly between 0 and 180; otherwise it stays null.
        settings = settings with
        {
            FieldOfView = decimal.TryParse(
                display.GetValueOrDefault("DefaultFOV"),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var fov) && fov is > 0m and < 180m ? fov : null
        };
        settings = settings with
        {
            AspectRatio = SiegeAspectRatio.FromDisplaySettings(
                ReadInteger("AspectRatio", display),
                ReadInteger("ResolutionWidth", display),
                ReadInteger("ResolutionHeight", display))
        };
        if (!settings.IsValid)
        {
            throw new IOException("GameSettings.ini is missing valid Siege mouse sensitivity values.");
        }
        return settings;

        // Unparseable or negative values give null; lookups use the [INPUT] entries unless another
        // section's dictionary is passed.
        int? ReadInteger(string key, Dictionary<string, string>? sectionEntries = null) =>
            int.TryParse(
                (sectionEntries ?? entries).GetValueOrDefault(key),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var number) && number >= 0
                ? number
                : null;

        // Zero, negative or unparseable values give null.
        decimal? ReadPositiveDecimal(string key) =>
            decimal.TryParse(
                entries.GetValueOrDefault(key),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var number) && number > 0 ? number : null;
    }
}

public static class SiegeSettingsExchange
{
    public const string RequestPrefix = "CITADEL_SIEGE_V2_REQUEST:";
    private const string ReplyPrefix = "CITADEL_SIEGE_V2_REPLY:";

    /// <summary>
    /// The code must be 32 hex digits without hyphens and must not be Guid.Empty; Signature depends
    /// on this.
    /// </summary>
    public static bool IsValidCode(string code) =>
        Guid.TryParseExact(code, "N", out var id) && id != Guid.Empty;

    /// <summary>
    /// The signed text is prefix, nonce as 32 hex digits, ':' and the current Unix time in seconds.
    /// </summary>
    public static string CreateRequest(string code, Guid nonce) =>
        Sign(FormattableString.Invariant($"{RequestPrefix}{nonce:N}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"), code);

    public static Guid? ReadRequest(string text, string code)
    {
        var payload = Authenticate(text, RequestPrefix, code);
        // The payload must be "nonce:seconds", with the colon at index 32; NumberStyles.None
        // allows digits only, so no sign or spaces.
        if (payload is null ||
            payload.Length <= 33 ||
            payload[32] != ':' ||
            !Guid.TryParseExact(payload[..32], "N", out var nonce) ||
            nonce == Guid.Empty ||
            !long.TryParse(
                payload[33..],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var timestamp))
        {
            return null;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // With now=1000, a timestamp of 940 is rejected, 941 through 1060 pass, and 1061 is
        // rejected.
        return timestamp <= now - 60 || timestamp > now + 60 ? null : nonce;
    }

    public static string CreateReply(
        string code,
        Guid nonce,
        SiegeSensitivity settings)
    {
        // The signed reply must stay within 512 characters, or Authenticate on the receiving side
        // drops it.
        var json = JsonSerializer.Serialize(settings);
        return Sign(ReplyPrefix + nonce.ToString("N") + ":" + json, code);
    }

    private static bool TryReadReply(
        string text,
        string code,
        Guid nonce,
        out SiegeSensitivity? settings)
    {
        settings = null;
        var payload = Authenticate(text, ReplyPrefix, code);
        var prefix = nonce.ToString("N") + ":";
        if (payload is null || !payload.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            settings = JsonSerializer.Deserialize<SiegeSensitivity>(payload[prefix.Length..]);
            // A JSON null counts as a valid reply with null settings, which FetchAsync turns into
            // a "could not read" error.
            return settings is null || settings.IsValid;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static async Task<SiegeSensitivity> FetchAsync(
        string code,
        CancellationToken token,
        System.Net.IPEndPoint? endpoint = null)
    {
        // A fresh nonce per fetch ties accepted replies to this request only.
        var nonce = Guid.NewGuid();
        using var socket = new System.Net.Sockets.UdpClient(
            System.Net.Sockets.AddressFamily.InterNetwork)
        {
            EnableBroadcast = true
        };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 1400 ms budget covers the send and all receives together.
        timeout.CancelAfter(TimeSpan.FromMilliseconds(1400));
        var request = Encoding.UTF8.GetBytes(CreateRequest(code, nonce));
        try
        {
            // Without an endpoint, the request is broadcast to UDP port 5007.
            await socket.SendAsync(
                request,
                endpoint ?? new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 5007),
                timeout.Token).ConfigureAwait(false);
            while (true)
            {
                var receive = await socket.ReceiveAsync(timeout.Token).ConfigureAwait(false);
                if (!TryReadReply(
                        Encoding.UTF8.GetString(receive.Buffer),
                        code,
                        nonce,
                        out var settings))
                {
                    // Unsigned, mismatched or stale datagrams are skipped, and listening continues
                    // until the timeout.
                    continue;
                }
                return settings ?? throw new IOException(
                    "The PC 1 Companion could not read the selected Siege settings file.");
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the internal timeout becomes an IOException; cancellation by the caller
            // propagates unchanged.
            throw new IOException("No Siege settings reply. Check that the paired PC 1 Companion is running on the same network.");
        }
    }

    private static string Sign(string text, string code) =>
        text + ":" + Signature(text, code);

    /// <summary>
    /// The key is the code's 16 GUID bytes, and the result is 64 uppercase hex characters; an
    /// invalid code makes ParseExact throw FormatException.
    /// </summary>
    private static string Signature(string text, string code) =>
        Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
            Guid.ParseExact(code, "N").ToByteArray(),
            Encoding.UTF8.GetBytes(text)));

    private static string? Authenticate(string text, string prefix, string code)
    {
        if (text.Length > 512 || !text.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }
        // The last colon is used because the JSON payload may contain colons, and exactly 64
        // signature characters must follow it.
        var separator = text.LastIndexOf(':');
        if (separator < prefix.Length || text.Length - separator - 1 != 64)
        {
            return null;
        }
        var payload = text[..separator];
        var expected = Encoding.ASCII.GetBytes(Signature(payload, code));
        var signature = Encoding.ASCII.GetBytes(text[(separator + 1)..]);
        // FixedTimeEquals compares exact bytes, so only uppercase hex matches; on success, the
        // payload is returned without its prefix.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, signature)
            ? payload[prefix.Length..]
            : null;
    }
}
