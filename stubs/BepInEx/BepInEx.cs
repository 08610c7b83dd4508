// Plain stand-in for BepInEx: only what the plugin and the host use.
namespace BepInEx { }
namespace BepInEx.Logging { }
namespace BepInEx.Configuration { }
