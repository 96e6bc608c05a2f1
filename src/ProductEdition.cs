/*
 * Edition switches: Smart AI is on, there are separate update channels for the main and companion
 * apps, and the private tuner is off.
 */
namespace RenviRex;

internal static class ProductEdition
{
    internal const bool SupportsSmartAi = true;
    internal const string MainUpdateChannel = "contesso";
    internal const string CompanionUpdateChannel = "contesso-companion";

    internal static bool PrivateTuner
    {
        get
        {
            return false;
        }
    }
}
