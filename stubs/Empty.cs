// Stand-in for the namespaces of three unused assets (Onegini, CnControls, UCNotificationsResources; not available here).
// src/ has `using` lines for them but calls nothing; C# only knows a namespace that holds a type, so each gets one.

namespace Onegini
{
    // Placeholder: makes the namespace exist for `using Onegini;`.
    internal static class NamespacePlaceholder { }
}

namespace CnControls
{
    // Placeholder: makes the namespace exist for `using CnControls;`.
    internal static class NamespacePlaceholder { }
}

namespace UCNotificationsResources
{
    // Placeholder: makes the namespace exist for `using UCNotificationsResources;`.
    internal static class NamespacePlaceholder { }
}
