// Stands in for the CommunityToolkit.Maui namespaces that the app only names in a `using`
// (.Core, .Alerts, .Views, .Extensions) and uses nothing from; each must exist for the `using` to compile.
namespace CommunityToolkit.Maui.Core { internal static class NamespaceAnchor { } }
namespace CommunityToolkit.Maui.Alerts { internal static class NamespaceAnchor { } }
namespace CommunityToolkit.Maui.Views { internal static class NamespaceAnchor { } }
namespace CommunityToolkit.Maui.Extensions { internal static class NamespaceAnchor { } }
