/*
 * Builds the system settings dialog's controls and wires them to the WindowModeController
 * autoload. User input flows one way into the controller's setters. The controller's Changed event
 * flows back through Refresh, which uses the NoSignal setters so mirroring state never re-fires
 * the input handlers. Open refreshes before presenting, and closing the dialog calls the
 * controller's Flush.
 */
using Godot;

namespace CyberHacker.UI;

public partial class SettingsDialog : StandardDialog
{
    WindowModeController _settings = null!;
    /// <summary>
    /// Both are created as SharedButton, and Refresh relies on that when it casts them to call
    /// SetKind.
    /// </summary>
    Button _fullscreen = null!, _windowed = null!;
    HSlider _volume = null!;
    CheckButton _mute = null!;
    CheckButton _statistics = null!;
    Label _volumeLabel = null!;
    public override void _Ready()
    {
        base._Ready(); UseCustomContent = true;
        _settings = GetNode<WindowModeController>("/root/WindowModeController");

        var buttons = new HBoxContainer(); CustomContent.AddChild(buttons);
        _fullscreen = new SharedButton { Name="Fullscreen", Text="FULLSCREEN", ToggleMode=true };
        _windowed = new SharedButton { Name="Windowed", Text="WINDOWED", ToggleMode=true };
        buttons.AddChild(_fullscreen); buttons.AddChild(_windowed);
        // Both buttons are toggles, but Refresh resets their pressed state from the controller, so
        // the pair behaves like a radio group.
        _fullscreen.Pressed += () => _settings.SetDisplayMode(true);
        _windowed.Pressed += () => _settings.SetDisplayMode(false);

        _volumeLabel = new Label(); CustomContent.AddChild(_volumeLabel);
        _volume = new HSlider { Name="Volume", MinValue=0, MaxValue=100, Step=1, CustomMinimumSize=new Vector2(0,36), FocusMode=FocusModeEnum.All }; CustomContent.AddChild(_volume);
        // The slider runs 0–100 in steps of 1, so the int cast drops nothing.
        _volume.ValueChanged += v => _settings.SetVolume((int)v);
        _mute = new CheckButton { Name="Mute", Text="MUTE", FocusMode=FocusModeEnum.All }; CustomContent.AddChild(_mute);
        _mute.Toggled += v => _settings.SetMuted(v);
        CustomContent.AddChild(new Label { Text="Alt+Enter: toggle display mode     Escape: close", Modulate=new Color("99bac5") });
        _statistics = new CheckButton { Name="ShareGameplayStatistics", Text="Share gameplay statistics", FocusMode=FocusModeEnum.All };
        CustomContent.AddChild(_statistics);
        _statistics.Toggled += _settings.SetShareGameplayStatistics;
        CustomContent.AddChild(new Label { Text="Share basic playtime, game version, subnet progress and run results.\n"
            + "A random installation ID links sessions. No names, email addresses\n"
            + "or precise locations are collected. Turn off to clear queued reports.",
            AutowrapMode=TextServer.AutowrapMode.WordSmart, CustomMinimumSize=new Vector2(0,72), Modulate=new Color("99bac5") });

        // The handlers are subscribed before the first Refresh so later controller changes keep
        // the controls in sync; _ExitTree removes both.
        _settings.Changed += Refresh; Closed += _settings.Flush; Refresh();
        Control[] controls = [PrimaryAction, _fullscreen, _windowed, _volume, _mute, _statistics];
        // Builds a focus ring that wraps around. With 6 controls, index 0's previous is (0+6-1)%6
        // = 5 (_statistics), and index 5's next is 0 (PrimaryAction). Adding Length keeps the
        // modulo operand non-negative.
        for (int i=0;i<controls.Length;i++) { controls[i].FocusNext = controls[(i+1)%controls.Length].GetPath(); controls[i].FocusPrevious=controls[(i+controls.Length-1)%controls.Length].GetPath(); }
    }
    void Refresh()
    {
        ((SharedButton)_fullscreen).SetKind(_settings.Fullscreen ? SharedButtonKind.Success : SharedButtonKind.Secondary);
        ((SharedButton)_windowed).SetKind(_settings.Fullscreen ? SharedButtonKind.Secondary : SharedButtonKind.Success);
        // The NoSignal setters keep Pressed, Toggled and ValueChanged from firing back into the
        // controller while it is being mirrored.
        _fullscreen.SetPressedNoSignal(_settings.Fullscreen); _windowed.SetPressedNoSignal(!_settings.Fullscreen);
        _volume.SetValueNoSignal(_settings.Settings.Volume); _mute.SetPressedNoSignal(_settings.Settings.Muted);
        _volumeLabel.Text = $"SOUND VOLUME: {_settings.Settings.Volume}%";
        _statistics.SetPressedNoSignal(_settings.ShareGameplayStatistics);
    }
    public void Open()
    {
        // Refreshes first so the dialog shows the current controller state even if it changed
        // while closed.
        Refresh();
        Present(DialogVariant.Information, "SYSTEM SETTINGS", "", "", "CLOSE", null, () => true, null);
    }
    /// <summary>
    /// The controller is an autoload that outlives this dialog, so both subscriptions are removed
    /// here.
    /// </summary>
    public override void _ExitTree() { _settings.Changed -= Refresh; Closed -= _settings.Flush; base._ExitTree(); }
}
