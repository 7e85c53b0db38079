/*
 * Runs scripted sessions through ExampleRun and checks the log lines they produce, covering how
 * damage turns into shift rolls, pressure, Titan stability, death ejection, the Titan health
 * multiplier and steam healing. Each test builds a script of menu settings, damage, waits and
 * inputs, runs it, and asserts that given lines appear, appear in order, appear a set number of
 * times, or are absent. Scripts that must not shift at random start from NoRandomShift.
 */
using Xunit;

namespace ErenTitanShifter.Tests;

public class DamageTests
{
    /// <summary>
    /// Zeroing the three chances means the only rolls that can fire are those a test enables
    /// itself, and at 10 pressure per damage point a 10-damage hit gives the Pressure=100.0 the
    /// tease test expects.
    /// </summary>
    private static readonly string[] NoRandomShift =
    {
        "menu Damage & Pressure/Force Shift Chance / Hit = 0", "menu Damage & Pressure/Max Injury Shift Chance = 0", "menu Damage & Pressure/Max Tease Chance = 0",
        "menu Damage & Pressure/Pressure Per Damage = 10",
    };

    // Hits below 20 damage add no flat bonus to the pressure shift chance, so these stay deterministic.

    [Fact]
    public void A_direct_injury_roll_plays_the_long_transformation_into_the_Titan()
    {
        // With force chance 1, the test expects a single successful force roll, and the expected
        // line says it came from the 10-damage hit, not the earlier 5-damage one.
        var run = ExampleRun.Of("menu Damage & Pressure/Force Shift Chance / Hit = 1", "damage 5", "wait 0.5", "damage 10", "wait 2", "status", "wait 2.5", "status");

        // After the shift request and the charge sound, the first status still shows the Human
        // avatar, and only after the later wait does it show the Titan at full health, so the
        // transformation takes several seconds.
        run.InOrder("Force Shift Chance / Hit = 1", "Direct injury force-shift roll succeeded. Damage=10.0, Chance=100",
            "SHIFT requested (injury force)", "SOUND ETS_Charge_v4 frames=41895 channels=1 rate=44100 mixer=HardInteraction volume=0.86 pitch=0.94",
            "STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.ErenShiftable", "State -> TITAN", "STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.AttackTitan health=1770/1770");
        Assert.Equal(1, run.Count("force-shift roll succeeded"));
    }

    [Fact]
    public void Pressure_shifts_only_above_the_threshold_and_otherwise_teases()
    {
        // A 2-damage hit builds only 20 pressure, which must stay under the threshold even with
        // the injury chance at 1.
        var shift = ExampleRun.Of(ExampleRun.Script(NoRandomShift, new[] { "menu Damage & Pressure/Max Injury Shift Chance = 1", "damage 2", "wait 0.5", "status" }));
        shift.Lacks("SHIFT requested");

        // The 10-damage hit builds 100 pressure while the chance is still 0; the 1-damage hit that
        // comes after the chance is raised then lands above the threshold and must shift.
        shift = ExampleRun.Of(ExampleRun.Script(NoRandomShift, new[] { "damage 10", "wait 0.4", "menu Damage & Pressure/Max Injury Shift Chance = 1", "damage 1", "wait 1" }));
        shift.InOrder("Max Injury Shift Chance = 1", "SHIFT requested (injury)");

        var tease = ExampleRun.Of(ExampleRun.Script(NoRandomShift, new[] { "menu Damage & Pressure/Max Tease Chance = 1", "damage 10", "wait 1" }));
        tease.Contains("Shift tease. Pressure=100.0", "SOUND ETS_Tease_v4");
        tease.Lacks("SHIFT requested");
    }

    [Fact]
    public void Rolls_are_throttled_while_pressure_builds_and_pressure_decays_after_a_quiet_spell()
    {
        // Two 5-damage hits raise pressure to 100 and tease; the 0.5-damage hit 0.4 s later must
        // not bring a second tease at that pressure.
        var throttled = ExampleRun.Of(ExampleRun.Script(NoRandomShift, new[]
        {
            "menu Damage & Pressure/Max Tease Chance = 1",
            "damage 5", "damage 5", "wait 0.4", "damage 0.5", "wait 0.5",
        }));
        Assert.Equal(1, throttled.Count("Shift tease. Pressure=100.0"));

        // The 10-damage hit gives 100 pressure against a threshold of 99. After 0.5 s the delay
        // has not run out, so the 0.5-damage hit lands above 99 and shifts. After 3 s, about 2 s
        // of decay at 20 per second takes some 40 off, leaving the hit well below 99.
        string[] Hits(string quiet) => ExampleRun.Script(NoRandomShift, new[]
        {
            "menu Damage & Pressure/Injury Shift Threshold = 99",
            "menu Damage & Pressure/Pressure Decay Delay = 1", "menu Damage & Pressure/Pressure Decay / sec = 20",
            "damage 10", "wait " + quiet, "menu Damage & Pressure/Max Injury Shift Chance = 1", "damage 0.5", "wait 1",
        });
        ExampleRun.Of(Hits("0.5")).Contains("SHIFT requested (injury)");
        ExampleRun.Of(Hits("3")).Lacks("SHIFT requested");
    }

