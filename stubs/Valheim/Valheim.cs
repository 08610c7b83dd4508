// Plain stand-in for Valheim's game classes: only what the plugin and the host use.
