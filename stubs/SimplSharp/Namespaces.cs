// Stand-in for the control processor's SDK: the namespaces that src/ only imports. A namespace is
// seen from another assembly only through a type in it, so each holds one internal, empty class.
namespace Crestron.SimplSharp.CrestronSockets { internal static class Imported { } }
namespace Crestron.SimplSharp.CrestronXml { internal static class Imported { } }
namespace Crestron.SimplSharp.CrestronThread { internal static class Imported { } }
namespace Crestron.SimplSharpPro { internal static class Imported { } }
namespace Crestron.SimplSharpPro.CrestronThread { internal static class Imported { } }
namespace Crestron.SimplSharpPro.Diagnostics { internal static class Imported { } }
namespace Crestron.SimplSharpPro.DeviceSupport { internal static class Imported { } }
namespace Crestron.SimplSharpPro.EthernetCommunication { internal static class Imported { } }
