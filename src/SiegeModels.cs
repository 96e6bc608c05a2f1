/*
 * Records describing an aspect-ratio setting and an aim-down-sights sensitivity setting, each
 * exposing an IsValid check. FromDisplaySettings turns raw display values into an aspect ratio
 * reduced to lowest terms.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenviRex;

public sealed record SiegeAspectRatio(int? Mode, int? Width = null, int? Height = null) {
    /// <summary>
    /// Valid means either a non-negative mode with no dimensions, or a null or 1 mode with positive
    /// width and height.
    /// </summary>
    internal bool IsValid => (Mode is null or >= 0) && (Mode is not null && Width is null && Height is null || (Mode is null or 1 && Width > 0 && Height > 0));
    internal string Label => Mode switch {
        0 => "Display",
        1 => Width is { } width && Height is { } height ? $"{width}:{height}" : "Resolution",
        null => $"{Width}:{Height} (resolution)",
        _ => $"Preset {Mode}"
    };
    internal static SiegeAspectRatio? FromDisplaySettings(int? mode, int? width, int? height) {
        if (mode is null or 1 && width is > 0 && height is > 0) {
            var a = width.Value; var b = height.Value;
            while (b != 0) (a, b) = (b, a % b);
            return new(mode, width / a, height / a);
        }
        // Without positive dimensions only the mode is kept, and a null mode yields no ratio.
        return mode is null ? null : new(mode);
    }
}
public sealed record SiegeAdsSensitivity(SiegeAdsMode Mode, int? OneX, int? TwoPointFiveX, decimal? Multiplier = null) {
    [JsonIgnore]
    internal bool IsValid => Enum.IsDefined(Mode) && OneX is null or >= 0 && TwoPointFiveX is null or >= 0 && Multiplier is null or > 0 && (Mode != default || OneX == TwoPointFiveX);
}
public enum SiegeAdsMode { Standard = 0, Advanced = 1 }
