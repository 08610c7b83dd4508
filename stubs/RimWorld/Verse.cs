// Plain stand-in for RimWorld's Verse namespace: only what the mod and the host use.
namespace Verse { }
namespace Verse.AI { }
namespace Verse.Sound { }
namespace RimWorld { }
namespace RimWorld.Planet { }
