using BepInEx.Configuration;
using BepInEx.Logging;

namespace KangMod;

/// <summary>
/// Runtime balance switch between the current numbers and the v2 numbers.
/// One config entry, read once at startup; every site picks the number up through Pick.
/// </summary>
public static class KangBalance
{
    public enum Preset { Current, V2 }

    public static bool V2 { get; private set; }

    internal static void Init(ConfigFile config, ManualLogSource log)
    {
        // Read only here, so V2 never changes later. Until Init runs it stays false, and Pick
        // returns the current value.
        V2 = config.Bind("Balance", "Preset", Preset.V2,
            "V2 = docs/balance-v2.md numbers (default). Current = the pre-v2 numbers, for comparison. " +
            "Restart the game to apply; every player in a lobby must use the same preset.").Value == Preset.V2;
        log.LogInfo($"[KangBalance] preset={(V2 ? "V2" : "Current")}");
    }

    /// <summary>Current pass-through, V2 override.</summary>
    public static T Pick<T>(T current, T v2) => V2 ? v2 : current;
}
