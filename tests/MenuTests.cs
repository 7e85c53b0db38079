/*
 * Checks the mod's menu against its preference file. Controls parses the listing that Do returns
 * into control paths, shown values and slider ranges, and Entries parses MelonPreferences.cfg into
 * entry names and raw values. The main test sets each control in turn and requires only its
 * EntryOf entry to change, then restarts on the same UserData to see the values kept. The others
 * delete the file and press each save button, and run Reset ALL Settings through its confirm
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ErenTitanShifter.Tests;

public class MenuTests
{
    // Each control's label, as the menu shows it, and the entry it is built on in the code.
    private static readonly Dictionary<string, string> EntryOf = new Dictionary<string, string>
    {
        ["Shift & Gestures/Injury Shift"] = "InjuryShiftEnabled",
        ["Shift & Gestures/Bite Requires Empty Hand"] = "RequireEmptyHand",
        ["Shift & Gestures/Mouth Radius (m)"] = "MouthRadiusMeters",
        ["Shift & Gestures/Bite Hold (s)"] = "BiteHoldSeconds",
        ["Shift & Gestures/Nape Tracked Hold (s)"] = "NapeTrackedHoldSeconds",
        ["Shift & Gestures/Nape Min Side (m)"] = "NapeBoxMinSideMeters",
        ["Shift & Gestures/Nape Max Side (m)"] = "NapeBoxMaxSideMeters",
        ["Shift & Gestures/Nape Back Start (m)"] = "NapeBoxBackStartMeters",
        ["Shift & Gestures/Nape Back End (m)"] = "NapeBoxBackEndMeters",
        ["Shift & Gestures/Nape Down (m)"] = "NapeBoxDownMeters",
        ["Shift & Gestures/Nape Up (m)"] = "NapeBoxUpMeters",
        ["Shift & Gestures/Nape Grace (s)"] = "NapeTrackedGraceSeconds",
        ["Shift & Gestures/Empty Hand For Unshift"] = "RequireEmptyHandForUnshift",
        ["Shift & Gestures/Block Unshift Holding Item"] = "UnshiftBlockWhileHoldingObject",
        ["Shift & Gestures/Unshift Arm (s)"] = "UnshiftArmSeconds",
        ["Shift & Gestures/Unshift Trigger Hold (s)"] = "UnshiftSafeHoldSeconds",
        ["Damage & Pressure/Pressure Per Damage"] = "ShiftPressurePerDamage",
        ["Damage & Pressure/Pressure Decay / sec"] = "ShiftPressureDecayPerSecond",
        ["Damage & Pressure/Pressure Decay Delay"] = "ShiftPressureDecayDelaySeconds",
        ["Damage & Pressure/Injury Shift Threshold"] = "InjuryShiftPressureThreshold",
        ["Damage & Pressure/Max Injury Shift Chance"] = "MaxInjuryShiftChancePerHit",
        ["Damage & Pressure/Max Tease Chance"] = "TeaseChanceAtMaxPressure",
        ["Damage & Pressure/Force Shift Chance / Hit"] = "ForceShiftChancePerInjury",
        ["Damage & Pressure/Force Shift Min Damage"] = "ForceShiftMinDamage",
        ["Damage & Pressure/Long Injury Transformation"] = "InjuryCinematicShiftEnabled",
        ["Damage & Pressure/Injury Transform Length"] = "InjuryCinematicDurationSeconds",
        ["Damage & Pressure/Titan Stability Damage"] = "TitanStabilityDamageMultiplier",
        ["Damage & Pressure/Stability Grace (s)"] = "TitanStabilityGraceSeconds",
        ["Healing/Steam Healing"] = "SteamHealingEnabled",
        ["Healing/Heal Per Second"] = "SteamHealingPerSecond",
        ["Healing/Heal Delay After Hit"] = "SteamHealingDelayAfterDamageSeconds",
        ["Healing/Healing Steam Scale"] = "SteamHealingVfxScale",
        ["Healing/Steam Pulse Interval"] = "SteamHealingVfxIntervalSeconds",
        ["Healing/Shift Restores Full Health"] = "ShiftRestoresFullHealth",
        ["Healing/Titan Health Multiplier"] = "TitanHealthMultiplier",
        ["Shift Safety/Titan Space Check"] = "TitanClearanceCheckEnabled",
        ["Shift Safety/Nearby Search Radius (m)"] = "TitanClearanceSearchRadiusMeters",
        ["Shift Safety/Stable Neck Rig Refresh"] = "TitanRigRefreshEnabled",
        ["Titan Handling/Middle-Ground Handling"] = "TitanHandlingAssistEnabled",
        ["Titan Handling/Agility Target"] = "TitanAgilityTarget",
        ["Titan Handling/Arm Response"] = "TitanArmResponseMultiplier",
        ["VFX & SFX/VFX Enabled"] = "VfxEnabled",
        ["VFX & SFX/SFX Enabled"] = "SfxEnabled",
        ["VFX & SFX/VFX Intensity"] = "VfxIntensity",
        ["VFX & SFX/SFX Volume"] = "SfxVolume",
        ["VFX & SFX/WAV Tail Fade (s)"] = "CustomWavFadeOutSeconds",
        ["VFX & SFX/Titan VFX Scale"] = "TitanVfxScale",
        ["VFX & SFX/Shift Swap Delay"] = "ShiftSwapDelaySeconds",
        ["VFX & SFX/Unshift Swap Delay"] = "UnshiftSwapDelaySeconds",
        ["VFX & SFX/Titan Arrival Roar"] = "TitanArrivalRoar",
        ["VFX & SFX/Local Flash"] = "LocalFlashEnabled",
        ["External VFX/External VFX Enabled"] = "ExternalVfxEnabled",
        ["External VFX/External Scale Mult"] = "ExternalVfxScaleMultiplier",
        ["External VFX/Replace Procedural Steam"] = "ExternalVfxReplaceProceduralSteam",
        ["External VFX/Follow Player"] = "ExternalVfxFollowPlayer",
        ["External VFX/Follow Max (s)"] = "ExternalVfxFollowMaxSeconds",
        ["External VFX/Max Emission (s)"] = "ExternalVfxMaxEmissionSeconds",
        ["External VFX/Cleanup Grace (s)"] = "ExternalVfxCleanupGraceSeconds",
        ["External VFX/Hard Cleanup (s)"] = "ExternalVfxHardCleanupSeconds",
        ["Fusion/Fusion Bridge"] = "FusionBridgeEnabled",
        ["Fusion/Only When Connected"] = "FusionOnlyWhenConnected",
        ["Fusion/Shift FX Barcode"] = "FusionShiftFxSpawnableBarcode",
        ["Fusion/Unshift FX Barcode"] = "FusionUnshiftFxSpawnableBarcode",
        ["Fusion/Shift FX Lifetime"] = "FusionShiftFxLifetimeSeconds",
        ["Fusion/Unshift FX Lifetime"] = "FusionUnshiftFxLifetimeSeconds",
        ["Debug/Nape Debug Logging"] = "NapeDebugLogging",
        ["Debug/Keyboard Debug Keys"] = "DebugKeyboardKeys",
        ["Debug/Rig Refresh Hard Reset"] = "TitanRigRefreshHardReset",
        ["Debug/Rig Refresh Delay (s)"] = "TitanRigRefreshDelaySeconds",
        ["Debug/Rig Shutdown Time (s)"] = "TitanRigRefreshShutdownSeconds",
    };

    /// <summary>
    /// Values are trimmed of '\r' because multiline $ matches only before '\n', so CRLF files would
    /// keep it; a repeated entry name would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Entries(ExampleRun run) =>
        Regex.Matches(run.Cfg, @"^(\w+) = (.*)$", RegexOptions.Multiline).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.TrimEnd('\r'));

    /// <summary>The controls of the menu listing: path, shown value, and for sliders their range.</summary>
    private static List<(string path, string value, float min, float max)> Controls(string listing)
    {
        var controls = new List<(string, string, float, float)>();
        var pages = new List<string>();
        // Only lines before the 'Open page' line belong to the listing tree.
        foreach (string line in listing.Split('\n').Select(l => l.TrimEnd('\r')).TakeWhile(l => !l.StartsWith("Open page")))
        {
            // Two spaces per level: the root page has depth 0, its pages depth 1, their controls
            // depth 2.
            int depth = (line.Length - line.TrimStart().Length) / 2;
            string text = line.Trim();
            // Keeping only the pages above this depth turns the list into the path of enclosing
            // pages, so a new page line replaces the previous page at its depth.
            pages = pages.Take(depth).ToList();
            if (text.EndsWith("/")) { pages.Add(text.TrimEnd('/')); continue; }
            // Matches the label and value, plus an optional '  (step S, MIN..MAX)' for sliders;
            // lines without ' = ', such as buttons, fail and are skipped.
            Match m = Regex.Match(text, @"^(.+?) = (.*?)(?:  \(step [\d.]+, ([\d.]+)\.\.([\d.]+)\))?$");
            if (!m.Success) continue;
            // Skip(1) drops the root page, so a line like 'Titan Health Multiplier = 3' under
            // 'Healing/' gets path Healing/Titan Health Multiplier, as EntryOf keys do.
            string path = string.Join("/", pages.Skip(1).Append(m.Groups[1].Value));
            // Toggles and text fields have no range, so their min and max stay 0.
            controls.Add((path, m.Groups[2].Value, m.Groups[3].Success ? float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0f,
                m.Groups[4].Success ? float.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) : 0f));
        }
        return controls;
    }

    [Fact]
    public void Every_control_writes_the_entry_its_label_names_and_the_values_survive_a_restart()
    {
        var run = new ExampleRun().Start();
        var controls = Controls(run.Do("menu"));
        // Sorted sequence equality means each EntryOf label appears exactly once and no other
        // control exists.
        Assert.Equal(EntryOf.Keys.OrderBy(k => k), controls.Select(c => c.path).OrderBy(k => k));

        Dictionary<string, string> before = Entries(run);
        var set = new Dictionary<string, string>();
        for (int i = 0; i < controls.Count; i++)
        {
            var (path, shown, min, max) = controls[i];
            string value, written;
            // Toggles are flipped, which turns Keyboard Debug Keys on for the restart check.
            if (shown == "true" || shown == "false") value = written = shown == "true" ? "false" : "true";
            else if (shown.StartsWith("\"")) { value = "Test.Barcode." + i; written = "\"" + value + "\""; }
            else
            {
                // The fraction 0.05 + 0.9 * (i*37 mod 70)/70 stays between 0.05 and about 0.94 of
                // the range, and since 37 and 70 share no factor, i from 0 to 69 gives distinct
                // fractions. For i = 1 it is about 0.526, so a 0..10 slider gets 5.257.
                float v = (float)Math.Round(min + (max - min) * (0.05 + 0.9 * (i * 37 % 70) / 70.0), 3);
                // A value equal to the shown one would change nothing, so it moves on by a seventh
                // of the range.
                if (v.ToString(CultureInfo.InvariantCulture) == shown) v = (float)Math.Round(v + (max - min) / 7, 3);
                value = written = v.ToString(CultureInfo.InvariantCulture);
            }
            run.Do($"menu {path} = {value}");
            Dictionary<string, string> after = Entries(run);
            // Against the previous snapshot, exactly this control's entry must differ.
            Assert.Equal(new[] { EntryOf[path] }, after.Keys.Where(k => after[k] != before[k]).ToArray());
            Assert.Equal(written, after[EntryOf[path]]);
            set[path] = value;
            // The snapshot advances so the next control is compared with the file this one left.
            before = after;
        }
        run.End();

        // Restart reuses the UserData folder, and key T shifts only if Keyboard Debug Keys was
        // saved as true.
        var again = run.Restart().Run("menu", "key T", "wait 0.2");
        // Only text fields are checked by value here, each quoted as typed.
        foreach (var (path, _, _, _) in controls.Where(c => c.value.StartsWith("\"")))
            Assert.Contains($"= \"{set[path]}\"", again.Output);
        Assert.Contains("Titan Health Multiplier = " + set["Healing/Titan Health Multiplier"], again.Output);
        again.Contains("Keyboard Debug Keys = true", "SHIFT requested (debug key)");
    }

    [Fact]
    public void Both_save_buttons_write_the_file_again()
    {
        var run = new ExampleRun().Start();
        string cfg = Path.Combine(run.UserData, "MelonPreferences.cfg");
        // The file is deleted while the mod runs, so only a save button can bring it back.
        File.Delete(cfg);
        run.Do("menu Save Settings");
        Assert.True(File.Exists(cfg));
        File.Delete(cfg);
        run.Do("menu Debug/Save Preferences Now");
        Assert.True(File.Exists(cfg));
        run.End();
        Assert.Equal(70, Entries(run).Count);
    }

    [Fact]
    public void Reset_asks_first_then_restores_every_default_and_rebuilds_the_menu()
    {
        var fresh = ExampleRun.Of("menu");
        string[] edits = { "menu Healing/Titan Health Multiplier = 2", "menu Debug/Keyboard Debug Keys = true", "menu Fusion/Shift FX Barcode = x", "menu Shift & Gestures/Nape Grace (s) = 1" };

        var run = new ExampleRun().Start();
        run.Do(edits);
        string edited = run.Cfg;
        // The dialog text and the menu listing come back in one step; answering no must leave the
        // file unchanged.
        Assert.Contains("dialog: RESET ALL EREN SETTINGS?", run.Do("menu Reset ALL Settings", "menu"));
        run.Do("dialog no");
        Assert.Equal(edited, run.Cfg);
        // After yes the menu is listed again so its tree can be compared with a fresh run's.
        string menu = run.Do("menu Reset ALL Settings", "dialog yes", "menu");
        run.End();

        Assert.Equal(fresh.Cfg, run.Cfg);
        run.Contains("All Eren Titan Shifter settings reset to v0.7.5 defaults: stable-neck refresh ON, Titan health x3.0, agility 1.55, arm response x1.25");
        Assert.Contains("Open page: Eren Titan Shifter v0.7.5", menu);
        // Keeps the root line and every indented listing line, so both the trees and their shown
        // values must match the fresh run.
        string Tree(string text) => string.Join("\n", text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("Eren Titan Shifter") || l.StartsWith("  ")));
        Assert.Equal(Tree(fresh.Output), Tree(menu));
    }
}
