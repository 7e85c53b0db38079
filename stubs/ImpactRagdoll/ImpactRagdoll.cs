// Plain stand-in for the ImpactRagdoll mod: its unragdoll lock, which it holds while it owns the
// player's ragdoll. The host takes and releases it.
namespace ImpactRagdoll
{
    public static class Core
    {
        public static bool lockUnragdoll;
    }
}
