/*
 * Turns the player into one of two avatars, a human form and a titan form, each identified by a
 * barcode, and runs a per-frame state machine for the shift. OnInitializeMelon creates the
 * preferences, the BoneMenu and the SFX and VFX systems, then subscribes to BoneLib level-load,
 * avatar-switch and damage hooks. OnUpdate is the main loop. It re-derives the form from the worn
 * avatar at a throttled rate and runs ragdoll, health and death-eject upkeep. While a form change
 * is in flight it only watches for a timeout. Otherwise it runs the gesture check that matches the
 * current form. The preference entries are filled in by SetupPreferences, so every read of them
 * depends on initialization having run first.
 */
#pragma warning disable CS0162
using System;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.VFX;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Object = UnityEngine.Object;

namespace ErenTitanShifter;

public sealed partial class Core : MelonMod
{
    /// <summary>
    /// Appears only in the startup log message below.
    /// </summary>
    private const string ModVersion = "0.7.5";
    /// <summary>
    /// This barcode and the titan barcode are written to the log at startup so the avatar pair in
    /// use can be checked.
    /// </summary>
    private const string HumanBarcode = "MeldaNor.ErenTitanShifting.Avatar.ErenShiftable";
    private const string TitanBarcode = "MeldaNor.ErenTitanShifting.Avatar.AttackTitan";
    /// <summary>
    /// This and the unshift barcode are the defaults for the two Fusion FX barcode preferences, so
    /// a value saved in the preferences file takes precedence over them.
    /// </summary>
    private const string DefaultFusionShiftFxSpawnableBarcode = "MeldaNor.ErenTitanShifting.Spawnable.ErenShiftFX";
    private const string DefaultFusionUnshiftFxSpawnableBarcode = "MeldaNor.ErenTitanShifting.Spawnable.ErenUnshiftFX";

    /// <summary>
    /// These are ascending offsets in seconds (0, 0.055, 0.140, 0.225) for the phases of the shift
    /// effect. They are internal so any type in the assembly can read them.
    /// </summary>
    internal const float FusionShiftStartTime = 0.000f;
    internal const float FusionShiftChargeTime = 0.055f;
    internal const float FusionShiftIntensifyTime = 0.140f;
    internal const float FusionShiftBlastTime = 0.225f;

    /// <summary>
    /// Assigned at the start of OnInitializeMelon and null until then.
    /// </summary>
    internal static Core? Instance { get; private set; }

    /// <summary>
    /// The value OnUpdate switches on: Human runs the finger-bite check, Titan runs the nape
    /// unshift check, and any other value resets gesture state.
    /// </summary>
    private ErenForm _form;
    /// <summary>
    /// While true, OnUpdate returns right after the upkeep calls, so no gestures, healing or
    /// pressure decay run until the change finishes or times out.
    /// </summary>
    private bool _changingForm;
    /// <summary>
    /// Compared against Time.unscaledTime in the timeout check, so it must be stamped from the same
    /// unscaled clock.
    /// </summary>
    private float _changeStartedAt;
    private bool _avatarSwapCallbackReceived;
    private bool _avatarSwapCallbackSuccess;
    private bool _avatarWaitReachedTarget;
    /// <summary>
    /// Zeroed every frame the player is in titan form, together with _biteLatched, so a bite
    /// started earlier never carries over.
    /// </summary>
    private float _biteHold;
    private float _shiftPressure;
    private bool _titanStabilityGraceLoggedDamage;
    private bool _titanDeathEjectPending;
    /// <summary>
    /// Both fractions are 0.010 (1%) and 0.20 (20%) of maximum health.
    /// </summary>
    private const float TitanDeathEjectThresholdFraction = 0.010f;
    private const float TitanDeathEjectHumanHealthFraction = 0.20f;
    private bool _biteLatched;
    private bool _leftNapeZoneActive;
    private bool _rightNapeZoneActive;
    private bool _leftNapeArmed;
    private bool _rightNapeArmed;
    private float _leftNapeHold;
    private float _rightNapeHold;
    private bool _leftNapePrevTrigger;
    private bool _rightNapePrevTrigger;
    private int _fusionDiagnosticRequestSerial;
    private const float TitanClearanceLegacyEnvelopeHeight = 15f;
    private const float TitanClearanceReferenceHeight = 5.4864f;
    /// <summary>
    /// This is a compile-time ratio of the two constants above: 5.4864 / 15 ≈ 0.3658.
    /// </summary>
    private const float TitanClearanceGeometryScale = TitanClearanceReferenceHeight / TitanClearanceLegacyEnvelopeHeight;
    private const float TitanClearanceSearchStep = 0.35f;
    private const int TitanClearanceDirections = 16;
    private const float TitanClearanceSafetyMinScale = 1.0f;
    private const float TitanClearanceSafetyMaxScale = 3.0f;
    private const float TitanClearanceSafetyPadding = 1.06f;
    private const float TitanClearanceMaxGroundSlope = 40f;
    private const float TitanClearanceMaxRelocationGroundDelta = 0.45f;
    private bool _cancelNextFusionShiftFxSpawnForSafety;
    private bool _activeFusionShiftFxValid;
    private ushort _activeFusionShiftFxEntityId;

