/*
 * Runs the gesture and health logic for switching between Human and Titan forms. A trigger-held
 * "bite" near the estimated mouth starts a shift to Titan. A per-hand armed gesture behind the
 * head ends it. Damage callbacks feed Titan stability, Human injury pressure and random shift
 * rolls. When Titan health reaches a lethal threshold, or a hit is predicted to be lethal, a
 * pending ejection keeps health topped up and retries the unshift until the form is Human, then
 * sets a reduced Human health. Separately, the Titan max health is scaled from a captured native
 * value, and another mod's ragdoll lock is read and released through reflection.
 */
using System;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;

namespace ErenTitanShifter
{
    public sealed partial class Core : MelonMod
    {
        /// <summary>
        /// Accumulates unscaled time while either hand performs the bite gesture, so the threshold
        /// is measured in real seconds. Once the threshold is reached it starts the shift and
        /// latches. For example, with a 0.3 s setting and 0.011 s frames, 27 frames give 0.297 and
        /// the 28th gives 0.308, so the shift begins on the 28th consecutive frame.
        /// </summary>
        private void UpdateFingerBite()
        {
            var head = Player.Head;
            // The mouth point sits 0.105 ahead of and 0.085 below the head origin along the head's
            // own axes, so it follows head rotation.
            Vector3 mouth = head.position
                + head.forward * 0.105f
                - head.up * 0.085f;

            bool left = IsBiteGestureActive(Player.LeftHand, Player.LeftController, mouth);
            bool right = IsBiteGestureActive(Player.RightHand, Player.RightController, mouth);

            // Dropping the gesture on both hands is the only way the latch clears, so a second
            // shift needs the gesture released and performed again.
            if (!(left || right))
            {
                _biteHold = 0f;
                _biteLatched = false;
                return;
            }

            // While latched, no time accumulates, so one continuous hold fires at most once.
            if (_biteLatched)
                return;

            _biteHold += UnityEngine.Time.unscaledDeltaTime;
            // The 0.05 floor stops a zero or negative setting from firing on the very first frame
            // of the gesture.
            if (_biteHold >= UnityEngine.Mathf.Max(0.05f, _biteHoldSeconds.Value))
            {
                _biteLatched = true;
                _biteHold = 0f;
                BeginShiftToTitan("finger bite");
            }
        }

        /// <summary>
        /// Returns true only when the hand and controller both exist, the hand is empty if that is
        /// required, the hand lies within the mouth radius (at least 0.05), and the primary trigger
        /// is pressed. The trigger is read last, through the exception-swallowing helper.
        /// </summary>
        private bool IsBiteGestureActive(Hand hand, BaseController controller, Vector3 mouth)
        {
            if (hand == null || controller == null)
                return false;

            if (_requireEmptyHand.Value && Player.GetObjectInHand(hand) != null)
                return false;

            if (UnityEngine.Vector3.Distance(hand.transform.position, mouth) > UnityEngine.Mathf.Max(0.05f, _mouthRadius.Value))
                return false;

            return SafePrimaryTrigger(controller);
        }
        /// <summary>
        /// Prefers the tracked headset transform and falls back to Player.Head. Both hands are
        /// evaluated on every call, before their results are combined. Neither hand's arming state
        /// therefore skips an update when the other hand fires.
        /// </summary>
        private void UpdateNapeUnshift()
        {
            Transform trackedHead = Player.ControllerRig?.headset;
            if (trackedHead == null)
                trackedHead = Player.Head;
            if (trackedHead == null)
                return;

            // The raw flags mean the controller is inside the box on this call. The zone results
            // also stay true during the tracking grace window.
            bool leftRawZone;
            bool rightRawZone;

            // Side sign -1 mirrors the box onto the left side of the head, and +1 onto the right.
            bool leftZone = IsNapeZoneOccupied(
                Player.LeftHand,
                Player.LeftController,
                trackedHead,
                -1f,
                ref _leftNapeGraceUntil,
                out leftRawZone);

            bool rightZone = IsNapeZoneOccupied(
                Player.RightHand,
                Player.RightController,
                trackedHead,
                1f,
                ref _rightNapeGraceUntil,
                out rightRawZone);

            // The active flag exists only for edge detection, so the acquire message is logged
            // once per entry rather than every frame.
            if (leftRawZone && !_leftNapeZoneActive)
            {
                _leftNapeZoneActive = true;
                LoggerInstance.Msg("NAPE zone acquired (LEFT controller)");
            }
            else if (!leftRawZone)
            {
                _leftNapeZoneActive = false;
            }

            if (rightRawZone && !_rightNapeZoneActive)
            {
                _rightNapeZoneActive = true;
                LoggerInstance.Msg("NAPE zone acquired (RIGHT controller)");
            }
            else if (!rightRawZone)
            {
                _rightNapeZoneActive = false;
            }

            // Debug output is produced before the hand state machines run, using the same head
            // transform.
            LogNapeDebugIfNeeded(trackedHead);

            bool leftUnshift = UpdateSafeNapeHand(
                Player.LeftHand,
                Player.LeftController,
                leftZone,
                leftRawZone,
                "LEFT",
                ref _leftNapeArmed,
                ref _leftNapeArmStartedAt,
                ref _leftNapeHold,
                ref _leftNapePrevTrigger);
            bool rightUnshift = UpdateSafeNapeHand(
                Player.RightHand,
                Player.RightController,
                rightZone,
                rightRawZone,
                "RIGHT",
                ref _rightNapeArmed,
                ref _rightNapeArmStartedAt,
                ref _rightNapeHold,
                ref _rightNapePrevTrigger);

            if (leftUnshift || rightUnshift)
                BeginUnshift("deliberate armed nape gesture");
        }

