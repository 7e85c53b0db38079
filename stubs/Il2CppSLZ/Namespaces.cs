// Stand-in for the game: namespaces the mod imports without using a type from them. A namespace
// needs a type to exist, so each holds an empty anchor.
namespace Il2CppSLZ.Marrow.VFX { internal static class NamespaceAnchor { } }
namespace Il2CppSLZ.Marrow.Utilities { internal static class NamespaceAnchor { } }
namespace Il2CppSLZ.Marrow.Pool { internal static class NamespaceAnchor { } }
namespace Il2CppSLZ.Marrow.Input { internal static class NamespaceAnchor { } }
namespace Il2CppSLZ.Marrow.Interaction { internal static class NamespaceAnchor { } }