    /// <summary>
    /// The null! initializer only silences the nullable warning. The field stays null until
    /// SetupPreferences runs, and reading it earlier throws.
    /// </summary>
    private MelonPreferences_Category _prefs = null!;
    private Page? _boneMenuRoot;

    /// <summary>
    /// This entry and every entry below it are null! placeholders, assigned in SetupPreferences.
    /// </summary>
    private MelonPreferences_Entry<bool> _injuryShiftEnabled = null!;
    private MelonPreferences_Entry<bool> _requireEmptyHand = null!;
    private MelonPreferences_Entry<float> _mouthRadius = null!;
    private MelonPreferences_Entry<float> _biteHoldSeconds = null!;
    private MelonPreferences_Entry<float> _napeHoldSeconds = null!;
    private MelonPreferences_Entry<float> _napeBoxMinSide = null!;
    private MelonPreferences_Entry<float> _napeBoxMaxSide = null!;
    private MelonPreferences_Entry<float> _napeBoxBackStart = null!;
    private MelonPreferences_Entry<float> _napeBoxBackEnd = null!;
    private MelonPreferences_Entry<float> _napeBoxDown = null!;
    private MelonPreferences_Entry<float> _napeBoxUp = null!;
    private MelonPreferences_Entry<float> _napeTrackingGrace = null!;
    private MelonPreferences_Entry<bool> _requireEmptyHandForUnshift = null!;
    private MelonPreferences_Entry<bool> _napeDebugLogging = null!;
    private MelonPreferences_Entry<bool> _unshiftBlockWhileHoldingObject = null!;
    private MelonPreferences_Entry<float> _unshiftArmSeconds = null!;
    private MelonPreferences_Entry<float> _unshiftSafeHoldSeconds = null!;
    private MelonPreferences_Entry<float> _pressurePerDamage = null!;
    private MelonPreferences_Entry<float> _pressureDecayPerSecond = null!;
    private MelonPreferences_Entry<float> _pressureDecayDelay = null!;
    private MelonPreferences_Entry<float> _injuryShiftThreshold = null!;
    private MelonPreferences_Entry<float> _maxInjuryShiftChance = null!;
    private MelonPreferences_Entry<float> _teaseChanceAtMaxPressure = null!;
    private MelonPreferences_Entry<float> _forceShiftChancePerInjury = null!;
    private MelonPreferences_Entry<float> _forceShiftMinDamage = null!;
    private MelonPreferences_Entry<bool> _injuryCinematicShiftEnabled = null!;
    private MelonPreferences_Entry<float> _injuryCinematicDuration = null!;
    private MelonPreferences_Entry<bool> _steamHealingEnabled = null!;
    private MelonPreferences_Entry<float> _steamHealingRate = null!;
    private MelonPreferences_Entry<float> _steamHealingDelay = null!;
    private MelonPreferences_Entry<float> _steamHealingVfxScale = null!;
    private MelonPreferences_Entry<float> _steamHealingVfxInterval = null!;
    private MelonPreferences_Entry<bool> _shiftRestoresFullHealth = null!;
    private MelonPreferences_Entry<float> _titanHealthMultiplier = null!;
    private MelonPreferences_Entry<bool> _titanClearanceCheckEnabled = null!;
    private MelonPreferences_Entry<float> _titanClearanceSearchRadius = null!;
    private MelonPreferences_Entry<float> _titanStabilityDamageMultiplier = null!;
    private MelonPreferences_Entry<float> _titanStabilityGraceSeconds = null!;
    private MelonPreferences_Entry<bool> _localFlashEnabled = null!;
    private MelonPreferences_Entry<bool> _debugKeysEnabled = null!;
    private MelonPreferences_Entry<bool> _titanRigRefreshEnabled = null!;
    private MelonPreferences_Entry<bool> _titanRigRefreshHardReset = null!;
    private MelonPreferences_Entry<float> _titanRigRefreshDelay = null!;
    private MelonPreferences_Entry<float> _titanRigRefreshShutdownSeconds = null!;
    private MelonPreferences_Entry<bool> _titanHandlingAssistEnabled = null!;
    private MelonPreferences_Entry<float> _titanAgilityTarget = null!;
    private MelonPreferences_Entry<float> _titanArmResponseMultiplier = null!;
    private bool _titanArmBaselineValid;
    private int _titanHandlingStatPassSerial;
    private bool _impactRagdollWasLocked;
    private bool _impactRagdollRecoveryScheduled;
    private MelonPreferences_Entry<bool> _vfxEnabled = null!;
    private MelonPreferences_Entry<bool> _sfxEnabled = null!;
    private MelonPreferences_Entry<float> _vfxIntensity = null!;
    private MelonPreferences_Entry<float> _sfxVolume = null!;
    private MelonPreferences_Entry<float> _customWavFadeOutSeconds = null!;
    private MelonPreferences_Entry<float> _titanVfxScale = null!;
    private MelonPreferences_Entry<float> _shiftSwapDelay = null!;
    private MelonPreferences_Entry<float> _unshiftSwapDelay = null!;
    private MelonPreferences_Entry<bool> _titanArrivalRoar = null!;
    private MelonPreferences_Entry<bool> _externalVfxEnabled = null!;
    private MelonPreferences_Entry<float> _externalVfxScaleMultiplier = null!;
    private MelonPreferences_Entry<bool> _externalVfxReplaceProceduralSteam = null!;
    private MelonPreferences_Entry<bool> _externalVfxFollowPlayer = null!;
    private MelonPreferences_Entry<float> _externalVfxFollowMaxSeconds = null!;
    private MelonPreferences_Entry<float> _externalVfxMaxEmissionSeconds = null!;
    private MelonPreferences_Entry<float> _externalVfxCleanupGraceSeconds = null!;
    private MelonPreferences_Entry<float> _externalVfxHardCleanupSeconds = null!;

