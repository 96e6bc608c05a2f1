/*
 * Declares immutable records for a signed-in profile and a session, plus two IOException subtypes
 * that let callers catch licence and sign-in conditions apart from other I/O failures.
 */
namespace RenviRex.Licensing;

internal sealed record DiscordProfile(string Id, string Username, string AvatarUrl);
internal sealed record DiscordSession(string Token, string DeviceId, string Product);

internal sealed class DiscordLicenseNeededException : IOException
{
    public DiscordLicenseNeededException(string message) : base(message) { }
}

internal sealed class CompanionMainSignInRequiredException : IOException
{
    public CompanionMainSignInRequiredException(string message) : base(message) { }
}
