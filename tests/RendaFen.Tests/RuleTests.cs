/*
 * Covers Siege settings parsing, aspect-ratio reduction, the HMAC-signed settings request, the
 * mouse-input wire format and its limits, the button and shortcut state machine, update signature
 * checks and display version text. Most tests pin boundary values: the last accepted and first
 * refused number, or exactly which section or key wins. Read writes text to a temporary ini file,
 * so parsing runs through the real file path.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenviRex;
using RenviRex.Receiver;

namespace RendaFen.Tests;

public class RuleTests
{
    /// <summary>
    /// Holds only the three keys ReadFile requires, with no display or ADS settings.
    /// </summary>
    const string Input = "[INPUT]\nMouseYawSensitivity=50\nMousePitchSensitivity=40\nMouseSensitivityMultiplierUnit=0.02\n";

    static SiegeSensitivity Read(string text)
    {
        var path = Path.Combine(Path.GetTempPath(), "GameSettings-" + Guid.NewGuid().ToString("N") + ".ini");
        File.WriteAllText(path, text);
        // The temporary file is deleted in finally, so it is removed even when ReadFile throws.
        try { return SiegeSensitivity.ReadFile(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Read_file_takes_values_only_from_input_and_display_settings()
    {
        // Values from [OTHER] and the DefaultFOV inside [INPUT] must be ignored, trailing ';' and
        // '#' comments dropped, and spaces around '=' allowed; with ADSMouseUseSpecific=0,
        // ADSMouseSensitivityGlobal 60 fills both ADS values, not AimDownSightsMouse 35.
        var settings = Read(
            "[DISPLAY_SETTINGS]\n" +
            "DefaultFOV=84 ; degrees\n" +
            "AspectRatio=1\n" +
            "ResolutionWidth=1920\n" +
            "ResolutionHeight=1080\n" +
            "[INPUT]\n" +
            "MouseYawSensitivity = 50 ; yaw\n" +
            "MousePitchSensitivity=40 # pitch\n" +
            "MouseSensitivityMultiplierUnit=0.02\n" +
            "AimDownSightsMouse=35\n" +
            "ADSMouseSensitivityGlobal=60\n" +
            "ADSMouseUseSpecific=0\n" +
            "ADSMouseMultiplierUnit=0.03\n" +
            "DefaultFOV=60\n" +
            "[OTHER]\n" +
            "MousePitchSensitivity=7\n" +
            "AspectRatio=0\n");

        Assert.Equal(new SiegeSensitivity(50, 40, 0.02m)
        {
            Ads = new SiegeAdsSensitivity(SiegeAdsMode.Standard, 60, 60, 0.03m),
            FieldOfView = 84m,
            AspectRatio = new SiegeAspectRatio(1, 16, 9)
        }, settings);
    }

    [Fact]
    public void Read_file_reads_ads_modes()
    {
        // The multiplier line comes before any section header, so it is ignored; with no global
        // ADS value, AimDownSightsMouse 35 is used for both values, and with no display section
        // the field of view and aspect ratio stay null.
        var standard = Read("ADSMouseMultiplierUnit=0.5\n" + Input + "AimDownSightsMouse=35\nADSMouseUseSpecific=0\n");
        Assert.Equal(new SiegeAdsSensitivity(SiegeAdsMode.Standard, 35, 35), standard.Ads);
        Assert.Null(standard.FieldOfView);
        Assert.Null(standard.AspectRatio);

        // In advanced mode the 1x and 2x-half values 45 and 70 are used and the global 60 is
        // ignored.
        var advanced = Read(Input + "ADSMouseSensitivityGlobal=60\nADSMouseUseSpecific=1\nADSMouseSensitivity1x=45\nADSMouseSensitivity2xHalf=70\n");
        Assert.Equal(new SiegeAdsSensitivity(SiegeAdsMode.Advanced, 45, 70), advanced.Ads);
    }

    [Fact]
    public void Read_file_rejects_missing_yaw_pitch_or_multiplier()
    {
        foreach (var key in new[] { "MouseYawSensitivity", "MousePitchSensitivity", "MouseSensitivityMultiplierUnit" })
        {
            // Removing the lines that start with each key in turn must make ReadFile throw
            // IOException.
            var text = string.Join("\n", Input.Split('\n').Where(line => !line.StartsWith(key)));
            Assert.Throws<IOException>(() => Read(text));
        }
    }

    [Fact]
    public void Aspect_ratio_reduces_dimensions_or_keeps_the_mode()
    {
        // 1920x1080 divides by 120 to 16:9 and 1280x1024 by 256 to 5:4; mode 0 keeps no size, a
        // zero height leaves only the mode, and no data at all gives null.
        Assert.Equal(new SiegeAspectRatio(1, 16, 9), SiegeAspectRatio.FromDisplaySettings(1, 1920, 1080));
        Assert.Equal(new SiegeAspectRatio(null, 5, 4), SiegeAspectRatio.FromDisplaySettings(null, 1280, 1024));
        Assert.Equal(new SiegeAspectRatio(0), SiegeAspectRatio.FromDisplaySettings(0, 1920, 1080));
        Assert.Equal(new SiegeAspectRatio(1), SiegeAspectRatio.FromDisplaySettings(1, 1920, 0));
        Assert.Null(SiegeAspectRatio.FromDisplaySettings(null, null, null));
    }

    /// <summary>
    /// Builds a request by hand with any timestamp: the prefix, the undashed nonce and the Unix
    /// seconds, then the HMAC-SHA256 of that text keyed with the code GUID's 16 bytes, as 64
    /// uppercase hex digits.
    /// </summary>
    static string SignedRequest(string code, Guid nonce, long seconds)
    {
        var text = SiegeSettingsExchange.RequestPrefix + nonce.ToString("N") + ":" + seconds;
        using var hmac = new HMACSHA256(Guid.ParseExact(code, "N").ToByteArray());
        return text + ":" + BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
    }

    [Fact]
    public void Request_is_authenticated_by_the_code()
    {
        var code = Guid.NewGuid().ToString("N");
        var nonce = Guid.NewGuid();
        var request = SiegeSettingsExchange.CreateRequest(code, nonce);

        Assert.Equal(nonce, SiegeSettingsExchange.ReadRequest(request, code));
        Assert.Null(SiegeSettingsExchange.ReadRequest(request, Guid.NewGuid().ToString("N")));
        Assert.Null(SiegeSettingsExchange.ReadRequest(request.Replace(nonce.ToString("N"), Guid.NewGuid().ToString("N")), code));
        // The last 64 characters are the MAC; lowercasing only them must fail, so the MAC is
        // compared case-sensitively.
        var split = request.Length - 64;
        Assert.Null(SiegeSettingsExchange.ReadRequest(request.Substring(0, split) + request.Substring(split).ToLowerInvariant(), code));
    }

    [Fact]
    public void Request_must_be_within_sixty_seconds()
    {
        var code = Guid.NewGuid().ToString("N");
        var nonce = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Timestamps 59 seconds old are accepted, while those 61 seconds old or 61 seconds ahead
        // are refused.
        Assert.Equal(nonce, SiegeSettingsExchange.ReadRequest(SignedRequest(code, nonce, now - 59), code));
        Assert.Null(SiegeSettingsExchange.ReadRequest(SignedRequest(code, nonce, now - 61), code));
        Assert.Null(SiegeSettingsExchange.ReadRequest(SignedRequest(code, nonce, now + 61), code));
    }

    [Fact]
    public void Code_must_be_a_non_empty_undashed_guid()
    {
        var id = Guid.NewGuid();
        // Only the 32-digit undashed form is valid, and the empty GUID is refused even in that
        // form.
        Assert.True(SiegeSettingsExchange.IsValidCode(id.ToString("N")));
        Assert.False(SiegeSettingsExchange.IsValidCode(id.ToString("D")));
        Assert.False(SiegeSettingsExchange.IsValidCode(Guid.Empty.ToString("N")));
    }

    [Fact]
    public void Valid_commands_round_trip()
    {
        // These are the edge values that still round-trip: move at plus and minus 32767, a wheel
        // of -100, bindings -4 and 254, and the pair 0,0.
        foreach (var command in new[]
        {
            new MouseInputCommand("move", -32_767, 32_767),
            new MouseInputCommand("wheel", Steps: -100),
            new MouseInputCommand("right", Pressed: true),
            new MouseInputCommand("bindings", -4, 254),
            new MouseInputCommand("bindings", 0, 0)
        })
        {
            Assert.True(MouseInputProtocol.TryDecode(MouseInputProtocol.Encode(command), out var decoded));
            Assert.Equal(command, decoded);
        }
    }

    [Fact]
    public void Invalid_commands_are_refused()
    {
        // Refused are an unknown action, a capitalised action, a null action, move 32768 and wheel
        // 101; bindings 8,8 is refused although 8 alone is a valid shortcut code.
        foreach (var command in new[]
        {
            new MouseInputCommand("jump"),
            new MouseInputCommand("Left"),
            new MouseInputCommand(null!),
            new MouseInputCommand("move", 32_768),
            new MouseInputCommand("wheel", Steps: 101),
            new MouseInputCommand("bindings", 8, 8),
            new MouseInputCommand("bindings", -3, 8)
        })
        {
            Assert.Throws<ArgumentException>(() => MouseInputProtocol.Encode(command));
            // The same JSON sent with the prefix is refused by TryDecode too, so decoding checks
            // the values itself and does not rely on Encode.
            Assert.False(MouseInputProtocol.TryDecode(MouseInputProtocol.Prefix + JsonSerializer.Serialize(command), out _));
        }
        Assert.False(MouseInputProtocol.TryDecode(MouseInputProtocol.Prefix + "{", out _));
        // Text without the prefix is refused even when the JSON is valid.
        Assert.False(MouseInputProtocol.TryDecode("{\"Action\":\"left\"}", out _));
    }

    [Fact]
    public void Decode_refuses_text_longer_than_512_characters()
    {
        static string Padded(int length)
        {
            var head = MouseInputProtocol.Prefix + "{\"Action\":\"left\"";
            // The spaces fill the text out to exactly the given length, so 512 and 513 test the
            // cut-off.
            return head + new string(' ', length - head.Length - 1) + "}";
        }
        Assert.True(MouseInputProtocol.TryDecode(Padded(512), out _));
        Assert.False(MouseInputProtocol.TryDecode(Padded(513), out _));
    }

    [Fact]
    public void Shortcut_codes_are_limited()
    {
        // Accepted codes run from -7 to -4, plus 0, 8 and 254; -8, -3, 7 and 255 are refused.
        foreach (var code in new[] { -7, -4, 0, 8, 254 })
            Assert.True(MouseInputProtocol.IsShortcutCode(code), code.ToString());
        foreach (var code in new[] { -8, -3, 7, 255 })
            Assert.False(MouseInputProtocol.IsShortcutCode(code), code.ToString());
    }

    [Fact]
    public void Main_buttons_set_mask_bits()
    {
        var state = new PhysicalMouseState();
        // The first message sets bit 1, 516 adds bit 2 for 3, and 514 clears bit 1; 517 with a
        // second argument of 1 is ignored, while with 0 it clears bit 2.
        state.Observe(513, 0);
        Assert.Equal(1, state.Mask);
        state.Observe(516, 0);
        Assert.Equal(3, state.Mask);
        state.Observe(514, 0);
        Assert.Equal(2, state.Mask);
        state.Observe(517, 1);
        Assert.Equal(2, state.Mask);
        state.Observe(517, 0);
        Assert.Equal(0, state.Mask);
    }

    [Fact]
    public void Side_buttons_set_mask_bits_and_select_presets()
    {
        var state = new PhysicalMouseState();
        state.ConfigureShortcuts(-4, -5);

        // The high word picks the side button: 1 sets bit 8 and fires the first shortcut, 2 sets
        // bit 16 and fires the second. Preset holds the last index and a running count, so
        // pressing again while down still counts, an event flagged 1 is ignored, and 524 clears
        // that button's bit.
        state.Observe(523, 0, 1u << 16);
        Assert.Equal(8, state.Mask);
        Assert.Equal((0, 1L), state.Preset);
        state.Observe(523, 0, 2u << 16);
        Assert.Equal(24, state.Mask);
        Assert.Equal((1, 2L), state.Preset);
        state.Observe(524, 0, 1u << 16);
        Assert.Equal(16, state.Mask);
        state.Observe(523, 0, 2u << 16);
        Assert.Equal((1, 3L), state.Preset);
        state.Observe(523, 1, 1u << 16);
        Assert.Equal(16, state.Mask);
        Assert.Equal((1, 3L), state.Preset);
        state.Observe(524, 0, 2u << 16);
        Assert.Equal(0, state.Mask);
    }

    [Fact]
    public void Wheel_steps_keep_the_remainder()
    {
        static uint Wheel(int delta) => unchecked((uint)(delta << 16));
        var state = new PhysicalMouseState();
        state.ConfigureShortcuts(MouseInputProtocol.WheelUp, MouseInputProtocol.WheelDown);

        // A step needs 120 units: 60 plus 60 fires upward, -130 fires downward and keeps -10, and
        // that remainder plus -110 reaches -120 for another step.
        state.Observe(522, 0, Wheel(60));
        Assert.Equal((0, 0L), state.Preset);
        state.Observe(522, 0, Wheel(60));
        Assert.Equal((0, 1L), state.Preset);
        state.Observe(522, 0, Wheel(-130));
        Assert.Equal((1, 2L), state.Preset);
        state.Observe(522, 0, Wheel(-110));
        Assert.Equal((1, 3L), state.Preset);
    }

    [Fact]
    public void Key_shortcuts_fire_once_per_press()
    {
        var state = new PhysicalMouseState();
        state.ConfigureShortcuts(0x70, 16);

        // A repeated key-down fires only once until key-up; a down with flags 0x10 is ignored, and
        // key 160 fires the shortcut configured as 16.
        state.ObserveKey(0x100, 0x70, 0);
        state.ObserveKey(0x100, 0x70, 0);
        Assert.Equal((0, 1L), state.Preset);
        state.ObserveKey(0x101, 0x70, 0);
        state.ObserveKey(0x100, 0x70, 0x10);
        Assert.Equal((0, 1L), state.Preset);
        state.ObserveKey(0x100, 0x70, 0);
        Assert.Equal((0, 2L), state.Preset);
        state.ObserveKey(0x101, 0x70, 0);

        state.ObserveKey(0x100, 160, 0);
        Assert.Equal((1, 3L), state.Preset);
        state.ObserveKey(0x101, 160, 0);
    }

    [Fact]
    public void Both_code_cycles_and_unset_codes_never_match()
    {
        var state = new PhysicalMouseState();
        // A third code that equals the first counts as a cycle press instead of preset 0, and code
        // 0 never matches keys or side buttons.
        state.ConfigureShortcuts(0x70, 0, 0x70);

        state.ObserveKey(0x100, 0x70, 0);
        Assert.Equal(1, state.CyclePresses);
        state.ObserveKey(0x100, 0, 0);
        state.ObserveKey(0x100, 0x72, 0);
        state.Observe(523, 0, 2u << 16);
        Assert.Equal((0, 0L), state.Preset);

        // Configuring again without a cycle code resets the cycle count to zero.
        state.ConfigureShortcuts(0x70, 0);
        Assert.Equal(0, state.CyclePresses);
    }

    [Fact]
    public void Verify_rejects_a_bad_signature()
    {
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"version\":\"9.9\"}"));
        // A well-formed manifest whose signature is all zero bytes must fail with exactly this
        // message.
        var manifest = Encoding.UTF8.GetBytes("{\"payload\":\"" + payload + "\",\"signature\":\"" + Convert.ToBase64String(new byte[384]) + "\"}");

        var error = Assert.Throws<CryptographicException>(() => UpdateTrust.Verify<Dictionary<string, string>>(manifest));
        Assert.Equal("The update signature is invalid.", error.Message);
    }

    /// <summary>
    /// From 2.2 onward the minor part is padded to two digits, so 2.2 shows as 2.02 and 3.0 as
    /// 3.00, while 2.1 stays 2.1.
    /// </summary>
    [Theory]
    [InlineData("1.9", "1.9")]
    [InlineData("2.1", "2.1")]
    [InlineData("2.2", "2.02")]
    [InlineData("3.0", "3.00")]
    public void Display_version_pads_the_minor_part_from_2_point_2(string version, string expected) =>
        Assert.Equal(expected, AppUpdater.FormatDisplayVersion(Version.Parse(version)));
}
