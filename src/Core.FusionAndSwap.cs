/*
 * Bridges the Titan shift and unshift effects onto LabFusion's networked spawner through
 * reflection, and swaps the local player's avatar crate. A request first passes
 * TryGetFusionFxSpawnable's config and install gates. TrySpawnFusionNetworkFx then builds a Marrow
 * Spawnable and a SpawnRequestInfo, attaches a spawn callback and submits the request. When the
 * entity arrives, OnFusionNetworkFxSpawned records it and starts a coroutine that keeps it
 * anchored below the player's head and later sends a Despawn request. Resolved LabFusion types and
 * methods are cached in shared fields, and avatar swaps are dispatched by TrySwapAvatar and
 * confirmed by polling the current barcode, with one retry.
 */
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using System;
using System.Collections;
using UnityEngine;

namespace ErenTitanShifter
{
    public sealed partial class Core : MelonMod
    {
        /// <summary>
        /// Logs a summary line, the two configured barcodes and a reflection dump of the Spawnable
        /// crateRef members and the SpawnCallback field type. Each probe reports "missing" instead
        /// of throwing, so the log shows exactly which piece reflection could not find.
        /// </summary>
        private void LogFusionDiagnostics()
        {
            bool session = IsFusionSessionActive();
            // API resolution runs before the version is read because it is what fills
            // _fusionAssembly; on a fresh load the version would otherwise read "not loaded".
            bool api = TryResolveFusionSpawnerApi();
            bool shiftCrate = HasSpawnableCrate(_fusionShiftFxSpawnableBarcode.Value);
            bool unshiftCrate = HasSpawnableCrate(_fusionUnshiftFxSpawnableBarcode.Value);
            string version = "not loaded";
            // Any failure reading the assembly name is swallowed so the rest of the dump still
            // prints; a null Version reports "unknown".
            try { if (_fusionAssembly != null) version = _fusionAssembly.GetName().Version?.ToString() ?? "unknown"; } catch { }
            LoggerInstance.Msg(
                $"FUSION DIAGNOSTICS: activeSession={session}, apiResolved={api}, " +
                $"LabFusionVersion={version}, shiftCrate={shiftCrate}, unshiftCrate={unshiftCrate}.");
            LoggerInstance.Msg("FUSION DIAGNOSTICS: ShiftFX=" + _fusionShiftFxSpawnableBarcode.Value);
            LoggerInstance.Msg("FUSION DIAGNOSTICS: UnshiftFX=" + _fusionUnshiftFxSpawnableBarcode.Value);
            try
            {
                Type spawnableType = FindLoadedType("Il2CppSLZ.Marrow.Data.Spawnable");
                var crateProp = spawnableType?.GetProperty("crateRef", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var crateField = spawnableType?.GetField("crateRef", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var setCrate = FindSingleParameterMethod(spawnableType, "set_crateRef");
                // The request type field stays null until API resolution reaches the nested-type
                // lookup, in which case the callback field reports "missing".
                var callbackField = _fusionSpawnRequestInfoType?.GetField("SpawnCallback", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                string propertyDetail = crateProp == null ? "missing" : $"{crateProp.PropertyType.FullName}/writable={crateProp.GetSetMethod(true) != null}";
                // Indexing parameter 0 cannot go out of range, because FindSingleParameterMethod
                // only returns methods with exactly one parameter.
                string setterDetail = setCrate == null ? "missing" : setCrate.GetParameters()[0].ParameterType.FullName;
                LoggerInstance.Msg(
                    $"FUSION DIAGNOSTICS: Spawnable={spawnableType?.FullName ?? "missing"}, " +
                    $"crateRefProperty={propertyDetail}, crateRefSetter={setterDetail}, " +
                    $"crateRefField={crateField?.FieldType.FullName ?? "missing"}, " +
                    $"callbackField={callbackField?.FieldType.FullName ?? "missing"}.");
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning("FUSION DIAGNOSTICS type dump failed: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Test entry points: both call TestFusionNetworkFx, which uses the same gates and spawn
        /// request as a real shift and differs only in direction.
        /// </summary>
        private void TestFusionShiftFx()
        {
            TestFusionNetworkFx(true);
        }

        private void TestFusionUnshiftFx()
        {
            TestFusionNetworkFx(false);
        }

        /// <summary>
        /// Runs one network effect request outside a real form change and logs a numbered verdict.
        /// Each call gets a number one higher than the last, including calls that fail, so
        /// consecutive tests can be told apart in the log.
        /// </summary>
        private void TestFusionNetworkFx(bool becomingTitan)
        {
            _fusionDiagnosticRequestSerial++;
            int serial = _fusionDiagnosticRequestSerial;
            // On failure the diagnostics dump is logged, so the cause of the gate failure appears
            // next to the test line.
            if (!TryGetFusionFxSpawnable(becomingTitan, out string barcode, out float lifetime))
            {
                LoggerInstance.Warning(
                    $"FUSION TEST #{serial}: {(becomingTitan ? "SHIFT" : "UNSHIFT")} FX could not resolve an installed network Spawnable/session.");
                LogFusionDiagnostics();
                return;
            }
            // Shift tests use scale 1. An unshift test while in Titan form uses the configured
            // Titan VFX scale clamped to 1–8, which is the same scale the follow coroutine uses to
            // place the effect.
            float visualScale = becomingTitan
                ? 1f
                : (_form == ErenForm.Titan ? Mathf.Clamp(_titanVfxScale.Value, 1f, 8f) : 1f);
            Vector3 pos = GetEffectAnchor(visualScale);
            // As at the start of a shift, an earlier safety abort must not cancel this test's effect.
            if (becomingTitan) _cancelNextFusionShiftFxSpawnForSafety = false;
            bool accepted = TrySpawnFusionNetworkFx(barcode, pos, Quaternion.identity, Mathf.Clamp(lifetime, 1f, 30f), becomingTitan);
            // Accepted only means the request was handed to Spawn. The entity may still fail to
            // appear, which is why the pass message asks for the later spawn and despawn log
            // lines.
            if (accepted)
            {
                LoggerInstance.Msg(
                    $"FUSION TEST #{serial}: request submitted. PASS requires a later 'Fusion FX spawned as entity' line, " +
                    "then 'Fusion FX despawn requested'. If the other player sees it too, the full network path is confirmed.");
            }
            else
            {
                LoggerInstance.Warning($"FUSION TEST #{serial}: request failed before NetworkAssetSpawner accepted it.");
                LogFusionDiagnostics();
            }
        }

        /// <summary>
        /// Gates a network effect in this order: the bridge is enabled, a session is active when
        /// the connected-only option is on, the barcode for this direction is not blank, and its
        /// crate is installed locally. Only the last gate logs. Every false result leaves barcode
        /// null and lifetime 0. Worked example: a configured lifetime of 45 s comes back as 30, and
        /// 0.2 s comes back as 1.
        /// </summary>
        private bool TryGetFusionFxSpawnable(bool becomingTitan, out string barcode, out float lifetimeSeconds)
        {
            barcode = null;
            lifetimeSeconds = 0f;
            if (!_fusionBridgeEnabled.Value)
            {
                return false;
            }
            if (_fusionOnlyWhenConnected.Value && !IsFusionSessionActive())
            {
                return false;
            }

            string candidate = becomingTitan
                ? _fusionShiftFxSpawnableBarcode.Value
                : _fusionUnshiftFxSpawnableBarcode.Value;
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }
            if (!HasSpawnableCrate(candidate))
            {
                LoggerInstance.Warning("Fusion FX Spawnable is not installed locally: " + candidate + ". Using local VFX/SFX sequence instead.");
                return false;
            }

            barcode = candidate;
            lifetimeSeconds = becomingTitan
                ? Mathf.Clamp(_fusionShiftFxLifetimeSeconds.Value, 1f, 30f)
                : Mathf.Clamp(_fusionUnshiftFxLifetimeSeconds.Value, 1f, 30f);
            return true;
        }

        /// <summary>
        /// Returns true only when the warehouse is ready and a SpawnableCrateReference built from
        /// the barcode resolves its Crate property to a non-null crate. A missing type, constructor
        /// or property, a blank barcode, or any exception all yield false.
        /// </summary>
        private bool HasSpawnableCrate(string barcode)
        {
            try
            {
                if (!AssetWarehouse.ready || AssetWarehouse.Instance == null)
                {
                    return false;
                }
                Type refType = FindLoadedType("Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference");
                if (refType == null)
                {
                    return false;
                }
                object crateRef = CreateCrateReference(refType, barcode);
                if (crateRef == null)
                {
                    return false;
                }
                var cratePropertyInfo = refType.GetProperty("Crate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (cratePropertyInfo == null)
                {
                    return false;
                }
                object crate = cratePropertyInfo.GetValue(crateRef, null);
                return crate != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds LabFusion's NetworkAssetSpawner by reflection and caches the assembly, the two
        /// nested request types and the public static Spawn and Despawn methods in fields shared
        /// with the spawn and despawn paths. The early return needs all four cached; a partial
        /// result from an earlier failed attempt triggers a full rescan, and that attempt logs its
        /// warning again.
        /// </summary>
        private bool TryResolveFusionSpawnerApi()
        {
            try
            {
                if (_fusionSpawnMethod != null && _fusionDespawnMethod != null &&
                    _fusionSpawnRequestInfoType != null && _fusionDespawnRequestInfoType != null)
                {
                    return true;
                }
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The first assembly whose simple name matches case-insensitively is stored;
                    // LogFusionDiagnostics reads this field to report the version.
                    if (string.Equals(assembly.GetName().Name, "LabFusion", StringComparison.OrdinalIgnoreCase))
                    {
                        _fusionAssembly = assembly;
                        break;
                    }
                }
                if (_fusionAssembly == null)
                {
                    LoggerInstance.Warning("Fusion bridge: LabFusion assembly is not loaded.");
                    return false;
                }

                _fusionNetworkAssetSpawnerType = _fusionAssembly.GetType("LabFusion.RPC.NetworkAssetSpawner", false);
                if (_fusionNetworkAssetSpawnerType == null)
                {
                    LoggerInstance.Warning("Fusion bridge: LabFusion.RPC.NetworkAssetSpawner was not found.");
                    return false;
                }
                // Both request types are nested in NetworkAssetSpawner and may be public or
                // non-public. They are also the exact parameter types used below to pick the right
                // Spawn and Despawn overloads.
                _fusionSpawnRequestInfoType = _fusionNetworkAssetSpawnerType.GetNestedType(
                    "SpawnRequestInfo", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                _fusionDespawnRequestInfoType = _fusionNetworkAssetSpawnerType.GetNestedType(
                    "DespawnRequestInfo", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (_fusionSpawnRequestInfoType == null || _fusionDespawnRequestInfoType == null)
                {
                    LoggerInstance.Warning(
                        "Fusion bridge: request types missing. " +
                        $"Spawn={_fusionSpawnRequestInfoType != null}, Despawn={_fusionDespawnRequestInfoType != null}.");
                    return false;
                }

                var methods = _fusionNetworkAssetSpawnerType.GetMethods(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // Only public static methods with exactly one parameter of the matching request
                // type are accepted, so any other Spawn or Despawn overloads are ignored.
                foreach (var method in methods)
                {
                    var parameters = method.GetParameters();
                    if (parameters.Length != 1)
                    {
                        continue;
                    }
                    if (string.Equals(method.Name, "Spawn", StringComparison.Ordinal) &&
                        parameters[0].ParameterType == _fusionSpawnRequestInfoType)
                    {
                        _fusionSpawnMethod = method;
                    }
                    else if (string.Equals(method.Name, "Despawn", StringComparison.Ordinal) &&
                             parameters[0].ParameterType == _fusionDespawnRequestInfoType)
                    {
                        _fusionDespawnMethod = method;
                    }
                }

                if (_fusionSpawnMethod == null || _fusionDespawnMethod == null)
                {
                    LoggerInstance.Warning(
                        "Fusion bridge: NetworkAssetSpawner methods missing. " +
                        $"Spawn={_fusionSpawnMethod != null}, Despawn={_fusionDespawnMethod != null}.");
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning("Fusion spawner API discovery failed: " + exception.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Builds and submits one networked spawn. It checks the session and the API, creates a
        /// Marrow Spawnable holding a crate reference for the barcode, and fills a SpawnRequestInfo
        /// with position, rotation, no spawn effect and Player source. It then adds a SpawnCallback
        /// delegate that carries the lifetime and direction. Returns true once Spawn has been
        /// invoked. Each failed step logs and returns false, and exceptions (such as a failed enum
        /// parse or an invoke error) are caught and reported the same way.
        /// </summary>
        private bool TrySpawnFusionNetworkFx(
            string barcode,
            Vector3 position,
            Quaternion rotation,
            float lifetimeSeconds,
            bool becomingTitan)
        {
            try
            {
                if (!IsFusionSessionActive())
                {
                    LoggerInstance.Warning("Fusion bridge: spawn rejected because no active Fusion server/session was detected.");
                    return false;
                }
                if (!TryResolveFusionSpawnerApi())
                {
                    LoggerInstance.Warning("Fusion bridge: spawn rejected because NetworkAssetSpawner API resolution failed.");
                    return false;
                }

                Type spawnableType = FindLoadedType("Il2CppSLZ.Marrow.Data.Spawnable");
                if (spawnableType == null)
                {
                    LoggerInstance.Warning("Could not resolve Marrow Spawnable type for Fusion FX.");
                    return false;
                }
                // The Spawnable is created with its parameterless constructor and starts without a
                // crate. The crate reference is attached below, and the request is abandoned if no
                // route can attach it.
                object spawnable = Activator.CreateInstance(spawnableType);
                Type refType = FindLoadedType("Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference");
                // refType may be null here; CreateCrateReference then returns null, and the
                // warning logs the type as "missing".
                object crateRef = CreateCrateReference(refType, barcode);
                if (crateRef == null)
                {
                    LoggerInstance.Warning(
                        $"Fusion bridge: could not construct SpawnableCrateReference for {barcode}. " +
                        $"concreteType={refType?.FullName ?? "missing"}.");
                    return false;
                }
                if (!TryAssignSpawnableCrateReference(
                    spawnable, spawnableType, crateRef, out string crateAssignment, out string declaredCrateType, out string crateFailure))
                {
                    LoggerInstance.Warning(
                        $"Fusion bridge: could not assign Spawnable.crateRef for {barcode}. " +
                        $"detail={crateFailure}.");
                    return false;
                }

                // If the request type is a struct, spawnInfo holds it boxed. Every reflection
                // write below then goes into that same box, which is the object finally passed to
                // Spawn.
                object spawnInfo = Activator.CreateInstance(_fusionSpawnRequestInfoType);
                SetPublicField(spawnInfo, "Spawnable", spawnable);
                SetPublicField(spawnInfo, "Position", position);
                SetPublicField(spawnInfo, "Rotation", rotation);
                SetPublicField(spawnInfo, "SpawnEffect", false);
                var spawnSource = _fusionSpawnRequestInfoType.GetField(
                    "SpawnSource", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // SpawnSource is optional and is set only when the field exists and is an enum.
                // Enum.Parse throws if no member named Player exists (ignoring case), and the
                // outer catch turns that into a false return.
                if (spawnSource != null && spawnSource.FieldType.IsEnum)
                {
                    object playerSource = Enum.Parse(spawnSource.FieldType, "Player", true);
                    spawnSource.SetValue(spawnInfo, playerSource);
                }

                var callbackField = _fusionSpawnRequestInfoType.GetField(
                    "SpawnCallback", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // Without a callback the spawned entity's ID is never learned, and both despawn
                // coroutines need that ID. The request is therefore refused rather than leaving an
                // effect that nothing removes.
                if (callbackField == null)
                {
                    LoggerInstance.Warning("Fusion SpawnRequestInfo has no SpawnCallback field; refusing to spawn an effect that cannot be cleaned up.");
                    return false;
                }

                // The callback's argument type comes from the delegate's generic argument when
                // there is exactly one (for example, Action<T> yields T). Otherwise it comes from
                // the single parameter of the delegate's Invoke method. Delegates whose Invoke
                // takes zero or several parameters are rejected.
                Type callbackType = callbackField.FieldType;
                Type callbackParameter = null;
                if (callbackType.IsGenericType)
                {
                    Type[] callbackGenericArguments = callbackType.GetGenericArguments();
                    if (callbackGenericArguments.Length == 1)
                    {
                        callbackParameter = callbackGenericArguments[0];
                    }
                }
                if (callbackParameter == null)
                {
                    var invoke = callbackType.GetMethod("Invoke", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    var invokeParameters = invoke?.GetParameters();
                    if (invokeParameters != null && invokeParameters.Length == 1)
                    {
                        callbackParameter = invokeParameters[0].ParameterType;
                    }
                }
                if (callbackParameter == null)
                {
                    LoggerInstance.Warning("Fusion bridge: could not resolve SpawnCallback parameter type from " + callbackType.FullName + ".");
                    return false;
                }

                // The bridge object keeps the lifetime and direction until the spawn callback
                // fires. If CreateDelegate returns null, the method aborts before Spawn, so no
                // entity is requested without its callback.
                var bridge = new FusionSpawnCallbackBridge(this, lifetimeSeconds, becomingTitan);
                Delegate callbackDelegate = bridge.CreateDelegate(callbackType, callbackParameter);
                if (callbackDelegate == null)
                {
                    LoggerInstance.Warning("Could not create Fusion FX spawn callback; using local fallback.");
                    return false;
                }
                callbackField.SetValue(spawnInfo, callbackDelegate);

                // Spawn is static, hence the null target. The outcome is reported through the
                // callback, not through this call's return.
                _fusionSpawnMethod.Invoke(null, new object[] { spawnInfo });
                LoggerInstance.Msg(
                    $"Fusion network FX requested: {barcode} " +
                    $"(spawnable={spawnableType.FullName}, crateRef={crateRef.GetType().FullName}, " +
                    $"crateAssignment={crateAssignment}, declaredCrateRef={declaredCrateType}, " +
                    $"callback={callbackType.FullName})");
                return true;
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning("Fusion network FX spawn failed for " + barcode + ": " + exception.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Tries three routes in order and stops at the first that works: the crateRef property
        /// setter (even if non-public), then any one-parameter set_crateRef method whose parameter
        /// accepts crateRef's runtime type, then a crateRef field. assignmentRoute names the route
        /// taken, and declaredType reports that member's type. A route that throws records its
        /// message and falls through, so failureDetail holds the last error, or the default text if
        /// no member exists.
        /// </summary>
        private static bool TryAssignSpawnableCrateReference(
            object spawnable,
            Type spawnableType,
            object crateRef,
            out string assignmentRoute,
            out string declaredType,
            out string failureDetail)
        {
            assignmentRoute = "none";
            declaredType = "unknown";
            failureDetail = "no compatible crateRef member was found";

            if (spawnable == null || spawnableType == null || crateRef == null)
            {
                failureDetail = "spawnable/type/crateRef input was null";
                return false;
            }

            try
            {
                var property = spawnableType.GetProperty(
                    "crateRef",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // GetSetMethod(true) also returns a private setter. A read-only property leaves
                // setMethod null, and control falls through to the method search.
                var setMethod = property?.GetSetMethod(true);
                if (property != null)
                {
                    declaredType = property.PropertyType?.FullName ?? "unknown";
                }
                if (setMethod != null)
                {
                    setMethod.Invoke(spawnable, new object[] { crateRef });
                    assignmentRoute = "property:set_crateRef";
                    return true;
                }
            }
            catch (Exception exception)
            {
                failureDetail = "property:set_crateRef threw " + exception.GetBaseException().Message;
            }

            try
            {
                // Passing crateRef's runtime type limits the match to a setter whose parameter can
                // accept this object, so a setter for an unrelated type is skipped instead of
                // failing at invoke time.
                var setter = FindSingleParameterMethod(spawnableType, "set_crateRef", crateRef.GetType());
                if (setter != null)
                {
                    var parameters = setter.GetParameters();
                    declaredType = parameters.Length == 1 ? parameters[0].ParameterType.FullName : declaredType;
                    setter.Invoke(spawnable, new object[] { crateRef });
                    assignmentRoute = "method:set_crateRef";
                    return true;
                }
            }
            catch (Exception exception)
            {
                failureDetail = "method:set_crateRef threw " + exception.GetBaseException().Message;
            }

            try
            {
                var field = spawnableType.GetField(
                    "crateRef",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (field != null)
                {
                    declaredType = field.FieldType?.FullName ?? declaredType;
                    field.SetValue(spawnable, crateRef);
                    assignmentRoute = "field:crateRef";
                    return true;
                }
            }
            catch (Exception exception)
            {
                failureDetail = "field:crateRef threw " + exception.GetBaseException().Message;
            }

            return false;
        }

        /// <summary>
        /// Returns the first method with the given name and exactly one parameter, searching public
        /// and non-public, instance and static members. When suppliedType is given, the parameter
        /// must also equal that type or be assignable from it. Matches are taken in GetMethods
        /// order, which reflection does not guarantee, so with several candidates the choice is not
        /// fixed. A null type or blank name gives null.
        /// </summary>
        private static System.Reflection.MethodInfo FindSingleParameterMethod(Type type, string name, Type suppliedType = null)
        {
            if (type == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            var methods = type.GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static);
            foreach (var method in methods)
            {
                if (!string.Equals(method.Name, name, StringComparison.Ordinal))
                {
                    continue;
                }
                var parameters = method.GetParameters();
                if (parameters.Length != 1)
                {
                    continue;
                }
                if (suppliedType == null)
                {
                    return method;
                }
                Type expected = parameters[0].ParameterType;
                if (expected == suppliedType || expected.IsAssignableFrom(suppliedType))
                {
                    return method;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a crate reference with a string constructor when the type has one, otherwise with
        /// a Barcode constructor fed new Barcode(barcode). A type with neither constructor, a null
        /// type or a blank barcode gives null. Constructor exceptions propagate to the callers,
        /// both of which catch them.
        /// </summary>
        private static object CreateCrateReference(Type crateRefType, string barcode)
        {
            if (crateRefType == null || string.IsNullOrWhiteSpace(barcode))
            {
                return null;
            }

            var stringConstructor = crateRefType.GetConstructor(new Type[] { typeof(string) });
            if (stringConstructor != null)
            {
                return stringConstructor.Invoke(new object[] { barcode });
            }

            var barcodeConstructor = crateRefType.GetConstructor(new Type[] { typeof(Barcode) });
            if (barcodeConstructor != null)
            {
                return barcodeConstructor.Invoke(new object[] { new Barcode(barcode) });
            }
            return null;
        }

        /// <summary>
        /// Searches every loaded assembly for the full type name and returns the first hit, or null
        /// if none defines it. An assembly that throws during the lookup is skipped rather than
        /// ending the search.
        /// </summary>
        private static Type FindLoadedType(string fullName)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    Type type = assemblies[i].GetType(fullName, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Writes a public instance field by name. It does nothing when the target is null or the
        /// type has no such field, so that setting is dropped without an error. A value of an
        /// incompatible type still throws from SetValue.
        /// </summary>
        private static void SetPublicField(object target, string name, object value)
        {
            if (target == null)
            {
                return;
            }
            var field = target.GetType().GetField(
                name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (field != null)
            {
                field.SetValue(target, value);
            }
        }

        /// <summary>
        /// Runs when the spawn callback reports back. It reads Entity, then Entity.ID, then Spawned
        /// from the callback object by reflection, and returns early when Entity or ID is missing.
        /// A shift effect is either despawned at once after a safety abort or, while a change to
        /// the Titan barcode is pending, recorded as the active shift effect. Cleanup then uses the
        /// follow-and-despawn coroutine when the GameObject is known, or the timer-only despawn
        /// when it is not.
        /// </summary>
        private void OnFusionNetworkFxSpawned(object callbackInfo, float lifetimeSeconds, bool becomingTitan)
        {
            try
            {
                if (callbackInfo == null)
                {
                    return;
                }
                var entityField = callbackInfo.GetType().GetField(
                    "Entity", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                object networkEntity = entityField != null ? entityField.GetValue(callbackInfo) : null;
                if (networkEntity == null)
                {
                    LoggerInstance.Warning(
                        "Fusion FX spawned without a NetworkEntity. Make sure the FX prefab is a proper Marrow Spawnable/MarrowEntity; automatic network cleanup cannot run.");
                    return;
                }
                var idProperty = networkEntity.GetType().GetProperty(
                    "ID", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                object rawId = idProperty != null ? idProperty.GetValue(networkEntity, null) : null;
                if (rawId == null)
                {
                    return;
                }
                // Convert.ToUInt16 accepts any numeric ID type. A value above 65535 throws
                // OverflowException, which the outer catch logs as a hook failure, and no cleanup
                // coroutine is started.
                ushort entityId = Convert.ToUInt16(rawId);
                var spawnedField = callbackInfo.GetType().GetField(
                    "Spawned", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                GameObject spawned = spawnedField != null ? spawnedField.GetValue(callbackInfo) as GameObject : null;
                if (becomingTitan)
                {
                    // The flag covers a shift that was aborted before its callback arrived. It is
                    // consumed once, the active-effect record is invalidated, and the late entity
                    // goes to TryDespawnFusionFxNow instead of living out its normal lifetime.
                    if (_cancelNextFusionShiftFxSpawnForSafety)
                    {
                        _cancelNextFusionShiftFxSpawnForSafety = false;
                        _activeFusionShiftFxValid = false;
                        TryDespawnFusionFxNow(entityId, "late spawn callback arrived after Titan safety abort");
                        return;
                    }
                    // The entity is tracked only while a form change is in progress and the
                    // pending avatar barcode is still the Titan one. A test shift made outside a
                    // form change is therefore not recorded as the active effect.
                    if (_changingForm && string.Equals(_pendingAvatarBarcode, TitanBarcode, StringComparison.Ordinal))
                    {
                        _activeFusionShiftFxEntityId = entityId;
                        _activeFusionShiftFxValid = true;
                    }
                }
                LoggerInstance.Msg(
                    $"Fusion FX spawned as entity {entityId}; " +
                    $"follow={(spawned != null ? "enabled" : "unavailable")}, cleanup in {lifetimeSeconds:0.0}s.");
                if (spawned != null)
                {
                    MelonCoroutines.Start(FollowFusionNetworkFxAndDespawn(
                        spawned, entityId, lifetimeSeconds, becomingTitan));
                }
                else
                {
                    MelonCoroutines.Start(DespawnFusionNetworkFxAfter(entityId, lifetimeSeconds));
                }
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning("Fusion FX cleanup hook failed: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Pins the networked effect to the anchor below the player's head every frame for a
        /// limited follow window, waits out the rest of the lifetime, then requests a network
        /// despawn. Worked example: a 12 s shift effect follows for min(12, 5) = 5 s, then waits
        /// about 7 s more. A 2 s unshift effect follows for min(2, 3.5) = 2 s, leaving about 0 s,
        /// so it despawns right away.
        /// </summary>
        private IEnumerator FollowFusionNetworkFxAndDespawn(
            GameObject spawned,
            ushort entityId,
            float lifetimeSeconds,
            bool becomingTitan)
        {
            // Unscaled time keeps both the follow window and the lifetime independent of
            // Time.timeScale.
            float startedAt = Time.unscaledTime;
            float followSeconds = Mathf.Min(Mathf.Clamp(lifetimeSeconds, 1f, 30f), becomingTitan ? 5f : 3.5f);
            Rigidbody[] rigidbodies = null;
            try
            {
                if (spawned != null)
                {
                    // The rigidbody list, including bodies on inactive children, is collected once
                    // up front; bodies destroyed later compare equal to null and are skipped in
                    // the loop.
                    rigidbodies = spawned.GetComponentsInChildren<Rigidbody>(true);
                }
            }
            catch { }

            // The loop ends early when the GameObject is destroyed (Unity's overloaded null
            // check), when the session ends, or when the follow window passes.
            while (spawned != null && IsFusionSessionActive() &&
                (Time.unscaledTime - startedAt) < followSeconds)
            {
                try
                {
                    // The scale is read every frame, so a form change during the window moves the
                    // anchor too: 0.72 below the head in normal form, and lower for the Titan.
                    float visualScale = _form == ErenForm.Titan ? Mathf.Clamp(_titanVfxScale.Value, 1f, 8f) : 1f;
                    Vector3 anchor = GetEffectAnchor(visualScale);
                    spawned.transform.position = anchor;
                    if (rigidbodies != null)
                    {
                        for (int i = 0; i < rigidbodies.Length; i++)
                        {
                            Rigidbody body = rigidbodies[i];
                            if (body == null)
                            {
                                continue;
                            }
                            // Moving the transform alone leaves the physics state behind. Syncing
                            // each body's position and zeroing its velocities keeps the effect
                            // from being carried away from the anchor by physics between frames.
                            body.position = body.transform.position;
                            body.velocity = Vector3.zero;
                            body.angularVelocity = Vector3.zero;
                        }
                    }
                }
                catch { }
                yield return null;
            }

            // The follow window and this wait use the same 1–30 s clamp, so the total time before
            // the despawn request equals the clamped lifetime, however early the follow loop
            // ended.
            float remaining = Mathf.Clamp(lifetimeSeconds, 1f, 30f) - (Time.unscaledTime - startedAt);
            if (remaining > 0f)
            {
                yield return new WaitForSecondsRealtime(remaining);
            }

            try
            {
                // A despawn is sent only while the API resolves and a session is active; once the
                // session has ended, no request is made.
                if (TryResolveFusionSpawnerApi() && IsFusionSessionActive())
                {
                    object despawnInfo = Activator.CreateInstance(_fusionDespawnRequestInfoType);
                    SetPublicField(despawnInfo, "EntityID", entityId);
                    SetPublicField(despawnInfo, "DespawnEffect", false);
                    _fusionDespawnMethod.Invoke(null, new object[] { despawnInfo });
                    LoggerInstance.Msg($"Fusion FX despawn requested for entity {entityId}.");
                }
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning($"Fusion FX despawn failed for entity {entityId}: {exception.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Timer-only cleanup for when the spawned GameObject was not available. It waits the
        /// clamped lifetime in real time, then sends the same Despawn request without moving the
        /// effect. Example: a lifetime of 0.5 s waits 1 s.
        /// </summary>
        private IEnumerator DespawnFusionNetworkFxAfter(ushort entityId, float lifetimeSeconds)
        {
            yield return new WaitForSecondsRealtime(Mathf.Clamp(lifetimeSeconds, 1f, 30f));
            try
            {
                if (TryResolveFusionSpawnerApi() && IsFusionSessionActive())
                {
                    object despawnInfo = Activator.CreateInstance(_fusionDespawnRequestInfoType);
                    SetPublicField(despawnInfo, "EntityID", entityId);
                    SetPublicField(despawnInfo, "DespawnEffect", false);
                    _fusionDespawnMethod.Invoke(null, new object[] { despawnInfo });
                    LoggerInstance.Msg($"Fusion FX despawn requested for entity {entityId}.");
                }
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning($"Fusion FX despawn failed for entity {entityId}: {exception.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Reports whether LabFusion's NetworkInfo.HasServer is true, read by reflection from the
        /// first assembly named LabFusion. It returns false when LabFusion is not loaded, when the
        /// type or property is missing or not a bool, and when reading throws, which is logged. The
        /// value is read fresh on every call, including once per frame in the follow loop.
        /// </summary>
        private bool IsFusionSessionActive()
        {
            try
            {
                var assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    System.Reflection.Assembly assembly = assemblies[i];
                    if (!string.Equals(assembly.GetName().Name, "LabFusion", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    Type networkInfoType = assembly.GetType("LabFusion.Network.NetworkInfo", false);
                    if (networkInfoType == null)
                    {
                        return false;
                    }
                    var property = networkInfoType.GetProperty(
                        "HasServer", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (property == null || property.PropertyType != typeof(bool))
                    {
                        return false;
                    }
                    object value = property.GetValue(null, null);
                    return value is bool b && b;
                }
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning("Fusion session detection failed: " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Polls the current avatar barcode each frame until it matches the target or the timeout
        /// passes. The result is left in _avatarWaitReachedTarget because a coroutine cannot return
        /// a value. Timeouts below 0.25 s are raised to 0.25 s, so a timeout of 0 still polls for a
        /// quarter second.
        /// </summary>
        private IEnumerator WaitForAvatarBarcode(string targetBarcode, float timeoutSeconds)
        {
            _avatarWaitReachedTarget = false;
            float timeoutAt = Time.unscaledTime + Mathf.Max(0.25f, timeoutSeconds);

            while (Time.unscaledTime < timeoutAt)
            {
                if (string.Equals(GetCurrentAvatarBarcode(), targetBarcode, StringComparison.Ordinal))
                {
                    _avatarWaitReachedTarget = true;
                    // The pending barcode is cleared only if it still names this target, so a
                    // different pending swap set in the meantime is left intact.
                    if (string.Equals(_pendingAvatarBarcode, targetBarcode, StringComparison.Ordinal))
                    {
                        _pendingAvatarBarcode = string.Empty;
                    }
                    yield break;
                }

                yield return null;
            }

            // The warning reports the state recorded by TrySwapAvatar's callback: none received,
            // success, or failure.
            string callback = !_avatarSwapCallbackReceived
                ? "no callback received"
                : (_avatarSwapCallbackSuccess ? "callback reported success" : "callback reported failure");
            LoggerInstance.Warning("Timed out waiting for avatar barcode: " + targetBarcode + " (" + callback + ")");
        }

        /// <summary>
        /// Waits for the swap to appear. If it does not, the swap is dispatched once more and
        /// waited on again with the same timeout; a failed re-dispatch ends the coroutine without a
        /// second wait. The flag check relies on the nested wait having finished before control
        /// returns here.
        /// </summary>
        private IEnumerator ConfirmAvatarSwapWithSingleRetry(string targetBarcode, float timeoutSeconds)
        {
            yield return WaitForAvatarBarcode(targetBarcode, timeoutSeconds);
            if (_avatarWaitReachedTarget)
            {
                yield break;
            }

            LoggerInstance.Warning("Retrying avatar swap once: " + targetBarcode);
            if (!TrySwapAvatar(targetBarcode)) yield break;
            yield return WaitForAvatarBarcode(targetBarcode, timeoutSeconds);
        }

        /// <summary>
        /// Returns a point 0.72 times the scale below the head, with the scale floored at 1 and the
        /// drop capped at 4.5. Worked example: scale 1 drops 0.72, scale 3 drops 2.16, and scale 8
        /// would drop 5.76 but is capped at 4.5. With no head available it returns the world
        /// origin.
        /// </summary>
        private Vector3 GetEffectAnchor(float visualScale)
        {
            if (Player.Head == null)
            {
                return Vector3.zero;
            }

            float anchorDrop = Mathf.Clamp(0.72f * Mathf.Max(1f, visualScale), 0.72f, 4.5f);
            return Player.Head.position - Vector3.up * anchorDrop;
        }

        /// <summary>
        /// Starts an avatar crate swap on the player's rig after checking the rig, warehouse
        /// readiness and that the crate exists. Returns true once the swap is dispatched, not when
        /// it completes. The outcome arrives through the callback, which records that it fired and
        /// whether it succeeded.
        /// </summary>
        private bool TrySwapAvatar(string barcode)
        {
            try
            {
                if (Player.RigManager == null) return false;

                if (!AssetWarehouse.ready || AssetWarehouse.Instance == null)
                {
                    LoggerInstance.Warning("AssetWarehouse is not ready; avatar swap cancelled.");
                    return false;
                }

                var avatarCrateBarcode = new Barcode(barcode);

                if (!AssetWarehouse.Instance.HasCrate(avatarCrateBarcode))
                {
                    LoggerInstance.Error("Avatar crate not found: " + barcode);
                    return false;
                }

                // The callback flags are reset before dispatch, so WaitForAvatarBarcode's timeout
                // message describes this swap rather than an earlier one.
                _avatarSwapCallbackReceived = false;
                _avatarSwapCallbackSuccess = false;
                _avatarSwapCallbackBarcode = barcode;

                Player.RigManager.SwapAvatarCrate(avatarCrateBarcode, true, new System.Action<bool>(success =>
                {
                    _avatarSwapCallbackReceived = true;
                    _avatarSwapCallbackSuccess = success;
                    LoggerInstance.Msg("Avatar swap callback -> " + barcode + ": success=" + success);
                }));
                LoggerInstance.Msg("Avatar swap dispatched -> " + barcode);
                return true;
            }
            catch (Exception e)
            {
                // ToString logs the full exception with its stack trace, unlike the other warnings
                // here, which log only the base message.
                LoggerInstance.Error("Avatar swap failed: " + e.ToString());
                return false;
            }
        }
    }
}
