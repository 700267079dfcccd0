/*
 * Builds and updates a combat panel that shows the player's integrity bar, firewall segments,
 * power pips and a pulsing low or critical integrity warning. _Ready creates every child control
 * in code and hangs two damage overlays on the health bar and on the firewall segments, so Display
 * and DamageFeedback must only run after _Ready. Display remembers the last integrity, maximum and
 * firewall values, and a change in any of them stops the matching overlay. IsPlayerFirewallDamage
 * decides from the event history whether a firewall drop was an attack, and DamageFeedback uses
 * that answer to start an overlay.
 */
using System;
using Godot;

namespace CyberHacker.UI.Combat;

public partial class SystemVitals : VBoxContainer
{
    Label _integrity = null!;
    Label _firewall = null!;
    Label _power = null!;
    ProgressBar _health = null!;
    ColorRect _shield = null!;
    FirewallSegments _shieldSegments = null!;
    HFlowContainer _nodes = null!;
    Label _warning = null!;
    Tween? _pulse;
    Tween? _healthTween;
    bool _initialized;
    /// <summary>
    /// Values from the previous Display call, compared on the next call to decide which damage
    /// overlays to stop.
    /// </summary>
    int _lastIntegrity, _lastMaximum, _lastFirewall;
    public CyberHacker.Combat.IntegrityWarning WarningLevel { get; private set; }
    public PlayerMeterDamage FirewallDamage { get; private set; } = null!;
    public PlayerMeterDamage IntegrityDamage { get; private set; } = null!;

    public override void _Ready()
    {
        _integrity = Row("integrity", "INTEGRITY");
        _health = new ProgressBar { ShowPercentage = false, CustomMinimumSize = new Vector2(0, 8) }; AddChild(_health);
        _warning = new Label { Name = "IntegrityWarning", Visible = false }; _warning.AddThemeFontSizeOverride("font_size", 14); AddChild(_warning);
        _firewall = Row("firewall", "FIREWALL");
        _shield = new ColorRect { CustomMinimumSize = new Vector2(0, 5), TooltipText = "Firewall resets to your starting Firewall at each player-turn start. It has no maximum." }; AddChild(_shield);
        _shieldSegments = new FirewallSegments { CustomMinimumSize = new Vector2(0, 7), MouseFilter = Control.MouseFilterEnum.Ignore }; AddChild(_shieldSegments);
        // The segments report the value they are showing while they animate, so the firewall label
        // follows them rather than jumping.
        _shieldSegments.DisplayedValueChanged += v => _firewall.Text = $"FIREWALL {v}";
        _shield.Hide();
        _power = Row("power", "POWER"); _nodes = new HFlowContainer(); AddChild(_nodes);
        FirewallDamage = new PlayerMeterDamage { Name = "FirewallShatter" };
        _shieldSegments.AddChild(FirewallDamage);
        FirewallDamage.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        IntegrityDamage = new PlayerMeterDamage { Name = "IntegrityBurn" };
        _health.AddChild(IntegrityDamage);
        IntegrityDamage.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
    }

    /// <summary>
    /// Adds a horizontal row with a 24x24 icon loaded from Combat/Icons/&lt;icon&gt; followed by a
    /// label, and returns the label so its text can be rewritten later.
    /// </summary>
    Label Row(string icon, string name)
    {
        var row = new HBoxContainer(); AddChild(row);
        row.AddChild(new TextureRect { Texture = CombatArtwork.Load($"Combat/Icons/{icon}"), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(24, 24) });
        var label = new Label { Text = name }; label.AddThemeFontSizeOverride("font_size", 16); row.AddChild(label); return label;
    }

