/*
 * Shows a wrapping row of combat status badges. StatusRibbon groups the incoming statuses by type,
 * scope and enemy id, and keys each group by its first status's Id. It removes badges whose key is
 * gone, adds badges for new keys, and has each badge render its whole group. StatusBadge builds
 * its icon, label and info button in _Ready, so its display methods rely on it having entered the
 * tree first. The ribbon's ShowInfo is copied to each new badge before AddChild, so the badge's
 * _Ready already sees it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Combat;
using Godot;

namespace CyberHacker.UI.Combat;

public partial class StatusRibbon : HFlowContainer
{
    /// <summary>
    /// Keys are the Id of each group's first status, so a group whose first status changes gets a
    /// new badge.
    /// </summary>
    readonly Dictionary<Guid, StatusBadge> _badges = new();
    public bool ShowInfo { get; set; } = true;

    public override void _Ready()
    {
        AddThemeConstantOverride("h_separation", 4);
        AddThemeConstantOverride("v_separation", 2);
    }

    /// <summary>
    /// Returns the file stem of the readable status icon. A null result means no icon, and Display
    /// then shifts the label left.
    /// </summary>
    public static string Icon(string type) => type switch
    {
        "Overclocked" or "Strengthen" or "Strengthened" => "strengthened",
        "Weakened" => "weakened",
        "Paralyzed" => "paralysed",
        "Vulnerable" => "vulnerable",
        "Confuse" => "confused",
        "DamageSpread" => "segmented",
        "Taunt" => "taunt",
        "DamageOverTime" => "infection",
        "IgnoreShields" => "bypassed",
        _ => null,
    };

    public void Display(IEnumerable<StatusView> statuses, BattlePhase phase)
    {
        // For example, two statuses with the same type, scope and enemy id form one group and
        // share one badge that shows " ×2".
        var groups = statuses.GroupBy(s => (s.Type, s.Scope, s.EnemyId))
            .Select(g => g.ToArray()).ToArray();
        var keys = groups.Select(g => g[0].Id).ToHashSet();
        // The keys are copied with ToArray first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var stale in _badges.Keys.Where(k => !keys.Contains(k)).ToArray())
        {
            var badge = _badges[stale];
            // RemoveChild takes the badge out of the flow layout at once, while QueueFree only
            // frees it later in the frame.
            RemoveChild(badge);
            badge.QueueFree();
            _badges.Remove(stale);
        }
        foreach (var group in groups)
        {
            var status = group[0];
            if (!_badges.TryGetValue(status.Id, out var badge))
            {
                // ShowInfo is set before AddChild so that _Ready decides whether to parent the
                // info button.
                badge = new StatusBadge { ShowInfo = ShowInfo };
                AddChild(badge);
                _badges.Add(status.Id, badge);
            }
            badge.DisplayGroup(group, phase);
            badge.Info.Visible = ShowInfo;
            // In compact mode the badge takes no mouse input, hides its details and uses a
            // narrower 58×30 minimum size.
            if (!ShowInfo)
            {
                badge.Info.HideDetails();
                badge.MouseFilter = MouseFilterEnum.Ignore;
                badge.CustomMinimumSize = new Vector2(58f, 30f);
            }
        }
        // The ribbon hides itself when there are no statuses.
        Visible = groups.Length > 0;
    }
}

public partial class StatusBadge : Control
{
    TextureRect _icon;
    Label _text;
    public bool ShowInfo { get; set; } = true;
    public ProgramInfoButton Info { get; private set; }
    public Guid StatusId { get; private set; }
    string _type;

    public override void _Ready()
    {
        FocusMode = FocusModeEnum.None;
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(96f, 30f);
        _icon = new TextureRect
        {
            Position = new Vector2(0f, 1f), Size = new Vector2(28f, 28f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
            TextureFilter = TextureFilterEnum.LinearWithMipmaps,
        };
        AddChild(_icon);
        _text = new Label
        {
            Position = new Vector2(32f, 0f), Size = new Vector2(64f, 30f),
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _text.AddThemeFontSizeOverride("font_size", 9);
        AddChild(_text);
        // Info is always created but is only parented when ShowInfo is true. Otherwise it stays
        // unparented and hidden, which is why _ExitTree frees it.
        Info = new ProgramInfoButton { Name = "Info", Card = this, Position = new Vector2(60f, 5f), Size = new Vector2(20f, 20f) };
        if (ShowInfo) AddChild(Info);
        else Info.Hide();
        CustomMinimumSize = new Vector2(80f, 30f);
        FocusEntered += QueueRedraw;
        FocusExited += QueueRedraw;
    }

    public override void _ExitTree()
    {
        if (!ShowInfo && GodotObject.IsInstanceValid(Info)) Info.Free();
    }

    /// <summary>
    /// With right set, the icon moves to x 14 and the label to x 0. Otherwise the default left
    /// layout is restored.
    /// </summary>
    internal void AlignColumn(bool right)
    {
        _icon.Position = new Vector2(right ? 14f : 0f, 1f);
        _text.Position = new Vector2(right ? 0f : 32f, 0f);
    }

    public void Display(StatusView status, BattlePhase phase)
    {
        StatusId = status.Id;
        // The texture and label layout are only redone when the type changes, so repeated
        // refreshes skip the load.
        if (_type != status.Type)
        {
            _type = status.Type;
            var icon = StatusRibbon.Icon(status.Type);
            _icon.Visible = icon != null;
            if (status.Type == "PatientZero")
            {
                _icon.Visible = true;
                _icon.Texture = CombatArtwork.Load("Combat/Icons/patient_zero");
            }
            else if (icon != null)
                _icon.Texture = GD.Load<Texture2D>($"res://Assets/Images/Combat/Status/Readable/{icon}.png");
            // The label starts at x 0 only when there is no icon and the type is neither
            // PatientZero nor Confuse.
            _text.Position = new Vector2(icon == null && status.Type is not ("PatientZero" or "Confuse") ? 0f : 32f, 0f);
            _text.Size = new Vector2(icon == null ? 96f : 64f, 30f);
        }
        var name = StatusText.Name(status.Type);
        string delta = status.Type switch
        {
            "Strengthen" or "Strengthened" => "×2 OUT",
            "Weakened" => "½ OUT",
            "DamageOverTime" => $"{status.Damage} DMG ×{status.Turns}",
            "Paralyzed" => "SKIP",
            "Vulnerable" => "×2 IN",
            _ => "",
        };
        // For example, a DamageOverTime status with Damage 3 and Turns 2 shows its name and then
        // "3 DMG ×2".
        _text.Text = name + (delta.Length > 0 ? "\n" + delta : "");
        Info.Details = StatusText.Describe(status, phase);
        TooltipText = "";
    }

    public void DisplayGroup(StatusView[] group, BattlePhase phase)
    {
        Display(group[0], phase);
        // This replaces Display's label. Types without an icon, other than the three listed, get
        // their name cut to at most 4 characters. Then " ×n" is added for groups larger than one,
        // so three Vulnerable statuses show just " ×3".
        _text.Text = (group[0].Type is not ("PatientZero" or "Confuse" or "DamageSpread") && StatusRibbon.Icon(group[0].Type) == null
            ? StatusText.Name(group[0].Type)[..Math.Min(4, StatusText.Name(group[0].Type).Length)] : "")
            + (group.Length > 1 ? $" ×{group.Length}" : "");
        _text.Size = new Vector2(ShowInfo ? 30f : 14f, 30f);
        // The info button lists every status in the group, with a blank line between each
        // description.
        Info.Details = string.Join("\n\n", group.Select(s => StatusText.Describe(s, phase)));
        TooltipText = "";
    }
}
