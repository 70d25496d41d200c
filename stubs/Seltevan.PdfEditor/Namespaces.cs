// Replacement of the PDF SDK Seltevan.PdfEditor: the namespaces the app imports without using a type
// from them (Audit, Builders, DTOs.Internal) get a marker type each, and the SDK's licence entry point is
// a plain no-op stand-in (this replacement has no licence of its own).

namespace Seltevan.PdfEditor.Audit
{
    /// <summary>Marker: the namespace exists so the app's <c>using</c> binds.</summary>
    public static class AuditNamespace { }
}

namespace Seltevan.PdfEditor.Builders
{
    /// <summary>Marker: the namespace exists so the app's <c>using</c> binds.</summary>
    public static class BuildersNamespace { }
}

namespace Seltevan.PdfEditor.DTOs.Internal
{
    /// <summary>Marker: the namespace exists so the app's <c>using</c> binds.</summary>
    public static class InternalDtosNamespace { }
}

namespace Seltevan.PdfEditor.Licensing
{
    /// <summary>Stand-in for the SDK's licence setup: nothing to initialise here.</summary>
    public static class SeltevanLicense
    {
        public static void Initialize() { }
    }
}
