using BepInEx.Logging;
using System;
using System.Collections.Generic;

namespace HoverHauler;

/// <summary>
/// Makes a suppressed game exception visible in the log without spamming it every frame:
/// the first one, and then one every 1000.
/// Matters if a newer game build changes something a patch relies on: the patch gives up
/// (try/catch) and the game does the feature's original behaviour, which would otherwise
/// go unnoticed.
/// </summary>
static class Suppressed
{
    private static readonly Dictionary<string, int> Counts = new();

    internal static void Report(string site, Exception e)
    {
        // A site not seen yet leaves n at 0, so its first report counts as 1.
        Counts.TryGetValue(site, out int n);
        Counts[site] = ++n;
        // Counted per site, so each logs at 1, 1000, 2000 and so on.
        if (n == 1 || n % 1000 == 0)
            Plugin.Log.LogWarning($"Suppressed exception in {site} ({n} so far): {e.GetType().Name}: {e.Message}");
    }
}
