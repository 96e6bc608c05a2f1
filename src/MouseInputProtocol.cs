/*
 * Defines the text wire format for mouse commands: Encode validates a command and prefixes its
 * JSON, and TryDecode reverses that under the same IsValid rules, so both ends agree on actions
 * and ranges.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenviRex;

public sealed record MouseInputCommand(
    string Action,
    int X = 0,
    int Y = 0,
    int Steps = 0,
    bool Pressed = false);

public static class MouseInputProtocol
{
    public const string Prefix = "JINX_INPUT:";
    public const string Ping = "JINX_PING";
    public const string Disconnect = "JINX_DISCONNECT";
    public const string ButtonsPrefix = "JINX_BUTTONS:";
    public const int ButtonsPort = 5006;
    public const int WheelUp = -6;
    public const int WheelDown = -7;

    /// <summary>
    /// Throws ArgumentException instead of producing text that TryDecode would reject.
    /// </summary>
    public static string Encode(MouseInputCommand command)
    {
        if (!IsValid(command))
        {
            throw new ArgumentException("Invalid mouse command.");
        }
        return Prefix + JsonSerializer.Serialize(command);
    }

    public static bool TryDecode(string text, out MouseInputCommand? command)
    {
        command = null;
        // The 512-character limit counts the whole text, prefix included.
        if (!text.StartsWith(Prefix, StringComparison.Ordinal) || (text.Length > 512))
        {
            return false;
        }
        try
        {
            command = JsonSerializer.Deserialize<MouseInputCommand>(
                text[Prefix.Length..]);
            // A JSON null, or a command with no Action (which matches no switch arm), is rejected.
            return command is not null && IsValid(command);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Bindings need two shortcut codes that differ unless both are 0, so X=8,Y=8 fails while
    /// X=0,Y=0 and X=0,Y=9 pass.
    /// </summary>
    private static bool IsValid(MouseInputCommand command) =>
        command.Action switch
        {
            "move" => command.X is >= -32_767 and <= 32_767 &&
                      command.Y is >= -32_767 and <= 32_767,
            "wheel" => command.Steps is >= -100 and <= 100,
            "left" or "right" => true,
            "bindings" => IsShortcutCode(command.X) &&
                          IsShortcutCode(command.Y) &&
                          (command.X == 0 || command.X != command.Y),
            _ => false
        };

    /// <summary>
    /// `and` binds tighter than `or`, so this accepts -7 to -4 (covering WheelUp and WheelDown), 0,
    /// or 8 to 254.
    /// </summary>
    public static bool IsShortcutCode(int code) =>
        code is >= -7 and <= -4 or 0 or >= 8 and <= 254;
}
