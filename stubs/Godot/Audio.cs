// Stands in for the Godot engine (GodotSharp 4.4.1): audio buses keep their settings, and nothing sounds.
namespace Godot;

public static class AudioServer
{
    private sealed class Bus { public string Name = ""; public float VolumeDb; public bool Mute; public string Send = ""; }
    private static readonly List<Bus> Buses = new() { new() { Name = "Master" } };

    public static int BusCount => Buses.Count;
    public static int GetBusIndex(StringName busName) => Buses.FindIndex(bus => bus.Name == busName.ToString());
    public static void AddBus(int atPosition = -1) => Buses.Insert(atPosition < 0 ? Buses.Count : atPosition, new() { Name = "New Bus" });
    public static void SetBusName(int busIdx, string name) => Buses[busIdx].Name = name;
    public static void SetBusSend(int busIdx, StringName send) => Buses[busIdx].Send = send.ToString();
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx].VolumeDb = volumeDb;
    public static float GetBusVolumeDb(int busIdx) => Buses[busIdx].VolumeDb;
    public static void SetBusMute(int busIdx, bool enable) => Buses[busIdx].Mute = enable;
    public static bool IsBusMute(int busIdx) => Buses[busIdx].Mute;
}

public class AudioStream : Resource
{
    /// <summary>
    /// Always 0 here, where Godot gives the stream's length in seconds.
    /// </summary>
    public double GetLength() => 0;
}

public class AudioStreamWav : AudioStream
{
    public enum LoopModeEnum : long { Disabled, Forward, PingPong, Backward }
    public LoopModeEnum LoopMode { get; set; }
    public int LoopBegin { get; set; }
    public int LoopEnd { get; set; }
    public int MixRate { get; set; } = 44100;
}

public class AudioStreamPlayer : Node
{
    public AudioStream? Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public bool Playing { get; set; }
    /// <summary>
    /// Does nothing and leaves Playing false, unlike Godot, where playback starts and Playing turns
    /// true.
    /// </summary>
    public void Play(float fromPosition = 0) { }
    public void Stop() { }
}
