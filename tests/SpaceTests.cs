/*
 * Checks the Titan clearance test that gates shifting. Boxes placed as ceilings, walls and floors
 * make the check pass, relocate the rig or block the shift with steam, and a taller Titan avatar
 * teaches a larger volume. RigX reads the rig's x from a STATUS line to show whether the rig
 * moved.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace ErenTitanShifter.Tests;

public class SpaceTests
{
    /// <summary>
    /// Parses the first number after "rig=(" with the invariant culture, so '.' is the decimal
    /// separator whatever the machine's locale.
    /// </summary>
    private static float RigX(string status) =>
        float.Parse(Regex.Match(status, @"rig=\((-?[\d.]+),").Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void On_open_floor_the_bite_passes_the_space_check_and_completes()
    {
        var run = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "status" }));

        // Clearance is checked three times (initial, pre-blast and pre-swap), and the proxy height
        // is learned only after the Titan is the current avatar.
        run.InOrder("Titan clearance PASS (initial) at current position (learnedScale=1.00, safetyScale=1.06).",
            "Titan clearance PASS (pre-blast)", "Titan clearance PASS (pre-swap)", "State -> TITAN",
            "Titan clearance proxy learned from avatar renderers: height=5.50 m, learnedScale=1.00, safetyScale=1.06.");
        // An x of 0 shows that a passing check leaves the rig where it was.
        Assert.Equal(0f, RigX(run.LastLine("STATUS")));
    }

    [Fact]
    public void A_low_ceiling_blocks_the_shift_with_steam_once_and_warnings_each_time()
    {
        // Two bites under the same ceiling both log the block, but the steam sound and the missing
        // Steam_Linger warning each appear once.
        var run = ExampleRun.Of(ExampleRun.Script(new[] { "box ceiling 0 3.1 0 40 0.2 40" }, ExampleRun.Bite, new[] { "wait 0.1" }, ExampleRun.Bite, new[] { "wait 2", "status" }));

        Assert.Equal(2, run.Count("SHIFT BLOCKED - TITAN WILL NOT FIT (finger bite): no Titan-sized volume was available within 1.35 m; nearest checks remained blocked by 'ceiling'. Steam-only failure."));
        Assert.Equal(1, run.Count("SOUND ETS_Steam_v4"));
        Assert.Equal(1, run.Count("no authored Steam_Linger child was available"));
        run.Lacks("SHIFT requested", "Avatar swap dispatched");
        run.Contains("STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.ErenShiftable");

        // A ceiling whose top lies within the ground ray's reach is not taken for the ground.
        ExampleRun.Of("box ceiling 0 2.3 0 40 0.2 40", "menu Shift Safety/Test Titan Fit")
            .Contains("TITAN FIT TEST: FAIL. no Titan-sized volume was available within 1.35 m; nearest checks remained blocked by 'ceiling'");
    }

    [Fact]
    public void A_near_wall_moves_the_rig_to_a_clear_spot_unless_the_search_is_off_or_walled_in()
    {
        // After the logged 0.35 m move, the rig's x must read below -0.3.
        var moved = ExampleRun.Of(ExampleRun.Script(new[] { "box wall 1 2 0 0.2 6 6" }, ExampleRun.Titan, new[] { "status" }));
        moved.InOrder("Titan clearance RELOCATE: moved 0.35 m to nearest valid shift volume.",
            "Titan clearance REVALIDATED after relocation (initial); safetyScale=1.06.", "State -> TITAN");
        Assert.True(RigX(moved.LastLine("STATUS")) < -0.3f, moved.LastLine("STATUS"));

        // A radius of 0 turns off relocation, so the same wall now blocks the shift outright.
        var off = ExampleRun.Of(ExampleRun.Script(new[] { "box wall 1 2 0 0.2 6 6", "menu Shift Safety/Nearby Search Radius (m) = 0" }, ExampleRun.Bite, new[] { "wait 1" }));
        off.Contains("SHIFT BLOCKED - TITAN WILL NOT FIT (finger bite): current Titan volume is blocked by 'wall' and nearby relocation is disabled.");
        off.Lacks("RELOCATE");

        // Four walls surround the start, and which one the message names is not fixed, so the
        // regex accepts any of the four.
        var room = ExampleRun.Of(ExampleRun.Script(new[] { "box east 1 2 0 0.2 6 6", "box west -1 2 0 0.2 6 6", "box north 0 2 1 6 6 0.2", "box south 0 2 -1 6 6 0.2" }, ExampleRun.Bite, new[] { "wait 1" }));
        Assert.Matches(@"no Titan-sized volume was available within 1\.35 m; nearest checks remained blocked by '(east|west|north|south)'", room.Output);
    }

    [Fact]
    public void Standing_on_a_dynamic_box_blocks_while_a_static_one_is_ground()
    {
        // A dynamic box underfoot fails the fit test, while a static box is taken as ground and
        // the shift passes.
        ExampleRun.Of("box crate 0 0.25 0 1 0.5 1 dynamic", "menu Shift Safety/Test Titan Fit")
            .Contains("TITAN FIT TEST: FAIL. player is standing on moving/dynamic physics object 'crate'");
        ExampleRun.Of(ExampleRun.Script(new[] { "box step 0 0.1 0 1 0.2 1" }, ExampleRun.Titan))
            .Contains("Titan clearance PASS (initial) at current position", "State -> TITAN");
    }

    [Fact]
    public void Test_Titan_Fit_reports_without_moving_the_rig()
    {
        ExampleRun.Of("menu Shift Safety/Test Titan Fit").Contains("TITAN FIT TEST: PASS at current position. learnedScale=1.00, safetyScale=1.06.");

        // A nearby pass is only reported: the rig's x stays at 0.
        var nearby = ExampleRun.Of("box wall 1 2 0 0.2 6 6", "menu Shift Safety/Test Titan Fit", "status");
        nearby.Contains("TITAN FIT TEST: PASS nearby at 0.35 m. No movement performed.");
        Assert.Equal(0f, RigX(nearby.LastLine("STATUS")));

        ExampleRun.Of("box ceiling 0 3.1 0 40 0.2 40", "menu Shift Safety/Test Titan Fit").Contains("TITAN FIT TEST: FAIL. no Titan-sized volume");
        // Once the Titan is current, the fit test only prints a notice instead of running.
        ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "menu Shift Safety/Test Titan Fit" })).Contains("Titan clearance test is intended for Human Eren.");
    }

    [Fact]
    public void A_taller_Titan_teaches_a_larger_volume_and_the_check_can_be_turned_off()
    {
        // The 11 m avatar gives learnedScale 2.00, twice the 5.50 m height seen elsewhere. The
        // same ceiling therefore passes before the first shift and fails after the unshift.
        var run = ExampleRun.Of(ExampleRun.Script(
            new[] { "crate MeldaNor.ErenTitanShifting.Avatar.AttackTitan avatar 11 1600 590", "box ceiling 0 9.1 0 40 0.2 40", "menu Shift Safety/Test Titan Fit" },
            ExampleRun.Titan, new[] { "menu Debug/Keyboard Debug Keys = true", "key Y", "wait 2", "menu Shift Safety/Test Titan Fit" }));

        run.InOrder("TITAN FIT TEST: PASS at current position. learnedScale=1.00",
            "Titan clearance proxy learned from avatar renderers: height=11.00 m, learnedScale=2.00, safetyScale=2.13.",
            "State -> HUMAN", "TITAN FIT TEST: FAIL. no Titan-sized volume was available within 1.35 m; nearest checks remained blocked by 'ceiling' learnedScale=2.00");

        // With the space check off, a ceiling that blocks in the other tests does not stop the
        // shift, and no clearance line is logged.
        var off = ExampleRun.Of(ExampleRun.Script(new[] { "box ceiling 0 3.1 0 40 0.2 40", "menu Shift Safety/Titan Space Check = false" }, ExampleRun.Titan));
        off.Contains("State -> TITAN");
        off.Lacks("Titan clearance PASS", "SHIFT BLOCKED");
    }

    [Fact]
    public void An_obstacle_arriving_after_the_bite_aborts_before_the_swap()
    {
        // The ceiling is added after the trigger is released, so the bite is accepted and only the
        // pre-blast check catches it.
        var run = ExampleRun.Of("hand right mouth", "trigger right down", "wait 0.3", "trigger right up", "box ceiling 0 3.1 0 40 0.2 40", "wait 2", "status");

        run.InOrder("SHIFT requested (finger bite)", "SHIFT BLOCKED - TITAN WILL NOT FIT (finger bite): pre-blast: no Titan-sized volume");
        run.Lacks("Avatar swap dispatched");
        run.Contains("STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.ErenShiftable");
    }
}
