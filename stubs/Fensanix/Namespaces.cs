// Stand-in namespaces of the maker's framework (the code imports them; a namespace exists only with a type in it).
namespace Fensanix.Foundation.Core { internal static class NamespaceMarker { } }
namespace Fensanix.Foundation.Data.Common.BusinessObjects.Definitions { internal static class NamespaceMarker { } }
namespace Fensanix.Foundation.Data.Utilities { internal static class NamespaceMarker { } }
namespace Fensanix.Sbo.Logex.Data.DataObjects { internal static class NamespaceMarker { } }
