// Plain stand-in for the LabFusion multiplayer mod and its server: whether a server session is
// active, and the network asset spawner. A spawn answers after a round trip, with a placeholder
// object for the installed spawnable crate under a new entity ID; a despawn destroys it.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using UnityEngine;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        /// <summary>True while the player is in a server session; the host joins and leaves.</summary>
        public static bool HasServer { get; set; }
    }
}

namespace LabFusion.Entities
{
    public sealed class NetworkEntity
    {
        internal NetworkEntity(ushort id) { ID = id; }
        public ushort ID { get; }
    }
}

namespace LabFusion.RPC
{
    public struct SpawnCallbackInfo
    {
        public LabFusion.Entities.NetworkEntity Entity;
        public GameObject Spawned;
    }

    public static class NetworkAssetSpawner
    {
        private const float RoundTripSeconds = 0.1f;
        private static ushort _lastId;
        private static readonly Dictionary<ushort, GameObject> Spawned = new Dictionary<ushort, GameObject>();

        public enum SpawnSource { Player }

        public struct SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public SpawnSource SpawnSource;
            public Action<SpawnCallbackInfo> SpawnCallback;
        }

        public struct DespawnRequestInfo
        {
            public ushort EntityID;
            public bool DespawnEffect;
        }

        public static void Spawn(SpawnRequestInfo info)
        {
            if (!Network.NetworkInfo.HasServer || info.Spawnable?.crateRef?.Crate == null) return;
            MelonCoroutines.Start(SpawnAfterRoundTrip(info));
        }

        private static IEnumerator SpawnAfterRoundTrip(SpawnRequestInfo info)
        {
            yield return new WaitForSecondsRealtime(RoundTripSeconds);
            var spawned = new GameObject(info.Spawnable.crateRef.Crate.Title);
            spawned.transform.position = info.Position;
            spawned.transform.rotation = info.Rotation;
            ushort id = ++_lastId;
            Spawned[id] = spawned;
            info.SpawnCallback?.Invoke(new SpawnCallbackInfo { Entity = new LabFusion.Entities.NetworkEntity(id), Spawned = spawned });
        }

        public static void Despawn(DespawnRequestInfo info)
        {
            if (Spawned.Remove(info.EntityID, out GameObject spawned)) UnityEngine.Object.Destroy(spawned);
        }
    }
}
