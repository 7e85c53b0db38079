/*
 * Loads an optional Unity AssetBundle of effect prefabs from the effects directory and builds
 * fallback effects in code: a fading point light, jagged lightning lines, an expanding ring and
 * one-shot particle bursts. TryEnsureBundleLoaded finds the bundle with FindBundlePath and
 * compares its path and last-write time with the stored bundle state. It reloads only when either
 * one differs, and UnloadBundle empties the prefab cache and missing-slot set along with that
 * state. The timed effects run as coroutines on unscaled time and destroy their own objects when
 * they end. A Harmony postfix also hooks avatar base-stat computation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;

namespace ErenTitanShifter
{
    public sealed partial class Core : MelonMod
    {
        private static partial class VfxSystem
        {
            // External asset bundle support: prefabs are looked up by slot name in a Unity AssetBundle
            // placed in the VFX directory. The bundle is reloaded when its file changes.
            private static readonly Dictionary<string, GameObject> ExternalPrefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Slot names are compared without regard to case. The set is emptied on every fresh
            /// load and unload, so slots missing from an older bundle get looked up again in the
            /// new one.
            /// </summary>
            private static readonly HashSet<string> MissingSlots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private static readonly List<GameObject> ActiveExternalInstances = new List<GameObject>();

            /// <summary>
            /// Returns true only when a bundle from the current directory is loaded. It returns
            /// false when there is no directory or file, or when loading fails; a false result
            /// always leaves the bundle state reset by UnloadBundle or untouched.
            /// </summary>
            private static bool TryEnsureBundleLoaded()
            {
                if (string.IsNullOrEmpty(_directory) || !Directory.Exists(_directory)) return false;
                string path = FindBundlePath();
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;

                // If the timestamp can't be read, MinValue stands in. A file whose time keeps
                // failing then matches itself and is not reloaded on every call.
                DateTime stamp;
                try { stamp = File.GetLastWriteTimeUtc(path); }
                catch { stamp = DateTime.MinValue; }

                // The cached bundle is reused only if both the path and the last-write time match.
                // Rewriting the same file changes the stamp and forces a reload, which is how a
                // dropped-in replacement gets picked up.
                if (_activeBundle != null &&
                    string.Equals(_activeBundlePath, path, StringComparison.OrdinalIgnoreCase) &&
                    _activeBundleStamp == stamp)
                {
                    return true;
                }

                // The old bundle and every cached prefab are released before the new file is
                // loaded, so no lookup can return a prefab from the replaced bundle.
                UnloadBundle();
                try
                {
                    _activeBundle = AssetBundle.LoadFromFile(path);
                    if (_activeBundle == null)
                    {
                        _core.LoggerInstance.Warning("Failed to load external VFX bundle: " + path);
                        return false;
                    }

                    _activeBundlePath = path;
                    _activeBundleStamp = stamp;
                    MissingSlots.Clear();
                    _core.LoggerInstance.Msg("Loaded external VFX bundle: " + path);
                    return true;
                }
                catch (Exception ex)
                {
                    _core.LoggerInstance.Warning("External VFX bundle load failed: " + ex.Message);
                    // A load that throws leaves the path and stamp reset. The next call then tries
                    // the load again instead of treating the failed file as loaded.
                    UnloadBundle();
                    return false;
                }
            }

            /// <summary>
            /// Unload(false) frees the bundle's file data but leaves assets already loaded from it
            /// in place, so effect instances that are still playing keep their meshes and
            /// materials.
            /// </summary>
            private static void UnloadBundle()
            {
                ExternalPrefabs.Clear();
                MissingSlots.Clear();
                if (_activeBundle != null)
                {
                    try { _activeBundle.Unload(false); }
                    catch { }
                }
                // The stamp is reset together with the bundle reference, so the reuse check in
                // TryEnsureBundleLoaded can't match after an unload.
                _activeBundle = null;
                _activeBundlePath = null;
                _activeBundleStamp = DateTime.MinValue;
            }

            /// <summary>
            /// Tries the four fixed names in order; both casings are listed so a case-sensitive
            /// file system still finds them. Otherwise it takes the first file in the listing that
            /// isn't a .manifest, .meta or .txt file. Skipping .txt keeps the README that
            /// WriteInstructions puts in this folder from being taken as the bundle. Any I/O error
            /// yields null.
            /// </summary>
            private static string FindBundlePath()
            {
                try
                {
                    string[] preferred = new string[]
                    {
                        Path.Combine(_directory, "erentitanfx.bundle"),
                        Path.Combine(_directory, "erentitanfx"),
                        Path.Combine(_directory, "ErenTitanFX.bundle"),
                        Path.Combine(_directory, "ErenTitanFX")
                    };

                    for (int i = 0; i < preferred.Length; i++)
                        if (File.Exists(preferred[i])) return preferred[i];

                    string[] files = Directory.GetFiles(_directory);
                    for (int i = 0; i < files.Length; i++)
                    {
                        string ext = Path.GetExtension(files[i]).ToLowerInvariant();
                        if (ext == ".manifest" || ext == ".meta" || ext == ".txt") continue;
                        return files[i];
                    }
                }
                catch { }
                return null;
            }

            /// <summary>
            /// Gives prefab names to try for a slot, best match first, with each known slot ending
            /// in shorter or older alternate names. The switch ignores case, but any other slot
            /// returns just its own name unchanged. A null slot falls to the default branch and
            /// yields an array holding one null.
            /// </summary>
            private static string[] GetPrefabCandidates(string slot)
            {
                switch ((slot ?? string.Empty).ToLowerInvariant())
                {
                    case "shift_start": return new string[] { "Eren_ShiftStartFX", "ShiftStartFX", "Eren_BiteFX", "BiteFX" };
                    case "shift_charge": return new string[] { "Eren_ShiftChargeFX", "ShiftChargeFX", "Eren_ChargeFX", "ChargeFX" };
                    case "shift_blast": return new string[] { "Eren_ShiftBlastFX", "ShiftBlastFX", "Eren_ShiftFX", "ShiftFX" };
                    case "titan_arrival": return new string[] { "Eren_TitanArrivalFX", "TitanArrivalFX", "Eren_ArrivalFX", "ArrivalFX" };
                    case "unshift": return new string[] { "Eren_UnshiftFX", "UnshiftFX", "Eren_TitanExitFX", "TitanExitFX" };
                    case "human_emerge": return new string[] { "Eren_HumanEmergeFX", "HumanEmergeFX", "Eren_PostUnshiftFX", "PostUnshiftFX" };
                    case "tease": return new string[] { "Eren_TeaseFX", "TeaseFX", "Eren_PreshiftFX", "PreshiftFX" };
                    case "shift_tease": return new string[] { "Eren_ShiftTeaseFX", "ShiftTeaseFX" };
                    case "long_transform": return new string[] { "Eren_LongTransformFX", "LongTransformFX", "Eren_InjuryTransformFX", "InjuryTransformFX" };
                    default: return new string[] { slot };
                }
            }

            /// <summary>
            /// Writes the authoring guide next to the bundle, overwriting any existing README.txt
            /// on each call. File errors are not caught here and reach the caller.
            /// </summary>
            private static void WriteInstructions()
            {
                if (string.IsNullOrEmpty(_directory)) return;

                string path = Path.Combine(_directory, "README.txt");
                string text =
@"EREN TITAN SHIFTER - CUSTOM VFX BUNDLE

Drop a Unity AssetBundle in this folder. Recommended filenames:
- erentitanfx.bundle
- erentitanfx

The mod will hot-reload a changed bundle the next time a shift effect tries to play.

v0.2.4 lifecycle behavior:
- The prefab emitter root follows Eren/Titan while it is actively emitting.
- Keep smoke Particle Systems in Simulation Space = World so old steam stays behind naturally.
- Cleanup waits for particles and prefab audio to finish instead of deleting visible smoke on a fixed timer.
- Color over Lifetime should fade alpha to 0 for the smoothest visual tail.

Recommended prefab slots inside the bundle:

Eren_ShiftStartFX      or ShiftStartFX
    Played right as the bite/injury shift begins.

Eren_ShiftChargeFX     or ShiftChargeFX
    Played during the electrical buildup before the main blast.

Eren_ShiftBlastFX      or ShiftBlastFX
    Main transformation steam / smoke / debris blast.
    Also accepts Eren_ShiftFX or ShiftFX.

Eren_TitanArrivalFX    or TitanArrivalFX
    Played immediately after the Titan avatar appears.

Eren_UnshiftFX         or UnshiftFX
    Main Titan steam/extraction effect during deshift.

Eren_HumanEmergeFX     or HumanEmergeFX
    Small residual effect after Human Eren reappears.

Eren_TeaseFX           or TeaseFX
    Legacy injury-shift tease prefab.

Eren_ShiftTeaseFX      or ShiftTeaseFX
    Dedicated v0.4.4 injury shift-tease prefab.
    If missing: falls back to Eren_TeaseFX/TeaseFX, then Eren_ShiftChargeFX/ShiftChargeFX.

Eren_LongTransformFX   or LongTransformFX
Eren_InjuryTransformFX or InjuryTransformFX
    Dedicated long injury-transformation buildup prefab.
    If missing: the buildup reuses your existing tease/charge authored prefabs.

Prefab authoring rules:
- Use particle systems, meshes, lights, and audio sources.
- Make the effect self-contained and safe to instantiate at world origin.
- Particle systems should Play On Awake, but the mod also forces Play() on spawn.
- AudioSources inside the prefab will also be played on spawn.
- Avoid gameplay scripts or scene dependencies.

This bundle is LOCAL to your client. Other Fusion players will still see your avatar changes,
but they will not automatically receive your local external VFX bundle.";

                File.WriteAllText(path, text);
            }

            /// <summary>
            /// Intensity falls off with the square of the remaining time. For example, intensity 8
            /// gives 8 × 0.5 × 0.5 = 2 halfway through and 0 at the end. Unscaled time keeps the
            /// flash length unaffected by time-scale changes, and the finally block destroys the
            /// light when the loop ends or an exception ends the iteration.
            /// </summary>
            private static IEnumerator FlashRoutine(Vector3 position, float intensity, float range, float lifetime)
            {
                GameObject lightObject = null;
                try
                {
                    lightObject = new GameObject("ErenShift_Flash");
                    lightObject.transform.position = position;
                    Light light = lightObject.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = new Color(1.0f, 0.90f, 0.68f, 1f);
                    light.range = Mathf.Max(1f, range);
                    light.intensity = Mathf.Max(0f, intensity);

                    float started = Time.unscaledTime;
                    float duration = Mathf.Max(0.03f, lifetime);
                    while (Time.unscaledTime - started < duration)
                    {
                        float t = Mathf.Clamp01((Time.unscaledTime - started) / duration);
                        light.intensity = intensity * (1f - t) * (1f - t);
                        yield return null;
                    }
                }
                finally
                {
                    if (lightObject != null)
                        UnityEngine.Object.Destroy(lightObject);
                }
            }

            private static void CreateLightning(Vector3 start, Vector3 end, float scale, float lifetime)
            {
                GameObject root = new GameObject("ErenShift_Lightning");
                // Segment count grows with scale, for example scale 2 gives round(10) = 10, and is
                // capped at 16.
                int segmentCount = Mathf.Clamp(Mathf.RoundToInt(7f + scale * 1.5f), 7, 16);
                Vector3[] segments = new Vector3[segmentCount + 1];
                Vector3 axis = end - start;
                // A zero-length bolt would give no direction to normalize, so straight up is used
                // instead.
                Vector3 axisNormal = axis.sqrMagnitude > 0.0001f ? axis.normalized : Vector3.up;
                // The side vector must be perpendicular to the bolt. For a nearly vertical bolt
                // the cross product with up is close to zero, so world right is used instead.
                Vector3 side = Vector3.Cross(axisNormal, Vector3.up);
                if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(axisNormal, Vector3.right);
                side.Normalize();
                Vector3 normal = Vector3.Cross(axisNormal, side).normalized;

                // The sine envelope is 0 at t = 0 and t = 1, so both end points stay exactly on
                // start and end, and the bend is largest at the middle. For scale 2, the jitter is
                // 0.22, so the midpoint can shift up to 0.22 along both the side and normal axes.
                float jitter = 0.11f * scale;
                for (int i = 0; i <= segmentCount; i++)
                {
                    float t = (float)i / segmentCount;
                    Vector3 basePoint = Vector3.Lerp(start, end, t);
                    float envelope = Mathf.Sin(Mathf.PI * t);
                    Vector3 offset = (side * UnityEngine.Random.Range(-1f, 1f) + normal * UnityEngine.Random.Range(-1f, 1f)) * jitter * envelope;
                    segments[i] = basePoint + offset;
                }

                // The wide, faint glow and the thin, bright core share one set of points. Width
                // grows with the square root of scale, so scale 4 gives a glow width of 0.105 × 2
                // = 0.21.
                LineRenderer glow = CreateLineLayer(root.transform, "Glow", segments, 0.105f * Mathf.Sqrt(scale), new Color(1.0f, 0.58f, 0.18f, 0.36f));
                LineRenderer core = CreateLineLayer(root.transform, "Core", segments, 0.028f * Mathf.Sqrt(scale), new Color(1.0f, 0.96f, 0.78f, 1f));
                MelonCoroutines.Start(LightningLifeRoutine(root, glow, core, lifetime));
            }

            /// <summary>
            /// Points stay in world space, so the parent's transform doesn't move them. The end is
            /// 55% of the start width and 65% of the start alpha; with no shared line material,
            /// Unity's default material is kept.
            /// </summary>
            private static LineRenderer CreateLineLayer(Transform parent, string name, Vector3[] points, float width, Color color)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(parent, false);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = points.Length;
                lr.SetPositions(points);
                lr.startWidth = width;
                lr.endWidth = width * 0.55f;
                lr.numCapVertices = 2;
                lr.numCornerVertices = 1;
                lr.startColor = color;
                lr.endColor = new Color(color.r, color.g, color.b, color.a * 0.65f);
                if (_lineMaterial != null) lr.material = _lineMaterial;
                return lr;
            }

            /// <summary>
            /// Alpha drops linearly to 0 over the lifetime. On about 18% of frames it flickers down
            /// to a quarter, which gives the lightning its strobing look. The loop also stops early
            /// if something else destroyed the root.
            /// </summary>
            private static IEnumerator LightningLifeRoutine(GameObject root, LineRenderer glow, LineRenderer core, float lifetime)
            {
                float duration = Mathf.Max(0.04f, lifetime);
                float started = Time.unscaledTime;
                while (root != null && Time.unscaledTime - started < duration)
                {
                    float t = Mathf.Clamp01((Time.unscaledTime - started) / duration);
                    float flicker = UnityEngine.Random.value > 0.18f ? 1f : 0.25f;
                    float alpha = (1f - t) * flicker;
                    if (glow != null)
                    {
                        glow.startColor = new Color(1.0f, 0.58f, 0.18f, 0.36f * alpha);
                        glow.endColor = new Color(1.0f, 0.46f, 0.08f, 0.2f * alpha);
                    }
                    if (core != null)
                    {
                        core.startColor = new Color(1.0f, 0.96f, 0.78f, alpha);
                        core.endColor = new Color(1.0f, 0.82f, 0.42f, 0.72f * alpha);
                    }
                    yield return null;
                }
                if (root != null) UnityEngine.Object.Destroy(root);
            }

            /// <summary>
            /// Draws a flat ring in the horizontal plane that grows from 0.18 × scale to 3.8 ×
            /// scale over a fixed 0.42 s. The ease-out curve makes it expand fastest at the start:
            /// at t = 0.5, eased is 0.75, so with scale 1 the radius is 0.18 + 3.62 × 0.75 ≈ 2.9.
            /// </summary>
            private static IEnumerator ShockwaveRoutine(Vector3 position, float scale)
            {
                GameObject root = new GameObject("ErenShift_Shockwave");
                LineRenderer line = root.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.loop = true;
                line.positionCount = 49;
                line.numCapVertices = 2;
                if (_lineMaterial != null) line.material = _lineMaterial;

                float duration = 0.42f;
                float started = Time.unscaledTime;
                float maxRadius = 3.8f * scale;
                while (Time.unscaledTime - started < duration)
                {
                    float t = Mathf.Clamp01((Time.unscaledTime - started) / duration);
                    float eased = 1f - (1f - t) * (1f - t);
                    float radius = Mathf.Lerp(0.18f * scale, maxRadius, eased);
                    float alpha = (1f - t);
                    for (int i = 0; i < 49; i++)
                    {
                        // Dividing by 48 instead of 49 puts point 48 back on angle 2π, the same
                        // place as point 0.
                        float a = i / 48f * Mathf.PI * 2f;
                        line.SetPosition(i, position + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
                    }
                    float width = Mathf.Lerp(0.11f * scale, 0.025f * scale, t);
                    line.startWidth = width;
                    line.endWidth = width;
                    line.startColor = new Color(1f, 0.84f, 0.52f, alpha * 0.86f);
                    line.endColor = new Color(1f, 0.55f, 0.16f, alpha * 0.86f * 0.65f);
                    yield return null;
                }
                UnityEngine.Object.Destroy(root);
            }

            /// <summary>
            /// Emits one burst of count particles at once, because the emission module is turned
            /// off and Emit is called directly. World simulation space leaves emitted particles
            /// where they spawned even if the object moves. On failure, a partly built object is
            /// destroyed and a warning is logged.
            /// </summary>
            private static void CreateParticles(string name, Vector3 position, int count, float lifetime, float speed, float size, Color color, float gravityModifier, float radius)
            {
                GameObject go = null;
                try
                {
                    go = new GameObject(name);
                    go.transform.position = position;
                    ParticleSystem ps = go.AddComponent<ParticleSystem>();
                    ParticleSystem.MainModule main = ps.main;
                    main.loop = false;
                    main.playOnAwake = false;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    float life = Mathf.Max(0.08f, lifetime);
                    float baseSpeed = Mathf.Max(0f, speed);
                    float baseSize = Mathf.Max(0.015f, size);
                    // Lifetime, speed and size are each randomized around the given value, after
                    // clamping it to a small minimum so zero or negative input still gives visible
                    // particles.
                    main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.68f, life * 1.18f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(baseSpeed * 0.58f, baseSpeed * 1.24f);
                    main.startSize = new ParticleSystem.MinMaxCurve(baseSize * 0.62f, baseSize * 1.42f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                    main.startColor = color;
                    main.gravityModifier = gravityModifier;
                    // The capacity is at least 32 and always 8 more than count, so Emit(count) is
                    // never cut short by the particle limit.
                    main.maxParticles = Mathf.Max(32, count + 8);

                    ParticleSystem.EmissionModule emission = ps.emission;
                    emission.enabled = false;

                    ParticleSystem.ShapeModule shape = ps.shape;
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = Mathf.Max(0.02f, radius);

                    ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null)
                    {
                        if (_particleMaterial != null) renderer.material = _particleMaterial;
                        renderer.renderMode = ParticleSystemRenderMode.Billboard;
                        // Effects with "Steam" in their name get their on-screen size clamped,
                        // which keeps large puffs from filling the view up close.
                        if (name.IndexOf("Steam", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            renderer.minParticleSize = 0.035f;
                            renderer.maxParticleSize = 0.42f;
                        }
                    }

                    ps.Emit(count);
                    // The delay is longer than the longest possible particle life. For example, a
                    // lifetime of 2 lets particles live up to 2.36 s, and the object is destroyed
                    // at 2 × 1.25 + 0.85 = 3.35 s.
                    UnityEngine.Object.Destroy(go, life * 1.25f + 0.85f);
                }
                catch (Exception ex)
                {
                    if (go != null) UnityEngine.Object.Destroy(go);
                    if (_core != null) _core.LoggerInstance.Warning("Particle VFX '" + name + "' failed: " + ex.Message);
                }
            }

            /// <summary>
            /// Uses the first shader name that resolves and builds a material from it, skipping
            /// names that throw or aren't found. It returns null if none work.
            /// DontUnloadUnusedAsset stops Unity's unused-asset cleanup from freeing the material
            /// while nothing references it.
            /// </summary>
            private static Material CreateMaterial(params string[] shaderNames)
            {
                Shader shader;
                for (int i = 0; i < shaderNames.Length; i++)
                {
                    try
                    {
                        shader = Shader.Find(shaderNames[i]);
                    }
                    catch
                    {
                        continue;
                    }
                    if (shader == null) continue;
                    try
                    {
                        Material material = new Material(shader);
                        material.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        return material;
                    }
                    catch
                    {
                        continue;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Other is 0, so a default or uninitialized value of this enum reads as Other.
        /// </summary>
        private enum ErenForm
        {
            Other = 0,
            Human = 1,
            Titan = 2
        }
    }

    // Applies the Titan handling stat assist after the avatar computes its base stats.
    [HarmonyPatch(typeof(Il2CppSLZ.VRMK.Avatar), nameof(Il2CppSLZ.VRMK.Avatar.ComputeBaseStats))]
    internal static class TitanHandlingComputeBaseStatsPatch
    {
        /// <summary>
        /// As a postfix, this runs after every ComputeBaseStats call on the instance. Whatever the
        /// assist changes is therefore applied on top of the freshly computed stats rather than
        /// being overwritten by them.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Il2CppSLZ.VRMK.Avatar __instance)
            => Core.ApplyTitanHandlingStatAssist(__instance);
    }
}
