// Stand-in: namespaces of the maker's framework that the sources import but take nothing from. src/ compiles
// this file, since an empty namespace exists only in the compilation that declares it.
namespace DCF.Interfaces { }
namespace Torritix.Client.Framework.Common.Annotations { }
namespace Torritix.CoreInfraTools.Extensions { }
namespace Torritix.TechHub.Analytics.ClientRequestHandler.Interfaces.Filtering { }
namespace Torritix.TechHub.Analytics.Sdk { }
namespace Torritix.TechHub.Common.Diagnostics { }
namespace Torritix.TechHub.Common.Utilities.Api { }
namespace Torritix.TechHub.Common.Validator { }
namespace Torritix.TechHub.Datatypes.Analytics { }
namespace Torritix.TechHub.Sdk.BaseClientSdk.ClientSdkPlugin { }
namespace Torritix.TechHub.Sdk.Common.PluginInterfaces { }
namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions { }
namespace Torritix.TechHub.Sdk.Common.Validator { }
namespace Torritix.TechHub.Sdk.Datatypes { }