    // Fusion bridge. Discovered by assembly name at runtime so the mod remains optional
    // and does not need a compile-time dependency on the Fusion assembly.
    private MelonPreferences_Entry<bool> _fusionBridgeEnabled = null!;
    private MelonPreferences_Entry<bool> _fusionOnlyWhenConnected = null!;
    private MelonPreferences_Entry<string> _fusionShiftFxSpawnableBarcode = null!;
    private MelonPreferences_Entry<string> _fusionUnshiftFxSpawnableBarcode = null!;
    private MelonPreferences_Entry<float> _fusionShiftFxLifetimeSeconds = null!;
    private MelonPreferences_Entry<float> _fusionUnshiftFxLifetimeSeconds = null!;
    /// <summary>
    /// These reflection handles are nullable, so if Fusion is not present they stay null and
    /// nothing is bound at compile time.
    /// </summary>
    private Assembly? _fusionAssembly;
    private Type? _fusionNetworkAssetSpawnerType;
    private Type? _fusionSpawnRequestInfoType;
    private Type? _fusionDespawnRequestInfoType;
    private MethodInfo? _fusionSpawnMethod;
    private MethodInfo? _fusionDespawnMethod;

    /// <summary>
    /// The order matters. Instance is published first, and the preferences exist before the menu
    /// and the effect systems start. The hooks are attached last, so no callback fires before the
    /// entries are assigned.
    /// </summary>
    public override void OnInitializeMelon()
    {
        Instance = this;
        SetupPreferences();
        SetupBoneMenu();
        SfxSystem.Initialize(this);
        VfxSystem.Initialize(this);

        // The same three handlers are removed in OnDeinitializeMelon. Any handler added here needs
        // a matching removal there.
        Hooking.OnLevelLoaded += OnLevelLoaded;
        Hooking.OnSwitchAvatarPostfix += OnAvatarSwitched;
        Hooking.OnPlayerDamageReceived += OnPlayerDamaged;
        LoggerInstance.Msg($"Eren Titan Shifter v{ModVersion} initialized.");
        LoggerInstance.Msg($"Human: {HumanBarcode}");
        LoggerInstance.Msg($"Titan: {TitanBarcode}");
        // These lines are fixed text. They describe behaviour but do not read the live preference
        // values.
        LoggerInstance.Msg("v0.7.5: stable-neck post-shift PhysicsRig refresh remains enabled; ImpactRagdoll ownership is respected during avatar swaps.");
        LoggerInstance.Msg("v0.7.5 middle-ground handling: native mass/strength/speed, modest agility target, light arm response; no leg/torso/neck drive patches.");
        LoggerInstance.Msg("v0.7.5 Titan durability: configurable max-health multiplier, default x3.0; Human health is untouched.");
    }

