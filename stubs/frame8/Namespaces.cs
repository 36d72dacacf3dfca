// Stand-in for the other frame8 namespaces the game imports (extensions, MonoBehaviours, MyScrollView,
// ScrollRectItemsAdapter.Util): it uses nothing from them, so each only needs to exist.
namespace frame8.Logic.Misc.Other.Extensions { internal static class NamespaceMarker { } }
namespace frame8.Logic.Misc.Visual.UI.MonoBehaviours { internal static class NamespaceMarker { } }
namespace frame8.Logic.Misc.Visual.UI.MyScrollView { internal static class NamespaceMarker { } }
namespace frame8.ScrollRectItemsAdapter.Util { internal static class NamespaceMarker { } }