        /// <summary>
        /// Per-hand state machine whose state lives in the caller's fields, passed by ref. First
        /// the hand arms: it must stay in the raw zone with the trigger released for the arm time.
        /// Then, while armed, a trigger hold commits the unshift. Returns true only on the call
        /// where the hold reaches its threshold. Every other path returns false.
        /// </summary>
        private bool UpdateSafeNapeHand(
            Hand hand,
            BaseController controller,
            bool effectiveZone,
            bool rawZone,
            string label,
            ref bool armed,
            ref float armStartedAt,
            ref float hold,
            ref bool previousTrigger)
        {
            // A missing controller puts the hand back to the disarmed state.
            if (controller == null)
            {
                ResetSafeNapeHand(ref armed, ref armStartedAt, ref hold, ref previousTrigger);
                return false;
            }

            bool trigger = SafePrimaryTrigger(controller);
            bool holdingObject = false;
            // Any exception from the held-object query is treated as an empty hand.
            try
            {
                holdingObject = hand != null && Player.GetObjectInHand(hand) != null;
            }
            catch { holdingObject = false; }

            // Leaving the effective zone, grace included, or holding an object while either
            // blocking setting is on, fully disarms. The current trigger state is then recorded
            // after the reset.
            if (((_unshiftBlockWhileHoldingObject.Value || _requireEmptyHandForUnshift.Value) && holdingObject) || !effectiveZone)
            {
                ResetSafeNapeHand(ref armed, ref armStartedAt, ref hold, ref previousTrigger);
                previousTrigger = trigger;
                return false;
            }

            // Arming requires the raw zone, not the grace window, and a released trigger. Pressing
            // the trigger during arming restarts the arm timer, so a trigger already held on entry
            // cannot arm.
            if (!armed)
            {
                hold = 0f;
                if (!rawZone || trigger)
                {
                    armStartedAt = -999f;
                    previousTrigger = trigger;
                    return false;
                }

                // Values below -900 are the "timer not started" sentinel that the reset and cancel
                // paths write as -999.
                if (armStartedAt < -900f)
                    armStartedAt = UnityEngine.Time.unscaledTime;

                // For example, with a 0.3 s setting and zone entry at t = 10.0, the hand arms on
                // the first call at or after t = 10.3. A setting of 0 becomes 0.05 and a setting
                // of 4 becomes 1.
                float neededZoneTime = UnityEngine.Mathf.Clamp(_unshiftArmSeconds.Value, 0.05f, 1f);
                if (UnityEngine.Time.unscaledTime - armStartedAt >= neededZoneTime)
                {
                    armed = true;
                    hold = 0f;
                    // Clearing the previous trigger makes the first press after arming count as
                    // the start of a commit.
                    previousTrigger = false;
                    LoggerInstance.Msg($"NAPE armed ({label}) - press and hold trigger to unshift");
                    try
                    {
                        if (string.Equals(label, "LEFT", System.StringComparison.Ordinal))
                            Player.LeftController?.Haptic(0.12f);
                        else
                            Player.RightController?.Haptic(0.12f);
                    }
                    catch { }
                }

                // The arming call itself also returns false, so arming and committing never happen
                // in the same update.
                return false;
            }

            // Releasing the trigger while armed cancels the hold but keeps the arm. The player can
            // press again without re-arming while the hand stays in the effective zone.
            if (!trigger)
            {
                hold = 0f;
                previousTrigger = false;
                return false;
            }

            // Logging and the stronger haptic pulse happen only on the rising edge of a press.
            if (!previousTrigger)
            {
                LoggerInstance.Msg($"NAPE commit started ({label})");
                try
                {
                    if (string.Equals(label, "LEFT", System.StringComparison.Ordinal))
                        Player.LeftController?.Haptic(0.2f);
                    else
                        Player.RightController?.Haptic(0.2f);
                }
                catch { }
            }

            previousTrigger = true;
            hold += UnityEngine.Time.unscaledDeltaTime;
            // Hold time is clamped between 0.2 and 1.5 s.
            float neededHold = UnityEngine.Mathf.Clamp(_unshiftSafeHoldSeconds.Value, 0.2f, 1.5f);
            // For example, a 0.8 s setting needs 0.8 s of consecutive trigger-held updates.
            // Releasing in between zeroes the sum.
            if (hold >= neededHold)
            {
                // Firing disarms the hand. If the trigger is still held on the next call, the
                // disarmed branch refuses to arm, so another unshift needs the trigger released
                // inside the zone.
                armed = false;
                armStartedAt = -999f;
                hold = 0f;
                previousTrigger = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the disarmed state: not armed, arm timer at the -999 sentinel, no hold and no
        /// previous trigger.
        /// </summary>
        private static void ResetSafeNapeHand(
            ref bool armed,
            ref float armStartedAt,
            ref float hold,
            ref bool previousTrigger)
        {
            armed = false;
            armStartedAt = -999f;
            hold = 0f;
            previousTrigger = false;
        }

        /// <summary>
        /// Converts the controller position into the head's local space and tests it against a box
        /// beside and behind the head. Multiplying x by the side sign makes one set of side bounds
        /// work for both hands. Negating z turns "behind the head" into positive values. The return
        /// value also stays true for a short grace period after the last raw hit, which bridges
        /// brief tracking dropouts.
        /// </summary>
        private bool IsNapeZoneOccupied(
            Hand hand,
            BaseController controller,
            Transform trackedHead,
            float sideSign,
            ref float graceUntil,
            out bool rawInZone)
        {
            rawInZone = false;

            if (controller == null || trackedHead == null)
                return false;

            bool holdingObject = false;
            try
            {
                holdingObject = hand != null && Player.GetObjectInHand(hand) != null;
            }
            catch
            {
                holdingObject = false;
            }

            // Clearing the grace timestamp keeps a held object from leaving the zone alive through
            // grace.
            if ((_unshiftBlockWhileHoldingObject.Value || _requireEmptyHandForUnshift.Value) && holdingObject)
            {
                graceUntil = -999f;
                return false;
            }

            Vector3 local = trackedHead.InverseTransformPoint(controller.transform.position);

            // The floors keep the box non-empty and non-inverted. For example, with minSide 0.1
            // and a maxSide setting of 0.05, maxSide becomes 0.12. backEnd is always at least 0.05
            // past backStart.
            float minSide = UnityEngine.Mathf.Max(0.03f, _napeBoxMinSide.Value);
            float maxSide = UnityEngine.Mathf.Max(minSide + 0.02f, _napeBoxMaxSide.Value);
            float backStart = UnityEngine.Mathf.Max(0.05f, _napeBoxBackStart.Value);
            float backEnd = UnityEngine.Mathf.Max(backStart + 0.05f, _napeBoxBackEnd.Value);
            float down = UnityEngine.Mathf.Max(0.05f, _napeBoxDown.Value);
            float up = UnityEngine.Mathf.Max(0.02f, _napeBoxUp.Value);

            // For example, a left controller at local x = -0.12 gives sideX = 0.12 with sign -1,
            // so it passes a 0.03 to 0.2 side range.
            float sideX = local.x * sideSign;
            float back = -local.z;

            rawInZone =
                sideX >= minSide && sideX <= maxSide &&
                local.y >= -down && local.y <= up &&
                back >= backStart && back <= backEnd;

            if (rawInZone)
            {
                // Each raw hit pushes the grace deadline forward by the setting, clamped to 0
                // through 1.5 s.
                graceUntil = UnityEngine.Time.unscaledTime
                    + UnityEngine.Mathf.Clamp(_napeTrackingGrace.Value, 0.0f, 1.5f);
            }

            return rawInZone || UnityEngine.Time.unscaledTime <= graceUntil;
        }

        /// <summary>
        /// Logs both controllers' head-local positions in the same raw coordinates the zone test
        /// uses, before the side sign and z negation. It logs only while the setting is on and a
        /// trigger is pressed, and at most once per 0.4 s of real time. A missing controller is
        /// printed as the zero vector.
        /// </summary>
        private void LogNapeDebugIfNeeded(Transform trackedHead)
        {
            if (!_napeDebugLogging.Value || trackedHead == null)
                return;

            bool leftTrigger = SafePrimaryTrigger(Player.LeftController);
            bool rightTrigger = SafePrimaryTrigger(Player.RightController);
            if (!leftTrigger && !rightTrigger)
                return;

            if (UnityEngine.Time.unscaledTime - _lastNapeDebugAt < 0.4f)
                return;

            _lastNapeDebugAt = UnityEngine.Time.unscaledTime;

            try
            {
                Vector3 l = Player.LeftController != null
                    ? trackedHead.InverseTransformPoint(Player.LeftController.transform.position)
                    : UnityEngine.Vector3.zero;
                Vector3 r = Player.RightController != null
                    ? trackedHead.InverseTransformPoint(Player.RightController.transform.position)
                    : UnityEngine.Vector3.zero;

                LoggerInstance.Msg(
                    $"NAPE DEBUG trigger L={leftTrigger} R={rightTrigger} " +
                    $"trackedLocal L=({l.x:0.00},{l.y:0.00},{l.z:0.00}) " +
                    $"R=({r.x:0.00},{r.y:0.00},{r.z:0.00})");
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Warning("Nape debug read failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A null controller or an exception while reading the button both read as "not pressed".
        /// </summary>
        private static bool SafePrimaryTrigger(BaseController controller)
        {
            try
            {
                return controller != null && controller.GetPrimaryInteractionButton();
            }
            catch
            {
                return false;
            }
        }

        private bool IsTitanDeathEjectHealth(Player_Health health)
        {
            // A missing health object or a non-positive max never counts as lethal, so callers
            // cannot eject on unreadable health.
            if (health == null || health.max_Health <= 0f)
                return false;

            // The threshold is a fraction of max health with a floor of the fraction itself; for
            // max 1000 and a fraction of 0.01 it is 10, and for max 0.5 it is 0.01.
            float threshold = UnityEngine.Mathf.Max(
                TitanDeathEjectThresholdFraction,
                health.max_Health * TitanDeathEjectThresholdFraction);
            return health.curr_Health <= threshold;
        }

        /// <summary>
        /// Polling side of death ejection. In Titan form without a pending ejection, it checks for
        /// lethal health and otherwise caches the current health for damage prediction. With an
        /// ejection pending, it keeps health topped up and retries the unshift. Once the form is
        /// Human, it applies the reduced Human health and clears the pending state.
        /// </summary>
        private void UpdateTitanDeathEjection()
        {
            if (_form == ErenForm.Human)
            {
                if (_titanDeathEjectPending)
                {
                    ApplyPostTitanDeathHumanHealth();
                    _titanDeathEjectPending = false;
                    _lastTitanDeathEjectAttemptAt = -999f;
                    LoggerInstance.Msg("Titan death ejection complete: Human form restored before BONELAB respawn.");
                }
                return;
            }

            // Forms other than Human and Titan do nothing here, and any pending flag is left as it
            // is.
            if (_form != ErenForm.Titan)
                return;

            if (!_titanDeathEjectPending)
            {
                Player_Health ph = GetPlayerHealth();
                if (IsTitanDeathEjectHealth(ph))
                {
                    BeginTitanDeathEject("lethal Titan health poll");
                }
                else if (ph != null && ph.max_Health > 0f)
                {
                    // This cached value is what OnPlayerDamaged uses to predict whether the next
                    // hit is lethal.
                    _lastObservedTitanHealth = ph.curr_Health;
                }
                return;
            }

            // Retries only refill health. Rig recovery happens in BeginTitanDeathEject.
            StabilizeTitanDeathEjectHealth(false);

            // Retries are spaced by 0.35 s of real time, so a blocked unshift is reattempted rather
            // than abandoned.
            if (!_changingForm && UnityEngine.Time.unscaledTime - _lastTitanDeathEjectAttemptAt >= 0.35f)
                BeginTitanDeathEject("Titan death ejection retry");
        }

        /// <summary>
        /// Acts only in Titan form. It marks the ejection pending, cancels any stability grace, and
        /// stamps the attempt time that spaces retries. It also refills health and tries to recover
        /// the rig. The warning is logged only on the call that starts an ejection. The unshift is
        /// requested only when no form change is running, and otherwise the polling loop retries
        /// later.
        /// </summary>
        private void BeginTitanDeathEject(string reason)
        {
            if (_form != ErenForm.Titan)
                return;

            bool first = !_titanDeathEjectPending;
            _titanDeathEjectPending = true;
            _titanStabilityGraceUntil = -999f;
            _titanStabilityGraceLoggedDamage = false;
            _lastTitanDeathEjectAttemptAt = UnityEngine.Time.unscaledTime;
            StabilizeTitanDeathEjectHealth(true);

            if (first)
            {
                LoggerInstance.Warning(
                    "TITAN DEATH EJECT: " + reason +
                    ". Forcing Human before respawn; Titan death cannot persist through the respawn as Attack Titan.");
            }

            if (!_changingForm)
                BeginUnshift("Titan death ejection");
        }

        /// <summary>
        /// Refills health when it is below max minus the threshold constant, which here acts as an
        /// absolute margin. For example, with max 1000 and 0.01, 999.995 is left alone but 999.98
        /// is refilled. Rig recovery is skipped only when the ragdoll lock is readable and set. An
        /// unreadable lock counts as unlocked.
        /// </summary>
        private void StabilizeTitanDeathEjectHealth(bool recoverRig)
        {
            try
            {
                Player_Health ph = GetPlayerHealth();
                if (ph != null &&
                    ph.max_Health > 0f &&
                    ph.curr_Health < ph.max_Health - TitanDeathEjectThresholdFraction)
                {
                    ph.SetFullHealth();
                }

                if (recoverRig)
                {
                    bool lockPresent;
                    bool locked = TryGetImpactRagdollLock(out lockPresent) && lockPresent;
                    PhysicsRig rig = Player.PhysicsRig;
                    if (rig != null && !locked)
                    {
                        rig.TurnOnRig();
                        rig.UnRagdollRig();
                    }
                }
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Warning("Titan death ejection stabilization failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets Human health to max times the Human fraction, never below 1. For example, with a
        /// 0.25 fraction and max 100 this gives 25, and with max 2 it gives 1. An exception from
        /// the bar update is ignored, so the assigned value stands.
        /// </summary>
        private void ApplyPostTitanDeathHumanHealth()
        {
            try
            {
                Player_Health ph = GetPlayerHealth();
                if (ph == null || ph.max_Health <= 0f)
                    return;

                ph.curr_Health = UnityEngine.Mathf.Max(1f, ph.max_Health * TitanDeathEjectHumanHealthFraction);
                try { ph.UpdateHealth(UnityEngine.Mathf.Clamp01(ph.curr_Health / ph.max_Health)); }
                catch { }
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Warning("Could not apply post-Titan-death Human health: " + ex.Message);
            }
        }

        /// <summary>
        /// Case-insensitive substring match. It recognises the "Titan death ejection" reason that
        /// BeginTitanDeathEject passes to BeginUnshift.
        /// </summary>
        private static bool IsTitanDeathEjectCause(string cause)
        {
            return !string.IsNullOrWhiteSpace(cause) && cause.IndexOf("Titan death ejection", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// The window is clamped to 0 through 5 s, and defaults to 1.25 s when the setting object
        /// is null. A zero window writes the -999 sentinel, which disables grace. Clearing the
        /// logged flag lets the first ignored hit in the new window be reported.
        /// </summary>
        private void ArmTitanStabilityGrace(string reason)
        {
            float grace = _titanStabilityGraceSeconds != null
                ? UnityEngine.Mathf.Clamp(_titanStabilityGraceSeconds.Value, 0f, 5f)
                : 1.25f;

            _titanStabilityGraceUntil = grace > 0f
                ? UnityEngine.Time.unscaledTime + grace
                : -999f;
            _titanStabilityGraceLoggedDamage = false;

            if (grace > 0f)
            {
                LoggerInstance.Msg(
                    $"Titan stability grace armed for {grace:0.00}s ({reason}). " +
                    "Health damage still applies; only stability drain is temporarily ignored.");
            }
        }

        /// <summary>
        /// Only positive damage to the local player's rig is handled. Order matters here. A pending
        /// ejection only refills health. A running form change ignores the hit. Titan form checks
        /// for lethality before touching stability. Human form builds injury pressure and rolls for
        /// a shift.
        /// </summary>
        private void OnPlayerDamaged(RigManager rigManager, float damage)
        {
            if (rigManager == null || Player.RigManager == null || rigManager != Player.RigManager)
                return;
            if (damage <= 0f)
                return;

            _lastDamageAt = UnityEngine.Time.unscaledTime;

            if (_titanDeathEjectPending)
            {
                StabilizeTitanDeathEjectHealth(false);
                return;
            }

            if (_changingForm)
                return;

            if (_form == ErenForm.Titan)
            {
                Player_Health ph = GetPlayerHealth();
                float observedHealth = ph != null ? ph.curr_Health : -1f;
                // A null health object gives -1, so then only the cached value counts. Otherwise
                // the larger of the cached and live health is used.
                float knownHealth = UnityEngine.Mathf.Max(_lastObservedTitanHealth, observedHealth);
                // Example with a threshold of 0.01: at 40 known health, a hit of 39.99 or more
                // counts as lethal and ejects before the damage resolves.
                bool predictedLethal = knownHealth > TitanDeathEjectThresholdFraction
                    && damage >= knownHealth - TitanDeathEjectThresholdFraction;

                if (IsTitanDeathEjectHealth(ph) || predictedLethal)
                {
                    BeginTitanDeathEject(
                        predictedLethal
                            ? $"lethal Titan damage predicted ({damage:0.0} >= {knownHealth:0.0} health)"
                            : "lethal Titan damage");
                    return;
                }
                else if (ph != null && ph.max_Health > 0f)
                {
                    _lastObservedTitanHealth = ph.curr_Health;
                }

                // A multiplier of 0 makes hits drain no stability. Negative settings are floored
                // to 0.
                float titanDamageMult = UnityEngine.Mathf.Max(0f, _titanStabilityDamageMultiplier.Value);
                // During the grace window, stability is left unchanged and only the first ignored
                // hit of the window is logged.
                if (UnityEngine.Time.unscaledTime < _titanStabilityGraceUntil)
                {
                    if (!_titanStabilityGraceLoggedDamage)
                    {
                        float ignored = damage * titanDamageMult;
                        float remaining = UnityEngine.Mathf.Max(
                            0f,
                            _titanStabilityGraceUntil - UnityEngine.Time.unscaledTime);
                        LoggerInstance.Msg(
                            $"Titan stability grace ignored {ignored:0.0} stability loss from {damage:0.0} damage; " +
                            $"{remaining:0.00}s grace remaining. Health damage is unchanged.");
                        _titanStabilityGraceLoggedDamage = true;
                    }
                    return;
                }

                // For example, stability 50 with 20 damage and a 1.5 multiplier gives 20. Reaching
                // 0 starts the unshift.
                _titanStability = UnityEngine.Mathf.Clamp(_titanStability - damage * titanDamageMult, 0f, 100f);
                if (_titanStability <= 0f)
                    BeginUnshift("Titan stability depleted");
                return;
            }

            if (_form != ErenForm.Human || !_injuryShiftEnabled.Value)
                return;

            // Each hit adds at least one damage-unit's worth of pressure. For example, with 0.5
            // per damage, a 0.3 hit still adds 0.5. Pressure is kept between 0 and 100.
            _shiftPressure = UnityEngine.Mathf.Clamp(
                _shiftPressure + UnityEngine.Mathf.Max(1.0f, damage) * UnityEngine.Mathf.Max(0f, _pressurePerDamage.Value),
                0f,
                100f);

            // Pressure grows on every hit, but shift rolls happen at most once per 0.3 s of real
            // time.
            if (UnityEngine.Time.unscaledTime - _lastDamageRollAt < 0.3f)
                return;

            _lastDamageRollAt = UnityEngine.Time.unscaledTime;

            float directChance = UnityEngine.Mathf.Clamp01(_forceShiftChancePerInjury.Value);
            float requiredDamage = UnityEngine.Mathf.Max(0f, _forceShiftMinDamage.Value);
            // The direct roll needs the minimum damage, a positive chance and a random draw below
            // that chance. It is tried before the pressure roll.
            if (damage >= requiredDamage && directChance > 0f && UnityEngine.Random.value < directChance)
            {
                LoggerInstance.Msg($"Direct injury force-shift roll succeeded. Damage={damage:0.0}, Chance={directChance:P0}");
                BeginShiftToTitan("injury force");
                return;
            }

            // InverseLerp maps pressure from the threshold up to 100 onto 0 to 1. For example,
            // with threshold 60, pressure 80 and max chance 0.5, frac is 0.5 and the chance is
            // 0.25. A hit of 20 or more adds 0.10, giving 0.35. Clamping the threshold to 99 keeps
            // the range non-empty.
            float threshold = UnityEngine.Mathf.Clamp(_injuryShiftThreshold.Value, 0f, 99f);
            float frac = UnityEngine.Mathf.InverseLerp(threshold, 100f, _shiftPressure);
            float pressureChance = frac * UnityEngine.Mathf.Clamp01(_maxInjuryShiftChance.Value);
            if (damage >= 20f)
                pressureChance = UnityEngine.Mathf.Clamp01(pressureChance + 0.10f);

            // Below the threshold frac is already 0, but this check also blocks the 0.10 big-hit
            // bonus there.
            if (_shiftPressure >= threshold && UnityEngine.Random.value < pressureChance)
            {
                BeginShiftToTitan("injury");
                return;
            }

            // The tease chance runs from 0.08 at zero pressure to the setting at full pressure.
            // For example, with a 0.5 setting and pressure 50, it is 0.29. It is rolled only when
            // no shift began.
            float teaseChance = UnityEngine.Mathf.Lerp(0.08f, UnityEngine.Mathf.Clamp01(_teaseChanceAtMaxPressure.Value), _shiftPressure / 100f);
            if (UnityEngine.Random.value < teaseChance)
                PlayShiftTease();
        }

        /// <summary>
        /// Matches both the "injury" and "injury force" reasons that OnPlayerDamaged passes to
        /// BeginShiftToTitan.
        /// </summary>
        private static bool IsInjuryShiftCause(string cause)
        {
            return !string.IsNullOrWhiteSpace(cause) && cause.IndexOf("injury", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The coroutine waits in real time. It makes an opening wait of min(0.24, 16% of
        /// duration), then spreads pulses evenly over the rest. For example, a 3 s duration waits
        /// 0.24 s, then uses round(3 / 0.42) = 7 pulses at about 0.394 s intervals, about 3 s in
        /// all. Progress from the first to the last pulse ramps haptic strength from 0.2 to 0.72.
        /// </summary>
        private System.Collections.IEnumerator InjuryShiftCinematicPrelude()
        {
            // Damage-triggered shifts play the long_transform sound, falling back to the
            // normal charge sound when it is missing.
            float duration = UnityEngine.Mathf.Clamp(_injuryCinematicDuration.Value, 0.8f, 6.0f);

            UnityEngine.Vector3 pos = GetEffectAnchor(1.0f);
            SfxSystem.PlayWithFallback("long_transform", "charge", pos, 0.86f, 0.94f);

            // When the optional long_transform visual is absent, the shift-charge visual
            // fills the same window.
            bool dedicatedLongVfx = VfxSystem.SpawnExternal("long_transform", pos, 1.0f, duration + 3.0f);
            // If there is no dedicated visual, the tease visual is tried next, and the
            // shift-charge visual is the last resort.
            if (!dedicatedLongVfx &&
                !VfxSystem.SpawnExternalWithFallback("shift_tease", "tease", pos, 0.95f, 2.5f))
            {
                VfxSystem.SpawnExternal("shift_charge", pos, 0.95f, 2.5f);
            }
            HapticBoth(0.16f);

            float elapsed = 0f;
            float initial = UnityEngine.Mathf.Min(0.24f, duration * 0.16f);
            if (initial > 0f)
            {
                yield return new UnityEngine.WaitForSecondsRealtime(initial);
                elapsed += initial;
            }

            // Pulses are held between 2 and 10, so the progress division always has a non-zero
            // denominator.
            int pulseCount = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(duration / 0.42f), 2, 10);
            float remaining = UnityEngine.Mathf.Max(
                0.2f,
                duration - elapsed);
            float interval = remaining / pulseCount;
            for (int i = 0; i < pulseCount; i++)
            {
                float progress = pulseCount <= 1 ? 1f : (float)i / (pulseCount - 1);
                pos = GetEffectAnchor(1.0f);
                if (!dedicatedLongVfx)
                {
                    // The extra charge sound plays once, on the second-to-last pulse, and only
                    // with at least four pulses and no dedicated visual.
                    if (i == pulseCount - 2 && pulseCount >= 4)
                        SfxSystem.Play("charge", pos, 0.48f, 1.03f);

                    // Repeated charge visuals grow from 0.78 to 1.28 scale as progress rises.
                    float scale = UnityEngine.Mathf.Lerp(0.78f, 1.28f, progress);
                    VfxSystem.SpawnExternal("shift_charge", pos, scale, 2.5f);
                }
                HapticBoth(UnityEngine.Mathf.Lerp(0.2f, 0.72f, progress));
                if (interval > 0f)
                    yield return new UnityEngine.WaitForSecondsRealtime(interval);
            }
        }
        /// <summary>
        /// Returns null when there is no rig, when no health component is found, or when any
        /// exception occurs. The child search includes inactive objects.
        /// </summary>
        private Player_Health GetPlayerHealth()
        {
            try
            {
                if (Player.RigManager == null)
                    return null;

                // RigManager.health is BONELAB's live health owner for the
                // native player rig.
                Player_Health direct = Player.RigManager.health as Player_Health;
                if (direct != null)
                    return direct;

                return Player.RigManager.GetComponentInChildren<Player_Health>(true);
            }
            catch
            {
                return null;
            }
        }
        private System.Collections.IEnumerator ApplyTitanHealthMultiplierDelayed(string reason)
        {
            // Let BONELAB finish swapping the pallet/rig before reading max_Health.
            yield return new UnityEngine.WaitForSecondsRealtime(0.12f);
            ApplyTitanHealthMultiplier(reason);
        }

        /// <summary>
        /// Runs every 0.25 s of real time in Titan form, once a native max has been captured. It
        /// reapplies the multiplier whenever the rig's max differs from native times multiplier by
        /// more than 0.25, for example after the setting changes.
        /// </summary>
        private void MaintainTitanHealthMultiplier()
        {
            if (_form != ErenForm.Titan || _titanHealthMultiplier == null)
                return;
            if (Time.unscaledTime - _lastTitanHealthMultiplierCheckAt < 0.25f)
                return;

            _lastTitanHealthMultiplierCheckAt = Time.unscaledTime;
            Player_Health ph = GetPlayerHealth();
            if (ph == null || ph.max_Health <= 0f)
                return;
            // The native max is captured only by ApplyTitanHealthMultiplier, so maintenance waits
            // until that has run at least once.
            if (_titanNativeMaxHealth <= 0f)
                return;

            float mult = UnityEngine.Mathf.Clamp(_titanHealthMultiplier.Value, 1f, 10f);
            float expected = _titanNativeMaxHealth * mult;
            if (UnityEngine.Mathf.Abs(ph.max_Health - expected) > 0.25f)
                ApplyTitanHealthMultiplier("maintenance / setting change");
        }

        /// <summary>
        /// Acts only while the current avatar barcode exactly matches TitanBarcode. The first
        /// successful call stores the rig's max as the native max, and later calls reuse it. The
        /// new max is native times the multiplier, clamped to 1 through 10, with a floor of 1.
        /// Current health keeps its proportion of the old max.
        /// </summary>
        private void ApplyTitanHealthMultiplier(string reason)
        {
            if (_form != ErenForm.Titan || _titanHealthMultiplier == null)
                return;

            // Only the shifter pallet gets this extra Titan durability.
            string current = GetCurrentAvatarBarcode();
            if (!string.Equals(current, TitanBarcode, System.StringComparison.Ordinal))
                return;

            try
            {
                Player_Health ph = GetPlayerHealth();
                if (ph == null || ph.max_Health <= 0f)
                    return;

                float originalMax = ph.max_Health;
                float originalCurrent = UnityEngine.Mathf.Max(0f, ph.curr_Health);

                if (_titanNativeMaxHealth <= 0f)
                {
                    _titanNativeMaxHealth = originalMax;
                    LoggerInstance.Msg($"Titan native max health captured: {_titanNativeMaxHealth:0.0} HP.");
                }

                float mult = UnityEngine.Mathf.Clamp(_titanHealthMultiplier.Value, 1f, 10f);
                float newMax = UnityEngine.Mathf.Max(1f, _titanNativeMaxHealth * mult);

                // Preserve the player's health proportion when changing multiplier.
                // If the current health exceeds the rig's max while an applied Titan
                // max is cached, the proportion is taken from that cached max.
                float refBefore = originalMax;
                // For example, with the applied max cached at 300, the rig reporting max 100 and
                // current 250, the proportion is 250 / 300 ≈ 0.83. Without this step it would
                // clamp to 1.
                if (_titanAppliedMaxHealth > 0f && originalCurrent > originalMax + 0.25f)
                    refBefore = _titanAppliedMaxHealth;

                // For example, with native 100, a rig at max 300 and current 150, and the
                // multiplier changed from 3 to 5, the fraction is 0.5. The new max is 500 and
                // current becomes 250.
                float healthFraction = refBefore > 0f ? UnityEngine.Mathf.Clamp01(originalCurrent / refBefore) : 1f;

                ph.max_Health = newMax;
                ph.curr_Health = UnityEngine.Mathf.Clamp(newMax * healthFraction, 0f, newMax);
                try { ph.UpdateHealth(newMax > 0f ? UnityEngine.Mathf.Clamp01(ph.curr_Health / newMax) : 1f); }
                catch { }
                _titanAppliedMaxHealth = newMax;
                // Updating the cached health keeps damage prediction in step with the rescaled
                // values.
                _lastObservedTitanHealth = ph.curr_Health;

                LoggerInstance.Msg($"Titan health multiplier applied ({reason}): native={_titanNativeMaxHealth:0.0}, " + $"mult=x{mult:0.00}, max={newMax:0.0}, current={ph.curr_Health:0.0}.");
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Warning("Could not apply Titan health multiplier: " + ex.Message);
            }
        }

        private void RestoreFullHealth(string reason)
        {
            try
            {
                Player_Health ph = GetPlayerHealth();
                if (ph == null)
                    return;
                ph.SetFullHealth();
                LoggerInstance.Msg($"Full health restored ({reason}).");
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Warning("Could not restore full health: " + ex.Message);
            }
        }

        /// <summary>
        /// Detects the lock's transition from held to released. An unreadable lock clears the
        /// remembered state. Exactly one recovery request follows each observed release.
        /// </summary>
        private void UpdateImpactRagdollInterop()
        {
            bool locked;
            if (!TryGetImpactRagdollLock(out locked))
            {
                _impactRagdollWasLocked = false;
                return;
            }

            if (locked)
            {
                _impactRagdollWasLocked = true;
                return;
            }

            // When ImpactRagdoll lets go, ask for a clean rig recovery.
            if (_impactRagdollWasLocked)
            {
                _impactRagdollWasLocked = false;
                SchedulePostAvatarRigRecovery("ImpactRagdoll release watchdog");
            }
        }

        /// <summary>
        /// The scheduled flag blocks stacked recovery coroutines. Further requests return early
        /// until it is cleared.
        /// </summary>
        private void SchedulePostAvatarRigRecovery(string reason)
        {
            if (_impactRagdollRecoveryScheduled)
                return;

            _impactRagdollRecoveryScheduled = true;
            MelonCoroutines.Start(RecoverPlayerRigAfterAvatarSwap(reason));
        }

        /// <summary>
        /// A shut-down torso or disabled ball locomotion both count as ragdolled. A missing rig or
        /// an exception reads as not ragdolled.
        /// </summary>
        private bool IsPhysicsRigRagdolled()
        {
            try
            {
                PhysicsRig rig = Player.PhysicsRig;
                if (rig == null)
                    return false;

                return (rig.torso != null && rig.torso.shutdown) || !rig.ballLocoEnabled;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Scans every loaded assembly on each call, with no caching. The first assembly whose name
        /// matches decides the result. The field is looked up as static, public or non-public.
        /// </summary>
        private static bool TryGetImpactRagdollLockField(out FieldInfo lockField)
        {
            lockField = null;

            try
            {
                foreach (System.Reflection.Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!string.Equals(asm.GetName().Name ?? string.Empty, "ImpactRagdoll", System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    Type core = asm.GetType("ImpactRagdoll.Core", false);
                    if (core == null)
                        return false;

                    lockField = core.GetField("lockUnragdoll", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    return lockField != null;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns true only when the field exists and holds a bool, and that value goes to the out
        /// parameter. A false return means the lock is unavailable, not that it is unlocked.
        /// </summary>
        private static bool TryGetImpactRagdollLock(out bool locked)
        {
            locked = false;

            try
            {
                FieldInfo lockField;
                if (!TryGetImpactRagdollLockField(out lockField) || lockField == null)
                    return false;

                object value = lockField.GetValue(null);
                if (value is bool lockValue)
                {
                    locked = lockValue;
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Writes false to the static lock field. Returns false if the field cannot be found or the
        /// write throws.
        /// </summary>
        private static bool ForceReleaseImpactRagdollLock()
        {
            try
            {
                FieldInfo lockField;
                if (!TryGetImpactRagdollLockField(out lockField) || lockField == null)
                    return false;

                lockField.SetValue(null, false);
                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Polls every 0.1 s of real time for up to max(0.5, maxWaitSeconds). It ends at once when
        /// the lock is unreadable or clear, and logs the detected lock only once. If the lock is
        /// still set at timeout, it forces the lock off and warns about the outcome.
        /// </summary>
        private System.Collections.IEnumerator WaitForImpactRagdollRelease(string reason, float maxWaitSeconds)
        {
            float started = Time.unscaledTime;
            bool logged = false;
            while (Time.unscaledTime - started < Mathf.Max(0.5f, maxWaitSeconds))
            {
                bool locked;
                if (!TryGetImpactRagdollLock(out locked) || !locked)
                {
                    if (logged)
                        LoggerInstance.Msg($"ImpactRagdoll released ragdoll ownership ({reason}).");
                    yield break;
                }

                if (!logged)
                {
                    LoggerInstance.Msg($"ImpactRagdoll lock detected ({reason}); deferring Eren rig recovery until its down-time ends.");
                    logged = true;
                }

                yield return new WaitForSecondsRealtime(0.1f);
            }

            bool stillLocked;
            if (TryGetImpactRagdollLock(out stillLocked) && stillLocked)
            {
                bool forced = ForceReleaseImpactRagdollLock();
                LoggerInstance.Warning(forced
                    ? $"ImpactRagdoll lock exceeded {maxWaitSeconds:0.0}s during {reason}; failsafe released the stale lock."
                    : $"ImpactRagdoll lock exceeded {maxWaitSeconds:0.0}s during {reason}; failsafe could not release it.");
            }
        }
    }
}