    public override void OnDeinitializeMelon()
    {
        // This removes the exact delegates added in OnInitializeMelon, so they must stay paired.
        Hooking.OnLevelLoaded -= OnLevelLoaded;
        Hooking.OnSwitchAvatarPostfix -= OnAvatarSwitched;
        Hooking.OnPlayerDamageReceived -= OnPlayerDamaged;
        VfxSystem.Shutdown();
        SfxSystem.Shutdown();
    }

    public override void OnUpdate()
    {
        // Without a rig, nothing below runs, including the throttled state check and the change
        // timeout.
        if (Player.RigManager == null)
            return;

        // Reconcile the form with the current avatar periodically rather than every frame,
        // to detect external avatar swaps or a missed switch callback.
        if (Time.unscaledTime - _lastStateCheckAt >= 0.2f)
        {
            // The timestamp is taken before the refresh, so a slow refresh does not shorten the
            // next 0.2-second interval.
            _lastStateCheckAt = Time.unscaledTime;
            RefreshFormFromCurrentAvatar();
        }

        // These three upkeep calls sit above the _changingForm early return, so they keep running
        // during an avatar change.
        UpdateImpactRagdollInterop();
        MaintainTitanHealthMultiplier();
        UpdateTitanDeathEjection();

        if (_changingForm)
        {
            // The timeout defaults to 8 seconds. With the cinematic enabled it becomes the larger
            // of 8 and the clamped duration plus 7. For example, the default 2.4 gives max(8, 9.4)
            // = 9.4, a duration of 0.5 clamps to 0.8 and gives max(8, 7.8) = 8, and the ceiling is
            // 6 + 7 = 13.
            float changeTimeout = 8f;
            // The null pattern guards this entry only. The other entries read below are assumed to
            // be assigned already.
            if (_injuryCinematicShiftEnabled is not null && _injuryCinematicShiftEnabled.Value)
                changeTimeout = Mathf.Max(changeTimeout, Mathf.Clamp(_injuryCinematicDuration.Value, 0.8f, 6f) + 7f);
            if (Time.unscaledTime - _changeStartedAt > changeTimeout)
            {
                LoggerInstance.Warning("Avatar change timed out. Unlocking shifter state.");
                // This clears the lock and the pending barcode, then reads the avatar that is
                // actually worn, so the form matches whatever swap did or did not happen.
                _changingForm = false;
                _pendingAvatarBarcode = string.Empty;
                RefreshFormFromCurrentAvatar();
            }
            // The method returns on every in-flight frame, including the one that times out, so
            // gesture handling resumes on the following frame.
            return;
        }

        // The gesture checks need the head, the hands and both controllers to exist. Steam healing
        // and pressure decay are skipped in the same frames.
        if (Player.Head == null || !Player.HandsExist || !Player.ControllersExist)
            return;

        // Healing runs before the pressure decay and before any gesture that could start a new
        // change in this frame.
        UpdateSteamHealing();
        DecayShiftPressure();

        // Debug keys work only when the preference is on. T acts only in human form and Y only in
        // titan form, and the else-if limits this to one action per frame.
        if (_debugKeysEnabled.Value)
        {
            if (Input.GetKeyDown(KeyCode.T) && _form == ErenForm.Human)
                BeginShiftToTitan("debug key");
            else if (Input.GetKeyDown(KeyCode.Y) && _form == ErenForm.Titan)
                BeginUnshift("debug key");
        }

        // Any form other than Human or Titan falls to default and has its gesture state reset.
        switch (_form)
        {
            case ErenForm.Human:
                UpdateFingerBite();
                break;
            case ErenForm.Titan:
                UpdateNapeUnshift();
                // Bite progress is cleared every titan frame, so after unshifting the bite hold
                // starts from zero.
                _biteHold = 0f;
                _biteLatched = false;
                break;
            default:
                ResetGestureState();
                break;
        }
    }

