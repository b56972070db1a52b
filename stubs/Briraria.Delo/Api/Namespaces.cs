// Stand-in for the host document system's API (Briraria.Delo.*, Briraria.Delo96.Api.*), which can't be had
// here: namespaces that the engine and the activities import but take nothing from.
namespace Briraria.Delo96.Api.ApplicationSteps.DocStep { internal static class NamespaceMarker { } }
namespace Briraria.Delo96.Api.ApplicationSteps.ShareStep { internal static class NamespaceMarker { } }
namespace Briraria.Delo.CollectionExpressions { internal static class NamespaceMarker { } }
namespace Briraria.Delo.Api.Runtime { internal static class NamespaceMarker { } }
namespace Briraria.Delo.Fault { internal static class NamespaceMarker { } }
namespace Briraria.Delo.WF.Hierarchy { internal static class NamespaceMarker { } }
