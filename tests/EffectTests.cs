/*
 * Drives the example host through scripted actions and checks the effects it reports. Each status
 * prints an EFFECTS line of live effects, and the tests read its first or last occurrence to see
 * spawn, scaling and expiry. External cases first write a bundle file of prefab names into the
 * run's VFX folder. They then check which prefab each slot resolved to, how often the bundle is
 * loaded, and when instances go.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ErenTitanShifter.Tests;

public class EffectTests
{
    /// <summary>
    /// Writes each name as one line of erentitanfx.bundle before the run starts; reading Vfx
    /// creates the folder. A name with a slash, such as Eren_TitanArrivalFX/Steam_Linger, is how
    /// the tests below give a prefab a Steam_Linger child.
    /// </summary>
    private static ExampleRun WithBundle(params string[] prefabs)
    {
        var run = new ExampleRun();
        File.WriteAllLines(Path.Combine(run.Vfx, "erentitanfx.bundle"), prefabs);
        return run;
    }

    [Fact]
    public void Test_Base_VFX_spawns_lightning_and_sparks_that_follow_intensity_and_expire()
    {
        // Statuses come right after the button, 1.5 s later, and after a second press at intensity
        // 2; the 28-spark burst of the first line reads 56 on the third.
        var run = ExampleRun.Of("menu Test Base VFX", "status", "wait 1.5", "status", "menu VFX & SFX/VFX Intensity = 2", "menu Test Base VFX", "status");

        string first = run.Line("EFFECTS");
        Assert.Contains("ErenShift_Lightning(Glow, Core)", first);
        Assert.Contains("ErenShift_Sparks[18]", first);
        Assert.Contains("ErenShift_Sparks[28]", first);
        Assert.Contains("ErenShift_SparkCores[5]", first);
        // The second EFFECTS line is bare: within 1.5 s every base effect has expired.
        Assert.Equal("EFFECTS ", run.Lines.Where(l => l.StartsWith("EFFECTS")).ElementAt(1));
        Assert.Contains("ErenShift_Sparks[56]", run.LastLine("EFFECTS"));

        var off = ExampleRun.Of("menu VFX & SFX/VFX Enabled = false", "menu Test Base VFX", "status");
        Assert.Equal("EFFECTS ", off.LastLine("EFFECTS"));
    }

    [Fact]
    public void The_external_bundle_supplies_the_shift_effects_that_follow_the_anchor()
    {
        // Two bite-shift sequences with a status and debug key Y between them, so two blast spawns
        // are expected while the bundle loads once.
        var run = WithBundle("Eren_ShiftBlastFX", "Eren_TitanArrivalFX/Steam_Linger").Run(ExampleRun.Script(
            ExampleRun.Titan, new[] { "status", "menu Debug/Keyboard Debug Keys = true", "key Y", "wait 2" }, ExampleRun.Titan));

        run.InOrder("SHIFT requested (finger bite)", "Loaded external VFX bundle: ",
            "External VFX slot 'shift_blast' -> prefab 'Eren_ShiftBlastFX'", "External VFX spawn 'shift_blast'",
            "External VFX slot 'titan_arrival' -> prefab 'Eren_TitanArrivalFX'");
        Assert.DoesNotContain(run.Lines.Take(run.IndexOf("UNSHIFT requested")), l => l.Contains("PROCEDURAL steam fallback"));
        Assert.Equal(2, run.Count("External VFX spawn 'shift_blast'"));
        Assert.Equal(1, run.Count("Loaded external VFX bundle"));
        // Neither prefab name matches slot shift_start, and the miss is reported once even though
        // the script shifts twice.
        Assert.Equal(1, run.Count("no prefab matched slot 'shift_start'"));
        Assert.Contains("Eren_ShiftBlastFX@(0.00, 1.52, 0.00)", run.Line("EFFECTS"));

        // A bare ShiftFX prefab is also accepted for slot shift_blast.
        var alias = WithBundle("ShiftFX").Run(ExampleRun.Titan);
        alias.Contains("External VFX slot 'shift_blast' -> prefab 'ShiftFX'");

        // With external VFX off, the existing bundle is never loaded and the procedural steam
        // takes its place.
        var off = WithBundle("Eren_ShiftBlastFX").Run(ExampleRun.Script(new[] { "menu External VFX/External VFX Enabled = false" }, ExampleRun.Titan));
        off.Contains("PROCEDURAL steam fallback spawned");
        off.Lacks("Loaded external VFX bundle");
    }

    [Fact]
    public void A_changed_bundle_is_loaded_again()
    {
        var run = WithBundle("Eren_TeaseFX").Start();
        Assert.Contains("External VFX slot 'tease' -> prefab 'Eren_TeaseFX'", run.Do("menu Damage & Pressure/Test Shift Tease"));
        string path = Path.Combine(run.Vfx, "erentitanfx.bundle");
        File.WriteAllText(path, "TeaseFX\n");
        // Moving the write time a minute ahead makes the rewritten file's timestamp differ from
        // the first, which a rewrite in the same clock tick might not.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        Assert.Contains("External VFX slot 'tease' -> prefab 'TeaseFX'", run.Do("menu Damage & Pressure/Test Shift Tease"));
        run.End();
        Assert.Equal(2, run.Count("Loaded external VFX bundle"));
    }

    [Fact]
    public void External_emission_stops_at_its_cap_and_the_instance_goes_once_its_particles_die_or_at_the_hard_cleanup()
    {
        // Statuses land about 3 s and about 7 s after the tease, so the emission cap decides which
        // of them still lists the instance.
        string[] Tease(string cap) => new[] { "menu External VFX/Max Emission (s) = " + cap, "menu Damage & Pressure/Test Shift Tease", "wait 3", "status", "wait 4", "status" };

        // A 1 s cap leaves particles visible at 3 s but gone by 7 s, while a 4.5 s cap still shows
        // them at 7 s.
        var capped = WithBundle("Eren_TeaseFX").Run(Tease("1"));
        Assert.Contains("Eren_TeaseFX", capped.Line("EFFECTS"));
        Assert.DoesNotContain("Eren_TeaseFX", capped.LastLine("EFFECTS"));

        var longer = WithBundle("Eren_TeaseFX").Run(Tease("4.5"));
        Assert.Contains("Eren_TeaseFX", longer.LastLine("EFFECTS"));

        // A 20 s cap alone would outlast both statuses, so the instance's absence at about 7 s
        // comes from the 2 s hard cleanup.
        var hard = WithBundle("Eren_TeaseFX").Run(ExampleRun.Script(new[] { "menu External VFX/Hard Cleanup (s) = 2" }, Tease("20")));
        Assert.Contains("Eren_TeaseFX", hard.Line("EFFECTS"));
        Assert.DoesNotContain("Eren_TeaseFX", hard.LastLine("EFFECTS"));
    }

    [Fact]
    public void Healing_and_failure_steam_use_the_bundle_Steam_Linger_child_when_there_is_one()
    {
        // Both shift chances are set to 0, so the 15 damage only injures and the status two
        // seconds later shows healing steam.
        string[] hurt = { "menu Damage & Pressure/Force Shift Chance / Hit = 0", "menu Damage & Pressure/Max Injury Shift Chance = 0", "damage 15", "wait 2", "status" };
        Assert.Contains("ErenHealing_Steam_Linger", WithBundle("Eren_TitanArrivalFX/Steam_Linger").Run(hurt).LastLine("EFFECTS"));
        string procedural = WithBundle("Eren_ShiftBlastFX").Run(hurt).LastLine("EFFECTS");
        Assert.Contains("ErenHealing_Steam", procedural);
        Assert.DoesNotContain("Steam_Linger", procedural);

        // A ceiling box placed before the bite blocks the Titan from fitting, so the shift fails
        // with steam only.
        string[] blocked = ExampleRun.Script(new[] { "box ceiling 0 3.1 0 40 0.2 40" }, ExampleRun.Bite, new[] { "status" });
        var authored = WithBundle("Eren_ShiftBlastFX/Steam_Linger").Run(blocked);
        authored.Lacks("no authored Steam_Linger child was available");
        Assert.Contains("ErenHealing_Steam_Linger", authored.LastLine("EFFECTS"));
        WithBundle("Eren_ShiftBlastFX").Run(blocked).Contains("no authored Steam_Linger child was available for the steam-only failure VFX.");
    }

    [Fact]
    public void Tease_and_long_transform_previews_play_their_effect_chains_without_a_swap()
    {
        var run = WithBundle("Eren_ShiftChargeFX").Run("menu Damage & Pressure/Test Shift Tease", "wait 0.5",
            "menu Damage & Pressure/Test Long Transform FX", "wait 1", "status", "wait 2", "status");

        run.InOrder("Shift tease. Pressure=0.0", "External VFX spawn 'shift_charge'");
        run.Lacks("SHIFT requested", "Avatar swap dispatched");
        // Before the first STATUS line there is one spawn from the tease and four from the long
        // preview; three more follow by the end, 1 + 7 in all.
        Assert.Equal(1 + 4, run.Lines.Take(run.IndexOf("STATUS")).Count(l => l.Contains("External VFX spawn 'shift_charge'")));
        Assert.Equal(1 + 7, run.Count("External VFX spawn 'shift_charge'"));
    }

    [Fact]
    public void A_bite_shift_lights_fade_and_go()
    {
        // The trigger is never released. At 0.38 s, past the 0.28 s default bite hold, both lights
        // are up; 3 s later both are gone.
        var run = ExampleRun.Of("hand right mouth", "trigger right down", "wait 0.38", "status", "wait 3", "status");

        Assert.Contains("ErenShift_YellowLight", run.Line("EFFECTS"));
        Assert.Contains("ErenShift_Flash", run.Line("EFFECTS"));
        Assert.DoesNotContain("ErenShift_YellowLight", run.LastLine("EFFECTS"));
        Assert.DoesNotContain("ErenShift_Flash", run.LastLine("EFFECTS"));
    }
}