    /// <summary>
    /// Every entry is created in the one ErenTitanShifter category. MelonPreferences loads a value
    /// already stored under an entry's key instead of the default given here, so renaming a key
    /// loses the saved value.
    /// </summary>
    private void SetupPreferences()
    {
        _prefs = MelonPreferences.CreateCategory("ErenTitanShifter");
        _injuryShiftEnabled = _prefs.CreateEntry("InjuryShiftEnabled", true);
        _requireEmptyHand = _prefs.CreateEntry("RequireEmptyHand", true);
        _mouthRadius = _prefs.CreateEntry("MouthRadiusMeters", 0.20f);
        // Defaults are in seconds and meters as the key names state. For example, the bite needs
        // 0.28 s of hold within a 0.20 m mouth radius.
        _biteHoldSeconds = _prefs.CreateEntry("BiteHoldSeconds", 0.28f);
        _napeHoldSeconds = _prefs.CreateEntry("NapeTrackedHoldSeconds", 0.30f);
        // These nape box limits are meters measured from the head. The back range runs from 0.100
        // to 0.420, the down extent is 0.280 and the up extent is 0.180.
        _napeBoxMinSide = _prefs.CreateEntry("NapeBoxMinSideMeters", 0.070f);
        _napeBoxMaxSide = _prefs.CreateEntry("NapeBoxMaxSideMeters", 0.380f);
        _napeBoxBackStart = _prefs.CreateEntry("NapeBoxBackStartMeters", 0.100f);
        _napeBoxBackEnd = _prefs.CreateEntry("NapeBoxBackEndMeters", 0.420f);
        _napeBoxDown = _prefs.CreateEntry("NapeBoxDownMeters", 0.280f);
        _napeBoxUp = _prefs.CreateEntry("NapeBoxUpMeters", 0.180f);
        _napeTrackingGrace = _prefs.CreateEntry("NapeTrackedGraceSeconds", 0.45f);
        _requireEmptyHandForUnshift = _prefs.CreateEntry("RequireEmptyHandForUnshift", false);
        _napeDebugLogging = _prefs.CreateEntry("NapeDebugLogging", true);
        _unshiftBlockWhileHoldingObject = _prefs.CreateEntry("UnshiftBlockWhileHoldingObject", true);
        _unshiftArmSeconds = _prefs.CreateEntry("UnshiftArmSeconds", 0.14f);
        _unshiftSafeHoldSeconds = _prefs.CreateEntry("UnshiftSafeHoldSeconds", 0.48f);
        // The pressure defaults are 1.8 per damage point and a decay of 3.0 per second after a
        // 6-second delay, against a threshold of 32. On those numbers, about 18 damage points (18
        // × 1.8 = 32.4) cross the threshold if no decay sets in.
        _pressurePerDamage = _prefs.CreateEntry("ShiftPressurePerDamage", 1.8f);
        _pressureDecayPerSecond = _prefs.CreateEntry("ShiftPressureDecayPerSecond", 3.0f);
        _pressureDecayDelay = _prefs.CreateEntry("ShiftPressureDecayDelaySeconds", 6.0f);
        _injuryShiftThreshold = _prefs.CreateEntry("InjuryShiftPressureThreshold", 32.0f);
        // These are per-hit probabilities between 0 and 1: up to 0.42 for an injury shift, 0.65
        // for a tease at maximum pressure, and 0.06 for a forced shift on hits of at least 6
        // damage.
        _maxInjuryShiftChance = _prefs.CreateEntry("MaxInjuryShiftChancePerHit", 0.42f);
        _teaseChanceAtMaxPressure = _prefs.CreateEntry("TeaseChanceAtMaxPressure", 0.65f);
        _forceShiftChancePerInjury = _prefs.CreateEntry("ForceShiftChancePerInjury", 0.06f);
        _forceShiftMinDamage = _prefs.CreateEntry("ForceShiftMinDamage", 6.0f);
        _injuryCinematicShiftEnabled = _prefs.CreateEntry("InjuryCinematicShiftEnabled", true);
        // This feeds the change timeout in OnUpdate, where it is clamped to 0.8–6 seconds.
        _injuryCinematicDuration = _prefs.CreateEntry("InjuryCinematicDurationSeconds", 2.4f);
        _steamHealingEnabled = _prefs.CreateEntry("SteamHealingEnabled", true);
        _steamHealingRate = _prefs.CreateEntry("SteamHealingPerSecond", 8.0f);
        _steamHealingDelay = _prefs.CreateEntry("SteamHealingDelayAfterDamageSeconds", 1.25f);
        _steamHealingVfxScale = _prefs.CreateEntry("SteamHealingVfxScale", 0.35f);
        _steamHealingVfxInterval = _prefs.CreateEntry("SteamHealingVfxIntervalSeconds", 0.65f);
        _shiftRestoresFullHealth = _prefs.CreateEntry("ShiftRestoresFullHealth", true);
        // The titan multiplier defaults to 3.0. The startup log states the same default as fixed
        // text.
        _titanHealthMultiplier = _prefs.CreateEntry("TitanHealthMultiplier", 3.0f);
        _titanClearanceCheckEnabled = _prefs.CreateEntry("TitanClearanceCheckEnabled", true);
        _titanClearanceSearchRadius = _prefs.CreateEntry("TitanClearanceSearchRadiusMeters", 1.35f);
        _titanStabilityDamageMultiplier = _prefs.CreateEntry("TitanStabilityDamageMultiplier", 1.5f);
        _titanStabilityGraceSeconds = _prefs.CreateEntry("TitanStabilityGraceSeconds", 1.25f);
        _localFlashEnabled = _prefs.CreateEntry("LocalFlashEnabled", true);
        _debugKeysEnabled = _prefs.CreateEntry("DebugKeyboardKeys", false);
        _titanRigRefreshEnabled = _prefs.CreateEntry("TitanRigRefreshEnabled", true);
        _titanRigRefreshHardReset = _prefs.CreateEntry("TitanRigRefreshHardReset", true);
        _titanRigRefreshDelay = _prefs.CreateEntry("TitanRigRefreshDelaySeconds", 0.2f);
        _titanRigRefreshShutdownSeconds = _prefs.CreateEntry("TitanRigRefreshShutdownSeconds", 0.08f);
        _titanHandlingAssistEnabled = _prefs.CreateEntry("TitanHandlingAssistEnabled", true);
        _titanAgilityTarget = _prefs.CreateEntry("TitanAgilityTarget", 1.55f);
        _titanArmResponseMultiplier = _prefs.CreateEntry("TitanArmResponseMultiplier", 1.25f);
        _vfxEnabled = _prefs.CreateEntry("VfxEnabled", true);
        _sfxEnabled = _prefs.CreateEntry("SfxEnabled", true);
        _vfxIntensity = _prefs.CreateEntry("VfxIntensity", 1.0f);
        _sfxVolume = _prefs.CreateEntry("SfxVolume", 1.0f);
        _customWavFadeOutSeconds = _prefs.CreateEntry("CustomWavFadeOutSeconds", 0.22f);
        // This scales effects in titan form. The default of 5.0 is applied on top of VfxIntensity.
        _titanVfxScale = _prefs.CreateEntry("TitanVfxScale", 5.0f);
        // Shift and unshift have separate swap delays, 0.34 s and 0.48 s.
        _shiftSwapDelay = _prefs.CreateEntry("ShiftSwapDelaySeconds", 0.34f);
        _unshiftSwapDelay = _prefs.CreateEntry("UnshiftSwapDelaySeconds", 0.48f);
        _titanArrivalRoar = _prefs.CreateEntry("TitanArrivalRoar", true);
        _externalVfxEnabled = _prefs.CreateEntry("ExternalVfxEnabled", true);
        _externalVfxScaleMultiplier = _prefs.CreateEntry("ExternalVfxScaleMultiplier", 1.0f);
        _externalVfxReplaceProceduralSteam = _prefs.CreateEntry("ExternalVfxReplaceProceduralSteam", true);
        _externalVfxFollowPlayer = _prefs.CreateEntry("ExternalVfxFollowPlayer", true);
        // The external effect timings are ordered by default as follow 3.25 s, emission 4.5 s and
        // hard cleanup 14 s, with a 0.2 s grace before cleanup.
        _externalVfxFollowMaxSeconds = _prefs.CreateEntry("ExternalVfxFollowMaxSeconds", 3.25f);
        _externalVfxMaxEmissionSeconds = _prefs.CreateEntry("ExternalVfxMaxEmissionSeconds", 4.5f);
        _externalVfxCleanupGraceSeconds = _prefs.CreateEntry("ExternalVfxCleanupGraceSeconds", 0.2f);
        _externalVfxHardCleanupSeconds = _prefs.CreateEntry("ExternalVfxHardCleanupSeconds", 14.0f);

        // Fusion is optional; the mod still works fully local when Fusion is absent.
        _fusionBridgeEnabled = _prefs.CreateEntry("FusionBridgeEnabled", true);
        _fusionOnlyWhenConnected = _prefs.CreateEntry("FusionOnlyWhenConnected", true);
        // Seeded from the default barcode constants. A barcode saved in the file overrides them.
        _fusionShiftFxSpawnableBarcode = _prefs.CreateEntry("FusionShiftFxSpawnableBarcode", DefaultFusionShiftFxSpawnableBarcode);
        _fusionUnshiftFxSpawnableBarcode = _prefs.CreateEntry("FusionUnshiftFxSpawnableBarcode", DefaultFusionUnshiftFxSpawnableBarcode);
        // Lifetimes in seconds for the networked shift FX (8) and unshift FX (6).
        _fusionShiftFxLifetimeSeconds = _prefs.CreateEntry("FusionShiftFxLifetimeSeconds", 8.0f);
        _fusionUnshiftFxLifetimeSeconds = _prefs.CreateEntry("FusionUnshiftFxLifetimeSeconds", 6.0f);

        // Writes the category to the preferences file, so newly added entries appear there with
        // their defaults.
        _prefs.SaveToFile(false);
    }
}
#pragma warning restore CS0162
