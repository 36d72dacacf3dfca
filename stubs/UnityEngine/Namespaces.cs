// Stand-in for Unity namespaces the game only imports (a `using` line, nothing used from them): each exists, empty.
namespace UnityEngine.Networking { internal static class NamespaceMarker { } }
namespace UnityEngine.Rendering { internal static class NamespaceMarker { } }
namespace UnityEngine.Profiling { internal static class NamespaceMarker { } }
namespace UnityEngine.Assertions { internal static class NamespaceMarker { } }
namespace UnityEngine.UI.Extensions { internal static class NamespaceMarker { } }
