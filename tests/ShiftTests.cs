/*
 * Runs scripted ExampleRun sessions through the bite shift, the nape unshift, debug keys, manual
 * rig refresh and a failing avatar crate, then checks the resulting log. Each test builds a
 * command script, runs it and checks the output with InOrder, Contains, Lacks or Count, so the
 * expected strings fix both the wording and the order of the mod's messages.
 */
using Xunit;

namespace ErenTitanShifter.Tests;

public class ShiftTests
{
    [Fact]
    public void Finger_bite_shifts_into_the_Titan_through_the_avatar_swap()
    {
        var run = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "status" }));

        // The rig refresh is scheduled before the roar and the health multiplier, but its HARD
        // pass, its settle pass and then the arm response are logged after them.
        run.InOrder(
            "SHIFT requested (finger bite)",
            "SOUND ETS_Bite_v4",
            "Avatar swap dispatched -> MeldaNor.ErenTitanShifting.Avatar.AttackTitan",
            "Titan handling native stat pass #1: agility 1.000->1.550",
            "State -> TITAN",
            "Titan rig refresh scheduled (post-shift: finger bite): mode=HARD",
            "SOUND ETS_Roar_v4",
            "Titan health multiplier applied (Titan form entered): native=590.0, mult=x3.00, max=1770.0",
            "Titan rig refresh HARD pass: ShutdownRig.",
            "Titan rig refresh HARD settle pass complete.",
            "Titan handling arm response applied (after hard rig refresh): x1.25, L=1.25, R=1.25");
        // Health 1770 is the logged native 590 times the x3.00 multiplier, and agility 1.55
        // matches the 1.000->1.550 stat pass above.
        run.Contains("STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.AttackTitan health=1770/1770", "arms=1.25/1.25 agility=1.55");
    }

    [Fact]
    public void A_bite_with_a_held_object_or_a_short_hold_does_not_shift()
    {
        // The first bite holds an apple for 0.6 s. The empty-hand bites are two separate 0.2 s
        // presses with a 0.2 s gap, and they must not add up to one qualifying hold.
        var run = ExampleRun.Of(
            "hold right apple", "hand right mouth", "trigger right down", "wait 0.6", "trigger right up",
            "hold right none", "trigger right down", "wait 0.2", "trigger right up", "wait 0.2",
            "trigger right down", "wait 0.2", "trigger right up", "wait 1", "status");

        run.Lacks("SHIFT requested");
        run.Contains("STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.ErenShiftable");
    }

    [Fact]
    public void Armed_nape_hold_unshifts_back_to_the_Human()
    {
        // The left hand waits 0.3 s in the zone before the trigger goes down and then holds it for
        // 0.6 s, which must arm the unshift and then commit it.
        var run = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "hand left nape", "wait 0.3", "trigger left down", "wait 0.6", "trigger left up", "wait 2", "status" }));

        run.InOrder("NAPE zone acquired (LEFT controller)", "NAPE armed (LEFT)", "NAPE commit started (LEFT)",
            "UNSHIFT requested (deliberate armed nape gesture)", "State -> HUMAN");
        run.Contains("STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.ErenShiftable health=100/100");
    }

    [Fact]
    public void Nape_needs_a_free_hand_an_up_trigger_on_entry_and_a_settled_arm()
    {
        // Pressing the trigger before entering the zone still acquires the zone but never arms it.
        var triggerFirst = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "trigger right down", "hand right nape", "wait 1.5" }));
        triggerFirst.Contains("NAPE zone acquired (RIGHT controller)");
        triggerFirst.Lacks("NAPE armed", "UNSHIFT requested");

        var holding = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "hold right sword" }, ExampleRun.Nape, new[] { "wait 1" }));
        holding.Lacks("NAPE armed", "UNSHIFT requested");

        // Only 0.05 s passes between entering the zone and pressing, against the 0.3 s used in the
        // passing test above.
        var tooQuick = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "hand right nape", "wait 0.05", "trigger right down", "wait 1" }));
        tooQuick.Lacks("NAPE armed", "UNSHIFT requested");
    }

    [Fact]
    public void A_brief_exit_from_the_nape_zone_keeps_it_within_the_grace()
    {
        // The trigger is pressed right on re-entry, with no fresh settle wait. A pass therefore
        // depends on the earlier 0.3 s in the zone still counting: a 0.2 s absence keeps it and a
        // 0.7 s absence loses it.
        string[] Exit(string seconds) => ExampleRun.Script(ExampleRun.Titan, new[] { "hand right nape", "wait 0.3", "hand right rest", "wait " + seconds, "hand right nape", "trigger right down", "wait 0.7" });

        ExampleRun.Of(Exit("0.2")).Contains("UNSHIFT requested (deliberate armed nape gesture)");
        ExampleRun.Of(Exit("0.7")).Lacks("UNSHIFT requested");
    }

    [Fact]
    public void Debug_keys_shift_and_unshift_only_when_enabled()
    {
        ExampleRun.Of("key T", "wait 1").Lacks("SHIFT requested");

        // Y pressed first as Human and T pressed a second time as Titan must do nothing, so each
        // request appears exactly once.
        var run = ExampleRun.Of("menu Debug/Keyboard Debug Keys = true", "key Y", "key T", "wait 2.5", "key T", "key Y", "wait 2", "status");
        // The leading "] " keeps this count from also matching the UNSHIFT line, whose text
        // contains "SHIFT requested (debug key)".
        Assert.Equal(1, run.Count("] SHIFT requested (debug key)"));
        Assert.Equal(1, run.Count("UNSHIFT requested (debug key)"));
        run.InOrder("SHIFT requested (debug key)", "State -> TITAN", "UNSHIFT requested (debug key)", "State -> HUMAN");
    }

    [Fact]
    public void Manual_rig_refresh_runs_at_once_as_Titan_and_warns_as_Human()
    {
        ExampleRun.Of("menu Debug/Run Rig Refresh Now").Contains("RIG REFRESH TEST: manual refresh requires the Attack Titan to be the current avatar.");

        // With Hard Reset off, the manual refresh takes the GENTLE path with zero delay, and the
        // health and arm passes follow it.
        var run = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "menu Debug/Rig Refresh Hard Reset = false", "menu Debug/Run Rig Refresh Now", "wait 0.5" }));
        run.InOrder("Titan rig refresh scheduled (manual BoneMenu test): mode=GENTLE, delay=0.00s",
            "Titan rig refresh GENTLE pass: TurnOnRig -> UnRagdollRig.",
            "Titan rig refresh GENTLE settle pass complete.",
            "Titan health multiplier applied (after gentle rig refresh)",
            "Titan handling arm response applied (after gentle rig refresh): x1.25, L=1.25, R=1.25");
    }

    [Fact]
    public void A_missing_crate_or_a_failed_swap_leaves_the_Human_free_to_try_again()
    {
        const string titan = "MeldaNor.ErenTitanShifting.Avatar.AttackTitan";
        // The same Titan barcode is set up three ways in turn: absent, present but not an avatar,
        // then a working avatar. After each failure the Human must stay current, and the third
        // bite must succeed.
        var run = ExampleRun.Of(ExampleRun.Script(
            new[] { $"crate {titan} none" }, ExampleRun.Bite, new[] { "wait 1", "status" },
            new[] { $"crate {titan} spawnable" }, ExampleRun.Bite, new[] { "wait 7", "status" },
            new[] { $"crate {titan} avatar 5.5 800 590" }, ExampleRun.Titan, new[] { "status" }));

        // A failed swap callback gets a single retry, after which the log gives up and the status
        // still shows the Human.
        run.InOrder("Avatar crate not found: " + titan, "STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.ErenShiftable",
            "Avatar swap callback -> " + titan + ": success=False", "Retrying avatar swap once: " + titan,
            "Avatar swap never reached requested barcode after retry: " + titan, "STATUS avatar=MeldaNor.ErenTitanShifting.Avatar.ErenShiftable",
            "State -> TITAN", "STATUS avatar=" + titan);
    }
}
