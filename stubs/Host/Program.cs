// Stands in for the Godot engine: the start, as `godot --headless` runs it.
return CyberHacker.Host.Main.Run();
