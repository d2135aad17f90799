// Stand-in for nopCommerce namespaces the plug-in imports without using a type of theirs: one marker each, so the imports bind.
namespace Nop.Core.Domain.Tax { internal static class NamespaceMarker { } }
namespace Nop.Services { internal static class NamespaceMarker { } }
namespace Nop.Services.Affiliates { internal static class NamespaceMarker { } }
namespace Nop.Services.Discounts { internal static class NamespaceMarker { } }
namespace Nop.Services.Helpers { internal static class NamespaceMarker { } }
namespace Nop.Services.Shipping { internal static class NamespaceMarker { } }
namespace Nop.Web.Framework.Extensions { internal static class NamespaceMarker { } }
namespace Nop.Web.Framework.Models.Extensions { internal static class NamespaceMarker { } }
namespace Nop.Web.Infrastructure { internal static class NamespaceMarker { } }