    public void Display(int integrity, int maximum, int firewall, int power, int maxPower, bool damage = false)
    {
        // A changed value stops the overlay, so a burn started for an earlier hit does not keep
        // playing over new numbers.
        if (integrity != _lastIntegrity || maximum != _lastMaximum) IntegrityDamage.Stop();
        if (firewall != _lastFirewall || maximum != _lastMaximum) FirewallDamage.Stop();
        _lastIntegrity = integrity; _lastMaximum = maximum; _lastFirewall = firewall;
        // MaxValue is at least 1, so a maximum of 0 still gives a usable bar. Any running health
        // tween is killed first so two tweens never write the bar at once.
        _integrity.Text = $"INTEGRITY {integrity}/{maximum}"; _health.MaxValue = Math.Max(1, maximum); _healthTween?.Kill();
        // The first call and damage updates set the value at once. Other changes slide, so going
        // from 40 to 55 takes 0.35 seconds while the label shows the rounded in-between value.
        if (_initialized && !damage && _health.Value != integrity)
        {
            double from = _health.Value;
            _healthTween = CreateTween();
            _healthTween.TweenMethod(Callable.From<double>(v =>
            {
                _health.Value = v; _integrity.Text = $"INTEGRITY {Math.Round(v)}/{maximum}";
            }), from, (double)integrity, .35);
        }
        else _health.Value = integrity;
        _initialized = true;
        var level = CyberHacker.Combat.CombatFeedback.Warning(integrity, maximum);
        // The pulse is rebuilt only when the level changes, so repeated calls at the same level
        // leave the running loop alone.
        if (level != WarningLevel)
        {
            WarningLevel = level; _pulse?.Kill(); _health.Modulate = Colors.White; _warning.Modulate = Colors.White;
            _warning.Visible = level != CyberHacker.Combat.IntegrityWarning.None;
            _warning.Text = level == CyberHacker.Combat.IntegrityWarning.Critical ? "● CRITICAL INTEGRITY" : "● LOW INTEGRITY";
            if (level != CyberHacker.Combat.IntegrityWarning.None)
            {
                bool critical = level == CyberHacker.Combat.IntegrityWarning.Critical;
                var color = new Color(critical ? "#ff785b" : "#ffc775"); _warning.AddThemeColorOverride("font_color", color); _health.Modulate = color;
                double duration = critical ? .55 : 1.2;
                // SetLoops with no count repeats forever. Each cycle fades alpha down and then
                // back to 1: critical goes to 0.55 over 0.55 seconds, and low goes to 0.75 on the
                // label and 0.8 on the bar over 1.2 seconds.
                _pulse = CreateTween().SetLoops().SetTrans(Tween.TransitionType.Sine);
                _pulse.TweenProperty(_warning, "modulate:a", critical ? .55f : .75f, duration);
                _pulse.Parallel().TweenProperty(_health, "modulate:a", critical ? .55f : .8f, duration);
                _pulse.TweenProperty(_warning, "modulate:a", 1f, duration); _pulse.Parallel().TweenProperty(_health, "modulate:a", 1f, duration);
            }
        }
        _firewall.Text = $"FIREWALL {firewall}"; _shieldSegments.Display(firewall, !damage);
        _shield.Color = firewall > 0 ? new Color(.15f, .8f, 1, 1) : new Color(.08f, .2f, .25f, 1);
        _power.Text = $"POWER {power}/{maxPower}";
        // The pips are rebuilt on every call. RemoveChild takes each old pip out right away, while
        // QueueFree only frees it later.
        foreach (var child in _nodes.GetChildren(false)) { _nodes.RemoveChild(child); child.QueueFree(); }
        // The count is the larger of power and maxPower, so power 4 with maxPower 3 draws four lit
        // pips.
        for (int i = 0; i < Math.Max(power, maxPower); i++)
            _nodes.AddChild(new ColorRect { CustomMinimumSize = new Vector2(13, 7), Color = i < power ? new Color(.30f, 1, .9f, 1) : new Color(.1f, .23f, .27f, 1) });
    }
    public void StopDamageFeedback() { FirewallDamage?.Stop(); IntegrityDamage?.Stop(); }
    /// <summary>
    /// Only a player firewall decrease counts. The search walks back to the nearest deciding event:
    /// an enemy Attack action or a COUNTERATTACK passive gives true, while a program, loot, phase
    /// change or effect resolution gives false. Any other event kind is skipped.
    /// </summary>
    public static bool IsPlayerFirewallDamage(System.Collections.Generic.IReadOnlyList<CyberHacker.Combat.BattleEvent> events, int index)
    {
        var e = events[index];
        if (e.Kind != CyberHacker.Combat.BattleEventKind.FirewallChanged || e.EnemyId.HasValue || e.After >= e.Before) return false;
        for (int i = index - 1; i >= 0; i--)
        {
            var previous = events[i];
            if (previous.Kind == CyberHacker.Combat.BattleEventKind.EnemyAction) return previous.ActionType == CyberHacker.Combat.BattleEngine.EnemyActionType.Attack;
            if (previous.Kind == CyberHacker.Combat.BattleEventKind.HostilePassive) return previous.Detail?.StartsWith("COUNTERATTACK ", System.StringComparison.Ordinal) == true;
            if (previous.Kind is CyberHacker.Combat.BattleEventKind.ProgramExecuted or CyberHacker.Combat.BattleEventKind.LootUsed or CyberHacker.Combat.BattleEventKind.PhaseChanged or CyberHacker.Combat.BattleEventKind.EffectResolution) return false;
        }
        return false;
    }
    public void DamageFeedback(CyberHacker.Combat.BattleEvent e, bool firewallDamage, float delay = 0) {
        // Enemy events and changes that did not lower the value are ignored.
        if (e.EnemyId.HasValue || e.After >= e.Before) return;
        if (e.Kind == CyberHacker.Combat.BattleEventKind.Damage)
        {
            // When integrity drops to 0 or below, both overlays are stopped and no burn is shown.
            if (e.After <= 0) { StopDamageFeedback(); return; }
            // The background style's content margins shrink the overlay to the bar's inner area,
            // and Max keeps the area at least 1x1.
            var style = _health.GetThemeStylebox("background");
            var padTL = new Vector2(style.GetContentMargin(Side.Left), style.GetContentMargin(Side.Top));
            var padBR = new Vector2(style.GetContentMargin(Side.Right), style.GetContentMargin(Side.Bottom));
            // The maximum comes from the latest Display call, so Display should already have run
            // with the current maximum.
            IntegrityDamage.Begin(false, e.Before, e.After, _lastMaximum, new Rect2(padTL, (_health.Size - padTL - padBR).Max(Vector2.One)), delay);
        }
        else if (e.Kind == CyberHacker.Combat.BattleEventKind.FirewallChanged && firewallDamage)
            FirewallDamage.Begin(true, e.Before, e.After, 0, new Rect2(Vector2.Zero, _shieldSegments.Size));
    }
}