    [Fact]
    public void Titan_stability_ignores_hits_in_the_grace_then_drains_to_an_unshift()
    {
        // Per the grace line, stability loss is 1.5 per damage point. After the grace, 40 + 26 =
        // 66 damage costs 99 and the Titan is still standing at the status check; one more point
        // (1.5) depletes it and unshifts.
        var run = ExampleRun.Of(ExampleRun.Script(ExampleRun.Bite, new[] { "wait 0.9", "damage 60", "wait 1.5", "damage 40", "damage 26", "wait 0.5", "status", "damage 1", "wait 2" }));

        run.InOrder("State -> TITAN", "Titan stability grace ignored 90.0 stability loss from 60.0 damage",
            "STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.AttackTitan", "UNSHIFT requested (Titan stability depleted)", "State -> HUMAN");
    }

    [Fact]
    public void A_lethal_hit_on_the_Titan_ejects_to_a_wounded_Human()
    {
        // 1800 damage is at least the Titan's 1770 health, so the hit is predicted lethal. The
        // status right after still reads 1770/1770 because the hit is not applied, and the Human
        // arrives wounded at 20/100.
        var run = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "damage 1800", "status", "wait 1", "status" }));

        run.InOrder("TITAN DEATH EJECT: lethal Titan damage predicted (1800.0 >= 1770.0 health)",
            "STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.AttackTitan health=1770/1770",
            "State -> HUMAN", "Titan death ejection complete: Human form restored before BONELAB respawn.",
            "STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.ErenShiftable health=20/100");
    }

    [Fact]
    public void Health_polled_near_zero_as_Titan_ejects_too()
    {
        // With full-health restore off, a hit taken while the swap is under way (ignored as damage) leaves
        // the Titan arriving at 0.5% health, which only the health poll sees.
        var run = ExampleRun.Of("menu Healing/Shift Restores Full Health = false", "hand right mouth", "trigger right down", "wait 0.35",
            "damage 99.5", "trigger right up", "hand right rest", "wait 0.8", "status");

        run.InOrder("State -> TITAN", "TITAN DEATH EJECT: lethal Titan health poll", "State -> HUMAN",
            "Titan death ejection complete", "STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.ErenShiftable health=20/100");
    }

    [Fact]
    public void The_Titan_health_multiplier_follows_the_setting_and_leaves_the_Human_alone()
    {
        // The log line gives 590 × 2 = 1180, which the Titan status must match. The Human's
        // 100/100 after the swap back shows the multiplier stays on the Titan.
        var run = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "menu Healing/Titan Health Multiplier = 2", "wait 0.3", "status", "key Y" },
            new[] { "menu Debug/Keyboard Debug Keys = true", "key Y", "wait 2", "status" }));

        run.InOrder("Titan health multiplier applied (maintenance / setting change): native=590.0, mult=x2.00, max=1180.0, current=1180.0.",
            "STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.AttackTitan health=1180/1180",
            "State -> HUMAN", "STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.ErenShiftable health=100/100");
    }

    [Fact]
    public void Steam_healing_waits_after_a_hit_then_heals_with_steam_but_never_a_dead_player()
    {
        // Two 15-damage hits leave 70/100. The status 1.1 s later must still read 70, because
        // healing waits after a hit, and by the last status the health has changed and steam is
        // among the effects.
        var human = ExampleRun.Of(ExampleRun.Script(NoRandomShift, new[] { "damage 15", "damage 15", "wait 1.1", "status", "wait 1", "status" }));
        Assert.Contains("health=70/100", human.Line("STATUS"));
        Assert.DoesNotContain("health=70/100", human.LastLine("STATUS"));
        Assert.Contains("ErenHealing_Steam", human.LastLine("EFFECTS"));

        var off = ExampleRun.Of(ExampleRun.Script(NoRandomShift, new[] { "menu Healing/Steam Healing = false", "damage 15", "damage 15", "wait 3", "status" }));
        Assert.Contains("health=70/100", off.LastLine("STATUS"));

        // Six 19-damage hits total 114, more than the 100 health. Each stays under 20, so none
        // adds the flat bonus. The player must still read 0/100 after 3 s, so a dead player is not
        // healed.
        var dead = ExampleRun.Of(ExampleRun.Script(NoRandomShift, new[] { "damage 19", "damage 19", "damage 19", "damage 19", "damage 19", "damage 19", "wait 3", "status" }));
        Assert.Contains("health=0/100", dead.LastLine("STATUS"));

        // A Titan hit must spread steam over the body exactly once, leaving at least three steam
        // effects in the last effects line.
        var titan = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "damage 20", "wait 3", "status" }));
        Assert.Equal(1, titan.Count("Titan healing steam distributed across body: rendererHeight=5.50 m"));
        Assert.True(titan.LastLine("EFFECTS").Split("ErenHealing_Steam").Length - 1 >= 3, titan.LastLine("EFFECTS"));
    }
}
