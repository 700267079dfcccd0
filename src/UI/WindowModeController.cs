/*
 * Loads display and audio settings from settings.json in Godot's user data folder when the node is
 * ready, then applies them to the window and to the sound-effect volume. Each setter updates
 * Settings, calls Dirty to restart a half-second save delay, and raises Changed. _Process counts
 * that delay down and saves through Flush, which also runs on exit. Alt+Enter arriving as window
 * input toggles fullscreen, and _Process also records fullscreen changes made outside
 * SetDisplayMode.
 */
using Godot;
using System;
using System.IO;
using CyberHacker.Audio;
using CyberHacker.Persistence;

namespace CyberHacker.UI;

public partial class WindowModeController : Node
{
    public SettingsStore Settings { get; private set; } = new();
    public event Action Changed;
    private bool _statisticsPromptShown;
    private string _path = "";
    private double _saveDelay;
    private bool _dirty;
    private bool _lastFullscreen;
    public bool ShareGameplayStatistics => Settings.ShareGameplayStatistics == true;

    public bool TryBeginStatisticsPrompt()
    {
        // Returns true at most once per run, and never after a choice has been stored.
        if (_statisticsPromptShown || Settings.ShareGameplayStatistics.HasValue) return false;
        _statisticsPromptShown = true;
        return true;
    }

    public void SetShareGameplayStatistics(bool enabled)
    {
        Settings.ShareGameplayStatistics = enabled;
        Dirty();
        Changed?.Invoke();
        // Saves at once instead of waiting for the delay in _Process.
        Flush();
    }

    public bool Fullscreen => GetWindow().Mode is Window.ModeEnum.Fullscreen or Window.ModeEnum.ExclusiveFullscreen;

    public override void _Ready()
    {
        // Keeps _Process saving and tracking fullscreen while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        _path = ProjectSettings.GlobalizePath("user://settings.json");
        Settings = SettingsStore.Load(_path);
        SetDisplayMode(Settings.Fullscreen);
        ApplyAudio();
        _lastFullscreen = Fullscreen;
        GetWindow().WindowInput += OnWindowInput;
    }

    public void SetDisplayMode(bool fullscreen)
    {
        var window = GetWindow();
        window.Mode = fullscreen ? Window.ModeEnum.Fullscreen : Window.ModeEnum.Windowed;
        if (!fullscreen && DisplayServer.GetName() != "headless")
        {
            var usable = DisplayServer.ScreenGetUsableRect(window.CurrentScreen);
            // Leaves a 32 by 64 margin, then scales 1280x720 down without ever enlarging it.
            // Example: a usable area of 672x424 gives 640x360 available, so fit is 0.5 and the
            // window becomes 640x360, centred.
            var available = (usable.Size - new Vector2I(32, 64)).Max(new Vector2I(1, 1));
            float fit = Math.Min(1f, Math.Min(available.X / 1280f, available.Y / 720f));
            window.Size = new Vector2I((int)(1280 * fit), (int)(720 * fit));
            window.Position = usable.Position + (usable.Size - window.Size) / 2;
        }
        // Stores the mode the window reports rather than the argument.
        Settings.Fullscreen = Fullscreen;
        _lastFullscreen = Fullscreen;
        Dirty();
        Changed?.Invoke();
    }
    public void SetVolume(int value) { Settings.Volume = Math.Clamp(value, 0, 100); ApplyAudio(); Dirty(); Changed?.Invoke(); }
    public void SetMuted(bool value) { Settings.Muted = value; ApplyAudio(); Dirty(); Changed?.Invoke(); }
    private void ApplyAudio() => AudioManager.For(this).SfxVolume = Settings.Muted ? 0.0f : Settings.Volume / 100f;
    private void Dirty() { _dirty = true; _saveDelay = 0.5; }
    public void Flush()
    {
        if (!_dirty) return;
        // Errors also clear the dirty flag, so _Process does not retry every frame until the next
        // change.
        try { Settings.Save(_path); _dirty = false; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { GD.PushWarning("Settings could not be saved: " + exception.Message); _dirty = false; }
    }
    public override void _Process(double delta)
    {
        // An empty path means _Ready has not run yet.
        if (_path.Length == 0) return;
        if (Fullscreen != _lastFullscreen)
        {
            _lastFullscreen = Fullscreen;
            Settings.Fullscreen = _lastFullscreen;
            Dirty(); Changed?.Invoke();
        }
        // Each Dirty call resets the delay, so a burst of changes is saved once.
        if (_dirty && (_saveDelay -= delta) <= 0) Flush();
    }
    public override void _ExitTree()
    {
        if (_path.Length == 0) return;
        GetWindow().WindowInput -= OnWindowInput;
        Flush();
    }

    private void OnWindowInput(InputEvent input)
    {
        if (input is not InputEventKey key || !key.AltPressed || key.Keycode is not (Key.Enter or Key.KpEnter)) return;
        GetWindow().SetInputAsHandled();
        if (key.Pressed && !key.Echo) SetDisplayMode(!Fullscreen);
        // Blanks the key and marks it released, so anything else reading this event sees no Enter
        // press.
        key.KeyLabel = key.PhysicalKeycode = key.Keycode = Key.None;
        key.Unicode = 0;
        key.Pressed = false;
    }
}
