/*
 * Checks that loading the plug-in writes the defaults to the .cfg file, applies every patch and
 * logs the settings it chose. It also checks that Suppressed rate-limits its warnings, counting
 * reports separately for each site.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace HoverHauler.Tests;

public class PluginTests
{
    [Fact]
    public void Loading_binds_the_settings_to_the_cfg_file_and_applies_every_patch()
    {
        World.Start();
        Assert.Contains("Hover Hauler loaded: 9 patches applied, 0 failed (Hauler on, Scout on, indestructible on, boost only with Sprint on).", World.Log);
        string cfg = File.ReadAllText(World.Cfg);
        foreach (var line in new[] { "Hauler = true", "Scout = true", "Indestructible = true", "BoostOnlyWithSprint = true",
                                     "DefaultHeight = 0.5", "MinHeight = 0.25", "MaxHeight = 4", "ClimbSpeed = 2" })
            Assert.Contains(line, cfg);

        World.Start("[Vehicles]\nScout = false\nIndestructible = false\n");
        Assert.Contains("9 patches applied, 0 failed (Hauler on, Scout off, indestructible off, boost only with Sprint on).", World.Log);
    }

    [Fact]
    public void Suppressed_logs_the_first_exception_at_a_site_and_every_thousandth()
    {
        World.Start();
        // Site A's 2000 reports log its 1st, 1000th and 2000th. Site B keeps its own count, so its
        // first report logs as 1.
        for (int i = 0; i < 2000; i++) Suppressed.Report("site A", new InvalidOperationException("gone"));
        Suppressed.Report("site B", new InvalidOperationException("gone"));

        var lines = World.Log.Split('\n').Where(l => l.Contains("Suppressed exception")).ToArray();
        Assert.Equal(new[] { "(1 so far)", "(1000 so far)", "(2000 so far)", "(1 so far)" },
                     lines.Select(l => l[l.IndexOf('(')..(l.IndexOf(')') + 1)]));
        Assert.All(lines, l => Assert.StartsWith("[Warning:Hover Hauler] Suppressed exception in site", l));
        Assert.EndsWith("site B (1 so far): InvalidOperationException: gone", lines[3].TrimEnd());
    }
}
