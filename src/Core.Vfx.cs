/*
 * Drives the mod's visual effects: procedural flashes, lightning, sparks, steam and shockwaves,
 * plus instances of prefabs loaded from an external asset bundle, and holds small helpers for
 * building mono audio clips. Initialize must run first, because every Spawn method reads the
 * stored Core through Enabled and Intensity, and the shared line and particle materials are built
 * there. An external spawn resolves a slot name to a cached prefab, instantiates either the whole
 * prefab or one named child, starts its particles and audio, and hands it to a lifecycle coroutine
 * that stops emission, waits for the effect to drain, and destroys it. Shutdown destroys every
 * tracked instance and both materials and clears the Core reference, so all spawns return early
 * until Initialize runs again.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using MelonLoader.Utils;
using System.Collections;
using BoneLib;
using BoneLib.Notifications;
using BoneLib.BoneMenu;
using UnityEngine;
using UnityEngine.Audio;

[assembly: MelonInfo(typeof(ErenTitanShifter.Core), "ErenTitanShifter", "1.3.0", "pelraRen", null)]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace ErenTitanShifter;

public sealed partial class Core : MelonMod
{
    private static partial class SfxSystem
    {
        /// <summary>
        /// These lookups compare keys with ordinal, case-insensitive matching, so "Roar" and "roar"
        /// resolve to the same clip or timestamp entry.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, AudioClip> Fallback = new(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Generic.Dictionary<string, AudioClip> Custom = new(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Generic.Dictionary<string, System.DateTime> CustomStamp = new(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Generic.Dictionary<string, System.DateTime> FailedStamp = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null rather than a zero-length clip for null or empty data. The clip has one
        /// channel and data.Length samples, so its length is data.Length / sampleRate; for example,
        /// 22050 samples at 44100 Hz give 0.5 s.
        /// </summary>
        private static AudioClip? CreateMonoClip(string name, int sampleRate, float[]? data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            var clip = AudioClip.Create(name, data.Length, 1, sampleRate, false);
            if (clip == null)
            {
                return null;
            }
            clip.SetData(data, 0);
            // Keeps Resources.UnloadUnusedAssets from freeing a clip that only a script reference
            // keeps alive.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        /// <summary>
        /// Tanh maps any sample smoothly into the open range -1 to 1, so mixed sums saturate
        /// instead of wrapping or hard clipping: 0.5 becomes about 0.46, and 2 becomes about 0.96.
        /// </summary>
        private static float SoftClip(float value)
        {
            return (float)System.Math.Tanh(value);
        }
    }

    private static partial class VfxSystem
    {
        private static Core? _core; private static Material? _lineMaterial; private static Material? _particleMaterial;
        private static string? _directory; private static string? _activeBundlePath; private static System.DateTime _activeBundleStamp; private static AssetBundle? _activeBundle;
        /// <summary>
        /// Advanced on each Titan healing call and masked to 0..3 to choose one of four emitter
        /// layouts. Initialize and Shutdown both reset it to zero.
        /// </summary>
        private static int HealingSteamPatternPhase;
        /// <summary>
        /// Makes the Titan steam layout message appear once between Initialize and Shutdown.
        /// </summary>
        private static bool LoggedTitanHealingSteamLayout;

        internal static void Initialize(Core core)
        {
            _core = core;
            HealingSteamPatternPhase = 0;
            LoggedTitanHealingSteamLayout = false;
            _lineMaterial = CreateMaterial("Universal Render Pipeline/Unlit", "Sprites/Default", "Unlit/Color");
            _particleMaterial = CreateMaterial(
                "Universal Render Pipeline/Particles/Unlit",
                "Particles/Standard Unlit",
                "Sprites/Default");
            // A failure to create the folder only logs a warning. _core and the materials are
            // already set by this point, so procedural effects keep working without the folder.
            try
            {
                _directory = System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "ErenTitanShifter", "VFX");
                System.IO.Directory.CreateDirectory(_directory);
                WriteInstructions();
            }
            catch (System.Exception ex) { core.LoggerInstance.Warning("Could not create ErenTitanShifter VFX folder: " + ex.Message); }
        }

        internal static void Shutdown()
        {
            // Each Destroy has its own try block, so one failing instance does not stop the rest.
            // The list is cleared only after the loop.
            for (var index = ActiveExternalInstances.Count - 1; index >= 0; index--)
            {
                try
                {
                    var instance = ActiveExternalInstances[index];
                    if (instance != null)
                    {
                        Object.Destroy(instance);
                    }
                }
                catch { }
            }
            ActiveExternalInstances.Clear();
            // Unloads the bundle after its instances are destroyed and before the materials and
            // _core are released.
            UnloadBundle();
            try
            {
                if (_lineMaterial != null)
                {
                    Object.Destroy(_lineMaterial);
                }
            }
            catch { }
            try
            {
                if (_particleMaterial != null)
                {
                    Object.Destroy(_particleMaterial);
                }
            }
            catch { }
            _lineMaterial = null;
            _particleMaterial = null;
            HealingSteamPatternPhase = 0;
            LoggedTitanHealingSteamLayout = false;
            // Cleared last. This turns Enabled false, which makes every Spawn method a no-op.
            _core = null;
        }

        private static bool Enabled => _core != null && _core._vfxEnabled.Value;
        /// <summary>
        /// Global multiplier for counts and flash intensity, clamped to 0.25..2.5. A setting of 3
        /// gives 2.5. Before Initialize it is a neutral 1.
        /// </summary>
        private static float Intensity => _core != null ? Mathf.Clamp(_core._vfxIntensity.Value, 0.25f, 2.5f) : 1f;

        internal static void SpawnFlash(Vector3 position, float intensity, float range, float lifetime)
        {
            if (!Enabled)
            {
                return;
            }
            // The global Intensity is folded into the flash strength before the coroutine starts;
            // for example, 5.5 at Intensity 2 runs as 11.
            MelonCoroutines.Start(FlashRoutine(position, intensity * Intensity, range, lifetime));
        }

        internal static void SpawnTeasePulse(Vector3 origin, float scale)
        {
            if (!Enabled)
            {
                return;
            }
            // Scale is clamped to 0.35..4 before deriving lightning and spark
            // sizes.
            scale = Mathf.Clamp(scale, 0.35f, 4f);
            // At scale 1, the lightning centre sits 0.12 m above the origin at size 0.72 with 3
            // bolts, and the sparks use size 0.78 with 18 particles. Counts are scaled by
            // Intensity inside the burst methods.
            SpawnLightningBurst(origin + Vector3.up * (0.12f * scale), 0.72f * scale, 3);
            SpawnSparkBurst(origin, 0.78f * scale, 18);
        }

        internal static void SpawnHumanEmergeFallback(Vector3 origin, bool includeSteam)
        {
            if (!Enabled)
            {
                return;
            }
            // Steam is optional here. Sparks, lightning and the flash are stacked at slightly
            // different heights above the origin on every call.
            if (includeSteam)
            {
                SpawnSteamBurst(origin + Vector3.up * 0.15f, 0.95f, 34);
            }
            SpawnSparkBurst(origin + Vector3.up * 0.3f, 0.7f, 12);
            SpawnLightningBurst(origin + Vector3.up * 0.22f, 0.55f, 2);
            SpawnFlash(origin + Vector3.up * 0.25f, 5.5f, 4f, 0.075f);
        }

        /// <summary>
        /// Returns true only when an authored Steam_Linger child spawns from titan_arrival or,
        /// failing that, from shift_blast. There is no procedural fallback, so false means nothing
        /// was shown and a warning was logged.
        /// </summary>
        internal static bool SpawnShiftFailureSteam(Vector3 origin, float scale)
        {
            if (!Enabled)
            {
                return false;
            }

            scale = Mathf.Clamp(scale, 0.1f, 1.25f);

            if (SpawnExternalChild(
                    "titan_arrival",
                    "Steam_Linger",
                    origin,
                    scale,
                    3f))
            {
                return true;
            }

            if (SpawnExternalChild(
                    "shift_blast",
                    "Steam_Linger",
                    origin,
                    scale,
                    3f))
            {
                return true;
            }

            _core?.LoggerInstance.Warning("Shift was blocked for lack of space, but no authored Steam_Linger child was available for the steam-only failure VFX.");
            return false;
        }

        internal static void SpawnHealingSteamForCurrentForm(float baseScale, bool titanForm)
        {
            if (!Enabled || _core == null)
            {
                return;
            }

            // A non-Titan form gets one steam emitter at the effect anchor computed with anchor
            // scale 1.
            baseScale = Mathf.Clamp(baseScale, 0.1f, 1.25f);
            if (!titanForm)
            {
                SpawnHealingSteam(
                    _core.GetEffectAnchor(1f),
                    baseScale);
                return;
            }

            // Titan healing is spread over the body. Measure the full transformed
            // avatar, then place steam at shoulder, rib and leg heights, rotating
            // through patterns on each call and leaving the pelvis out.
            if (!TryGetCurrentAvatarVisualBounds(out var bodyBounds) || bodyBounds.size.y < 3f)
            {
                SpawnHealingSteam(
                    Player.Head != null ? Player.Head.position + Vector3.up * 0.55f : _core.GetEffectAnchor(1f),
                    Mathf.Clamp(baseScale * 2.25f, 0.25f, 2.75f));
                return;
            }

            var visibleBodyHeight = Mathf.Max(3.0f, bodyBounds.size.y);
            // Radius is 42% of the larger horizontal half-extent, held between 2.5% and 14% of the
            // height, so wide props such as arms do not throw steam far from the torso.
            var bodyRadius = Mathf.Clamp(Mathf.Max(bodyBounds.extents.x, bodyBounds.extents.z) * 0.42f, visibleBodyHeight * 0.025f, visibleBodyHeight * 0.14f);
            // Steam grows with body height. A height of 9 m gives 2, while 4.5 m gives 1, which is
            // raised to the 1.75 floor. The per-emitter scale is then base × steamScale, limited
            // to 0.25..3; for example, 1 × 2 = 2.
            var steamScale = Mathf.Clamp(visibleBodyHeight / 4.5f, 1.75f, 3.5f);
            var perEmitterScale = Mathf.Clamp(baseScale * steamScale, 0.25f, 3.0f);

            var right = Vector3.right;
            var forward = Vector3.forward;
            try
            {
                if (Player.Avatar != null)
                {
                    // Projecting onto the horizontal plane keeps a tilted avatar from pushing the
                    // emitters up or down.
                    right = Vector3.ProjectOnPlane(Player.Avatar.transform.right, Vector3.up).normalized;
                    forward = Vector3.ProjectOnPlane(Player.Avatar.transform.forward, Vector3.up).normalized;
                }
            }
            catch { }
            // When the avatar faces nearly straight up or down, the projection collapses toward
            // zero length, so the world axes are used instead.
            if (right.sqrMagnitude < 0.01f)
            {
                right = Vector3.right;
            }
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }

            // The post-increment means successive calls cycle through patterns 0, 1, 2 and 3. The
            // & 3 keeps the result in 0..3 even after the counter wraps negative. Mirror is +1 for
            // patterns 0 and 2 and -1 for 1 and 3, which flips the lateral side between calls.
            // Depth is +1 for patterns 0 and 1 and -1 for 2 and 3, which flips front and back.
            var pattern = HealingSteamPatternPhase++ & 3;
            var mirror = (pattern & 1) == 0 ? 1f : -1f;
            var depth = pattern < 2 ? 1f : -1f;
            switch (pattern)
            {
                case 0:
                    // Shoulders + upper ribs
                    SpawnHealingSteam(BodyPoint(bodyBounds, right, forward, bodyRadius, 0.84f, 0.65f * mirror, 0.10f * depth), perEmitterScale);
                    SpawnHealingSteam(BodyPoint(bodyBounds, right, forward, bodyRadius, 0.61f, -0.35f * mirror, -0.55f * depth), perEmitterScale);
                    SpawnHealingSteam(BodyPoint(bodyBounds, right, forward, bodyRadius, 0.33f, 0.30f * mirror, 0.15f * depth), perEmitterScale * 0.92f);
                    break;
                case 1:
                    // Mid ribs + one upper shoulder
                    SpawnHealingSteam(BodyPoint(bodyBounds, right, forward, bodyRadius, 0.76f, -0.55f * mirror, -0.45f * depth), perEmitterScale);
                    SpawnHealingSteam(BodyPoint(bodyBounds, right, forward, bodyRadius, 0.55f, 0.40f * mirror, 0.40f * depth), perEmitterScale);
                    SpawnHealingSteam(BodyPoint(bodyBounds, right, forward, bodyRadius, 0.17f, -0.22f * mirror, -0.10f * depth), perEmitterScale * 0.84f);
                    break;
                case 2:
                    // Shoulder line + lower ribs
                    SpawnHealingSteam(BodyPoint(bodyBounds, right, forward, bodyRadius, 0.88f, -0.52f * mirror, 0.05f * depth), perEmitterScale * 0.95f);
                    SpawnHealingSteam(BodyPoint(bodyBounds, right, forward, bodyRadius, 0.67f, 0.30f * mirror, 0.50f * depth), perEmitterScale);
                    SpawnHealingSteam(BodyPoint(bodyBounds, right, forward, bodyRadius, 0.36f, -0.34f * mirror, -0.18f * depth), perEmitterScale * 0.92f);
                    break;
                default:
                    // Opposite shoulders + thigh/calf level
                    SpawnHealingSteam(BodyPoint(bodyBounds, right, forward, bodyRadius, 0.80f, 0.60f * mirror, -0.25f * depth), perEmitterScale);
                    SpawnHealingSteam(BodyPoint(bodyBounds, right, forward, bodyRadius, 0.59f, -0.30f * mirror, 0.48f * depth), perEmitterScale);
                    SpawnHealingSteam(BodyPoint(bodyBounds, right, forward, bodyRadius, 0.19f, 0.28f * mirror, 0.12f * depth), perEmitterScale * 0.84f);
                    break;
            }

            // The flag is set before logging, so the layout message appears once per session
            // regardless of which pattern ran.
            if (!LoggedTitanHealingSteamLayout)
            {
                LoggedTitanHealingSteamLayout = true;
                _core.LoggerInstance.Msg($"Titan healing steam distributed across body: rendererHeight={visibleBodyHeight:F2} m, emitterScale={perEmitterScale:F2}, pattern=shoulders/ribs/legs (pelvis avoided).");
            }
        }

        /// <summary>
        /// Height is a 0..1 fraction between the bottom and top of the bounds, clamped first.
        /// Lateral and depth are fractions of bodyRadius along the horizontal right and forward
        /// axes from the box centre. Example: bounds y 0..9 with height 0.84 give 7.56 m, and
        /// radius 0.84 with lateral 0.65 places the point 0.546 m to the right.
        /// </summary>
        private static Vector3 BodyPoint(Bounds bodyBounds, Vector3 right, Vector3 forward, float bodyRadius, float normalizedHeight, float lateral, float depth)
        {
            var height = Mathf.Lerp(
                bodyBounds.min.y,
                bodyBounds.max.y,
                Mathf.Clamp01(normalizedHeight));
            return new Vector3(bodyBounds.center.x, height, bodyBounds.center.z) +
                   right * (bodyRadius * lateral) +
                   forward * (bodyRadius * depth);
        }

        /// <summary>
        /// Builds a world-space box around every enabled renderer under the avatar, including
        /// renderers on inactive children. Returns false when there is no avatar, no usable
        /// renderer, or any exception.
        /// </summary>
        private static bool TryGetCurrentAvatarVisualBounds(out Bounds combined)
        {
            combined = default;
            try
            {
                if (Player.Avatar == null)
                {
                    return false;
                }
                var renderers = Player.Avatar.gameObject.GetComponentsInChildren<Renderer>(true);
                var found = false;
                if (renderers == null)
                {
                    return false;
                }
                for (var index = 0; index < renderers.Length; index++)
                {
                    var renderer = renderers[index];
                    if (renderer == null || !renderer.enabled)
                    {
                        continue;
                    }

                    var bounds = renderer.bounds;
                    // Ignore tiny or empty renderer boxes.
                    if (bounds.size.y < 0.05f || bounds.size.x + bounds.size.z < 0.02f)
                    {
                        continue;
                    }

                    // The first accepted box seeds the union. Encapsulating into the default
                    // Bounds would pull the result toward the world origin.
                    if (!found)
                    {
                        combined = bounds;
                        found = true;
                    }
                    else
                    {
                        combined.Encapsulate(bounds);
                    }
                }
                return found;
            }
            catch
            {
                return false;
            }
        }
        internal static void SpawnHealingSteam(Vector3 origin, float scale)
        {
            if (!Enabled)
            {
                return;
            }
            // Prefers the authored Steam_Linger child from either slot. Only when both fail does
            // it build a small procedural cloud.
            scale = Mathf.Clamp(scale, 0.1f, 3.0f);

            // Titan steam uses the authored Steam_Linger child from Arrival,
            // instantiated on its own without the rest of the prefab.
            if (SpawnExternalChild("titan_arrival", "Steam_Linger", origin, scale, 2.5f))
            {
                return;
            }
            if (SpawnExternalChild("shift_blast", "Steam_Linger", origin, scale, 2.5f))
            {
                return;
            }

            // The cloud rises at most 0.2 m because the scale is capped at 2 for the offset. The
            // particle count is 8 × Intensity limited to 4..18: Intensity 2.5 gives 20, which is
            // capped to 18, and 0.25 gives 2, which is raised to 4.
            CreateParticles(
                "ErenHealing_Steam",
                origin + Vector3.up * (0.1f * Mathf.Min(scale, 2f)),
                Mathf.Clamp(Mathf.RoundToInt(8 * Intensity), 4, 18),
                1.15f,
                0.12f * scale,
                0.12f * scale,
                new Color(0.9f, 0.96f, 1f, 0.18f),
                -0.04f,
                0.22f * scale);
        }

        /// <summary>
        /// Instantiates only the named child of a slot prefab, at a world position with no
        /// rotation. Returns false when the effect is disabled, external VFX is off, the prefab or
        /// child is missing, or spawning throws.
        /// </summary>
        private static bool SpawnExternalChild(string slot, string childName, Vector3 position, float effectScale, float destroyAfterSeconds)
        {
            if (!Enabled || _core == null || !_core._externalVfxEnabled.Value)
            {
                return false;
            }

            if (!TryGetExternalPrefab(slot, out var prefab) || prefab == null)
            {
                return false;
            }

            var child = FindChildRecursive(prefab.transform, childName);
            if (child == null)
            {
                return false;
            }

            GameObject? instance = null;
            try
            {
                instance = Object.Instantiate(
                    child.gameObject,
                    position,
                    Quaternion.identity);
                instance.name = "ErenHealing_" + childName;

                var userScale = Mathf.Max(0.01f, _core._externalVfxScaleMultiplier.Value);
                // Final size is the child's own local scale × the user multiplier (at least 0.01)
                // × effectScale clamped to 0.1..3. For example, 1 × 1.5 × 2 gives 3 times the
                // authored size.
                instance.transform.localScale = child.localScale * userScale * Mathf.Clamp(effectScale, 0.1f, 3f);

                var particles = instance.GetComponentsInChildren<ParticleSystem>(true);
                var sources = instance.GetComponentsInChildren<AudioSource>(true);
                for (var index = 0; index < particles.Length; index++)
                {
                    try
                    {
                        // Looping is switched off on each system so the particles die out by
                        // themselves and the lifecycle routine can detect the end.
                        var main = particles[index].main; main.loop = false; particles[index].Play(true);
                    }
                    catch { }
                }
                for (var index = 0; index < sources.Length; index++)
                {
                    try
                    {
                        sources[index].Play();
                    }
                    catch { }
                }

                ActiveExternalInstances.Add(instance);
                // The fixed "healing_steam" slot name keeps the lifecycle routine from moving this
                // instance to follow the player.
                MelonCoroutines.Start(ExternalVfxLifecycleRoutine(
                    instance,
                    "healing_steam",
                    1f,
                    Mathf.Max(0.5f, destroyAfterSeconds),
                    particles,
                    sources));
                return true;
            }
            catch (System.Exception ex)
            {
                // Undoes a partial spawn. Remove is harmless when the instance was never added.
                if (instance != null)
                {
                    ActiveExternalInstances.Remove(instance);
                    Object.Destroy(instance);
                }
                _core.LoggerInstance.Warning("Healing steam child spawn failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Depth-first search that compares each child's name, case-insensitively, before
        /// descending into it, and then moves on to the next sibling. The root's own name is never
        /// compared. Returns the first match, or null.
        /// </summary>
        private static Transform? FindChildRecursive(Transform? root, string childName)
        {
            if (root == null)
            {
                return null;
            }
            for (var index = 0; index < root.childCount; index++)
            {
                var child = root.GetChild(index);
                if (child == null)
                {
                    continue;
                }
                if (string.Equals(child.name, childName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
                var nested = FindChildRecursive(child, childName);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }
        internal static void SpawnLightningBurst(Vector3 origin, float scale, int count)
        {
            if (!Enabled)
            {
                return;
            }
            // The bolt count is count × Intensity, rounded and limited to 1..18; for example, 3 at
            // Intensity 2.5 gives 8.
            var actual = Mathf.Clamp(Mathf.RoundToInt(count * Intensity), 1, 18);
            scale = Mathf.Clamp(scale, 0.35f, 8f);
            for (var index = 0; index < actual; index++)
            {
                var direction = Random.insideUnitSphere;
                // The vertical part is forced upward and flattened to 35%, so start points spread
                // mostly sideways.
                direction.y = Mathf.Abs(direction.y) * 0.35f;
                // Each bolt starts up to 1.5 × scale to the side and 2.1 to 4.8 × scale above the
                // origin. It ends within 0.55 × scale of the origin, so bolts strike downward onto
                // it.
                var start = origin + direction * (1.5f * scale) + Vector3.up * Random.Range(2.1f, 4.8f) * scale;
                var end = origin + Random.insideUnitSphere * (0.55f * scale);
                CreateLightning(start, end, scale, Random.Range(0.07f, 0.14f));
            }
        }
        internal static void SpawnShockwave(Vector3 position, float scale)
        {
            if (!Enabled)
            {
                return;
            }
            MelonCoroutines.Start(ShockwaveRoutine(position, Mathf.Clamp(scale, 0.15f, 8f)));
        }

        internal static void SpawnSteamBurst(Vector3 position, float scale, int count)
        {
            if (!Enabled)
            {
                return;
            }

            if (_core != null)
            {
                // Logged as a warning on every call, so each use of procedural steam shows up in
                // the log.
                _core.LoggerInstance.Warning($"PROCEDURAL steam fallback spawned: scale={scale:0.###}, count={count}");
            }

            scale = Mathf.Clamp(scale, 0.15f, 8f);
            // Example: count 34 at Intensity 1 gives 34 core particles and 11 mist particles. The
            // core is held to 8..220, and the mist gets a third of the core count, at least 5.
            var actual = Mathf.Clamp(Mathf.RoundToInt(count * Intensity), 8, 220);

            // Core cloud: bright and shorter-lived than the outer mist.
            CreateParticles(
                "ErenShift_Steam",
                position,
                actual,
                1.55f + 0.11f * scale,
                0.48f * scale,
                0.28f * scale,
                new Color(0.94f, 0.97f, 1f, 0.30f),
                -0.12f,
                0.42f * scale);

            // Slower outer mist gives the burst a generous visual footprint.
            CreateParticles(
                "ErenShift_SteamMist",
                position + Vector3.up * (0.18f * scale),
                Mathf.Max(5, actual / 3),
                2.15f + 0.08f * scale,
                0.22f * scale,
                0.31f * scale,
                new Color(0.88f, 0.94f, 1f, 0.16f),
                -0.05f,
                0.58f * scale);
        }
        internal static void SpawnSparkBurst(Vector3 position, float scale, int count)
        {
            if (!Enabled)
            {
                return;
            }
            scale = Mathf.Clamp(scale, 0.15f, 8f);
            // The bright cores get a fifth of the spark count, at least 2; for example, 18 sparks
            // come with 3 cores.
            var actual = Mathf.Clamp(Mathf.RoundToInt(count * Intensity), 4, 120);
            CreateParticles("ErenShift_Sparks", position, actual, 0.34f, 3.0f * scale, 0.032f * scale, new Color(1f, 0.67f, 0.16f, 1f), 0.28f, 0.18f * scale);
            CreateParticles("ErenShift_SparkCores", position, Mathf.Max(2, actual / 5), 0.28f, 3.8f * scale, 0.017f * scale, new Color(1f, 0.96f, 0.78f, 1f), 0.34f, 0.13f * scale);
        }

        /// <summary>
        /// The fallback slot is tried only when the preferred spawn returns false, which covers a
        /// disabled effect, a missing prefab or a failed instantiate. At most one of the two
        /// spawns.
        /// </summary>
        internal static bool SpawnExternalWithFallback(string preferredSlot, string fallbackSlot, Vector3 position, float scale, float destroyAfterSeconds)
        {
            if (SpawnExternal(preferredSlot, position, scale, destroyAfterSeconds))
            {
                return true;
            }
            return SpawnExternal(fallbackSlot, position, scale, destroyAfterSeconds);
        }

        /// <summary>
        /// Spawns a whole slot prefab. The root size is the authored scale × the user multiplier
        /// only. The scale argument is not applied to size; it is logged and passed on as the
        /// anchor scale used for follow positioning.
        /// </summary>
        internal static bool SpawnExternal(string slot, Vector3 position, float scale, float destroyAfterSeconds)
        {
            if (!Enabled || _core == null || !_core._externalVfxEnabled.Value)
            {
                return false;
            }
            if (!TryGetExternalPrefab(slot, out var prefab) || prefab == null)
            {
                return false;
            }
            GameObject? instance = null;
            try
            {
                instance = Object.Instantiate(prefab, position, Quaternion.identity);
                instance.name = prefab.name;

                var userScale = Mathf.Max(0.01f, _core._externalVfxScaleMultiplier.Value);
                var authoredScale = instance.transform.localScale;
                instance.transform.localScale = authoredScale * userScale;

                var particles = instance.GetComponentsInChildren<ParticleSystem>(true);
                var audioSources = instance.GetComponentsInChildren<AudioSource>(true);
                _core.LoggerInstance.Msg($"External VFX spawn '{slot}': authoredRootScale={authoredScale} " +
                    $"userScale={userScale:0.###} anchorScale={scale:0.###} finalRootScale={instance.transform.localScale}");
                for (var index = 0; index < particles.Length; index++)
                {
                    try
                    {
                        // Loop settings are left as authored here. A looping system is stopped
                        // later by the lifecycle routine once maxEmission has passed.
                        particles[index].Play(true);
                    }
                    catch
                    {
                    }
                }
                for (var index = 0; index < audioSources.Length; index++)
                {
                    try
                    {
                        audioSources[index].Play();
                    }
                    catch
                    {
                    }
                }

                ActiveExternalInstances.Add(instance);
                // Use a lifecycle coroutine instead of one fixed Destroy. The
                // visual decides when it is actually done. The configured time is
                // a generous safety cap, not the authored end of the effect.
                MelonCoroutines.Start(ExternalVfxLifecycleRoutine(
                    instance,
                    slot,
                    scale,
                    Mathf.Max(0.5f, destroyAfterSeconds),
                    particles,
                    audioSources));
                return true;
            }
            catch (System.Exception ex)
            {
                if (instance != null)
                {
                    ActiveExternalInstances.Remove(instance);
                    Object.Destroy(instance);
                }
                _core.LoggerInstance.Warning($"External VFX slot '{slot}' failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Settings are read once per spawn and clamped; fixed defaults apply when _core is null.
        /// Example: with a safety time of 3 s and a configured hard cleanup of 2, the hard limit
        /// becomes max(2, 5) = 5 s.
        /// </summary>
        private static IEnumerator ExternalVfxLifecycleRoutine(GameObject spawned, string slot, float anchorScale, float requestedSafetySeconds, ParticleSystem[] particles, AudioSource[] audioSources)
        {
            if (spawned == null)
            {
                yield break;
            }

            var startedAt = Time.unscaledTime;
            var followMaxSeconds = _core == null ? 0f : Mathf.Clamp(_core._externalVfxFollowMaxSeconds.Value, 0f, 10f);
            var maxEmission = _core == null ? 4.5f : Mathf.Clamp(_core._externalVfxMaxEmissionSeconds.Value, 0.25f, 20f);
            var cleanupGrace = _core == null ? 0.28f : Mathf.Clamp(_core._externalVfxCleanupGraceSeconds.Value, 0f, 3f);
            var hardCleanup = _core == null ? 14f : Mathf.Clamp(_core._externalVfxHardCleanupSeconds.Value, 2f, 60f);
            hardCleanup = Mathf.Max(hardCleanup, requestedSafetySeconds + 2f);
            var emissionEnd = EstimateAuthoredEmissionEnd(particles, maxEmission);
            // Following ends at whichever comes first, the configured limit or the estimated end
            // of emission, so a short effect does not keep moving after it has finished emitting.
            var followUntil = Mathf.Min(followMaxSeconds, emissionEnd);
            var emissionStopped = false;

            while (spawned != null)
            {
                var elapsed = Time.unscaledTime - startedAt;
                // Healing steam never follows the player. Other slots are repositioned every frame
                // while following is enabled and the follow window is open.
                if (!string.Equals(slot, "healing_steam", System.StringComparison.OrdinalIgnoreCase) &&
                    _core != null &&
                    _core._externalVfxFollowPlayer.Value &&
                    elapsed <= followUntil)
                {
                    try
                    {
                        spawned.transform.position = GetExternalFollowPosition(slot, anchorScale, spawned.transform.position);
                    }
                    catch { }
                }

                // Emission is stopped once. Particles already emitted still play out their
                // lifetime.
                if (!emissionStopped && elapsed >= maxEmission)
                {
                    StopExternalEmission(particles);
                    emissionStopped = true;
                }

                var particlesAlive = AnyParticlesAlive(particles);
                var audioPlaying = AnyAudioPlaying(audioSources);
                // The 0.15 s minimum keeps an effect from being judged finished in its first
                // frames. After that, the instance ends as soon as nothing is alive and no audio
                // is playing, optionally after a grace wait.
                if (elapsed > 0.15f && !particlesAlive && !audioPlaying)
                {
                    if (cleanupGrace > 0f)
                    {
                        yield return new WaitForSeconds(cleanupGrace);
                    }
                    break;
                }

                // At the hard limit, emission stops and the routine waits at most grace + 1.25 s,
                // limited to 0.25..3, for live particles to finish before destroying the instance.
                if (elapsed >= hardCleanup)
                {
                    StopExternalEmission(particles);
                    var drainUntil = Time.unscaledTime + Mathf.Clamp(cleanupGrace + 1.25f, 0.25f, 3f);
                    while (spawned != null && Time.unscaledTime < drainUntil && AnyParticlesAlive(particles))
                    {
                        yield return null;
                    }
                    break;
                }

                yield return null;
            }

            // Unity's null check also catches an instance destroyed elsewhere, in which case
            // nothing is removed or destroyed here.
            if (spawned != null)
            {
                ActiveExternalInstances.Remove(spawned);
                Object.Destroy(spawned);
            }
        }

        /// <summary>
        /// Returns the longest particle duration. Each duration counts as at least 0.05, a looping
        /// system counts for no more than the cap, and the result lies in 0.25..cap. Example:
        /// durations 1.2 and a looping 10 with cap 4.5 give 4.5. An empty array gives 0.25.
        /// </summary>
        private static float EstimateAuthoredEmissionEnd(ParticleSystem[]? particles, float safetyCap)
        {
            var longest = 0.25f;
            if (particles == null)
            {
                return longest;
            }
            for (var index = 0; index < particles.Length; index++)
            {
                var particle = particles[index];
                if (particle == null)
                {
                    continue;
                }
                try
                {
                    var main = particle.main;
                    var duration = Mathf.Max(0.05f, main.duration);
                    if (main.loop)
                    {
                        duration = Mathf.Min(duration, safetyCap);
                    }
                    longest = Mathf.Max(longest, duration);
                }
                catch { }
            }
            return Mathf.Clamp(longest, 0.25f, safetyCap);
        }

        private static Vector3 GetExternalFollowPosition(string slot, float scale, Vector3 fallback)
        {
            if (_core == null || Player.Head == null)
            {
                return fallback;
            }
            // A null slot is treated as empty. The shift_start slot tracks the head exactly.
            if ((slot ?? string.Empty).ToLowerInvariant() == "shift_start")
            {
                return Player.Head.position;
            }
            var anchorScale = Mathf.Max(1f, scale);
            // Human form uses anchor scale 1. Titan form uses the Titan VFX scale, at least 1. Any
            // other form uses the spawn scale, at least 1.
            if (_core._form == ErenForm.Human)
            {
                anchorScale = 1f;
            }
            else if (_core._form == ErenForm.Titan)
            {
                anchorScale = Mathf.Max(1f, _core._titanVfxScale.Value);
            }
            return _core.GetEffectAnchor(anchorScale);
        }

        private static void StopExternalEmission(ParticleSystem[]? particles)
        {
            if (particles == null)
            {
                return;
            }
            for (var index = 0; index < particles.Length; index++)
            {
                try
                {
                    var particle = particles[index];
                    if (particle != null)
                    {
                        // StopEmitting lets existing particles finish, so AnyParticlesAlive stays
                        // true until they fade out.
                        particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    }
                }
                catch { }
            }
        }

        private static bool AnyParticlesAlive(ParticleSystem[]? particles)
        {
            // A null or empty array counts as not alive, so an effect with no particle systems
            // ends according to its audio alone.
            if (particles == null || particles.Length == 0)
            {
                return false;
            }
            for (var index = 0; index < particles.Length; index++)
            {
                try
                {
                    var particle = particles[index];
                    // IsAlive(true) also checks child systems. A system that throws is skipped and
                    // counts as not alive.
                    if (particle != null && particle.IsAlive(true))
                    {
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        private static bool AnyAudioPlaying(AudioSource[]? audioSources)
        {
            if (audioSources == null || audioSources.Length == 0)
            {
                return false;
            }
            for (var index = 0; index < audioSources.Length; index++)
            {
                try
                {
                    var source = audioSources[index];
                    if (source != null && source.isPlaying)
                    {
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Returns the cached prefab when it is still alive. Otherwise it tries each candidate
        /// asset name in the loaded bundle in order and caches the first hit under the slot. A
        /// destroyed cached prefab compares as null and is looked up again.
        /// </summary>
        private static bool TryGetExternalPrefab(string slot, out GameObject? prefab)
        {
            prefab = null;
            if (string.IsNullOrWhiteSpace(slot))
            {
                return false;
            }
            if (!TryEnsureBundleLoaded())
            {
                return false;
            }
            if (ExternalPrefabs.TryGetValue(slot, out prefab) && prefab != null)
            {
                return true;
            }
            var candidates = GetPrefabCandidates(slot);
            for (var index = 0; index < candidates.Length; index++)
            {
                try
                {
                    prefab = _activeBundle!.LoadAsset<GameObject>(candidates[index]);
                    if (prefab != null)
                    {
                        ExternalPrefabs[slot] = prefab;
                        _core!.LoggerInstance.Msg($"External VFX slot '{slot}' -> prefab '{candidates[index]}'");
                        return true;
                    }
                }
                catch { }
            }
            // Failures are not cached, so later calls retry the candidates. The set's Add returns
            // false for a slot already seen, which limits the warning to once per slot.
            if (MissingSlots.Add(slot))
            {
                _core!.LoggerInstance.Warning("External VFX bundle loaded, but no prefab matched slot '" + slot + "'. See VFX/README.txt for accepted prefab names.");
            }
            return false;
        }
    }
}
