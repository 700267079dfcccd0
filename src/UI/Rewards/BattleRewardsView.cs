/*
 * Builds a fixed 1625×912 reward canvas once, scales it to the window, asks the session to prepare
 * the pending rewards, and then draws everything through Render. Render rebuilds the Loot and
 * Program zones from the current choice of each kind. Take, Skip and program-row clicks go through
 * Decide, which resolves the choice with the session, plays a sound and renders again. Continue
 * stays disabled until the rewards report resolved; pressing it then asks the session to continue
 * and changes to the session's continue scene.
 */
using CyberHacker.Game;
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.UI.Services;
using Godot;
using System;
using System.Linq;

namespace CyberHacker.UI.Rewards;

/// <summary>
/// Presents and permanently resolves the reward review after a cleared battle.
/// The reference canvas is 1625×912.
/// </summary>
public partial class BattleRewardsView : Control
{
    /// <summary>
    /// Every Rect2 below is in this design space; Fit scales the whole canvas rather than moving
    /// individual controls.
    /// </summary>
    public static readonly Vector2 DesignSize = new(1625, 912);
    private GameSession _session = null!;
    /// <summary>
    /// Null when the session has no active rewards; Render then shows a status line and leaves
    /// Continue disabled.
    /// </summary>
    private PendingBattleRewards? _rewards;
    private Control _canvas = null!;
    private Control _loot = null!;
    private Control _programs = null!;
    private Label _identity = null!, _role = null!, _credits = null!,
        _creditBreakdown = null!, _creditsCaption = null!, _status = null!;
    private TextureRect _creditsArt = null!;
    private SharedButton _continue = null!;
    /// <summary>
    /// Set once ContinueAfterRewards has succeeded, so a retry after a failed scene change does not
    /// call it again and Decide ignores later clicks.
    /// </summary>
    private bool _continued;

    public override void _Ready()
    {
        _session = GetNode<GameSession>("/root/GameSession");
        // Captured once; every later Render and Decide reads choices through this reference.
        _rewards = _session.State.ActiveRewards;
        _canvas = GetNode<Control>("%Modal");
        _canvas.Size = DesignSize;
        Art(_canvas, "Frame", "res://Assets/Images/Combat/breach_complete_frame.png",
            new(0, 0, 1625, 912));
        var heading = Text(_canvas, "Heading", "BREACH COMPLETE",
            new(380, 57, 865, 48), 40);
        heading.Modulate = new("a3fff0");
        heading.AddThemeFontOverride("font", new SystemFont
        {
            FontNames = UI.Combat.CombatTypography.HeadingFamilies,
            FontWeight = 600,
            FontStretch = 75
        });

        _role = Text(_canvas, "Role", "", new(385, 108, 855, 26), 21);
        _identity = Text(_canvas, "Title", "", new(380, 135, 865, 35), 26);
        // The identity line reuses the heading's condensed SystemFont instead of building a second
        // one.
        _identity.AddThemeFontOverride("font", heading.GetThemeFont("font"));

        Text(_canvas, "CreditsHeading", "CREDITS", new(65, 363, 355, 32), 25);
        _creditsArt = Art(_canvas, "CreditsStack",
            "res://Assets/Images/Combat/credits_stack.png",
            new(85, 395, 310, 202));
        // LayoutCredits later replaces the positions and sizes of these three labels, so only
        // their fonts and colours matter here.
        _credits = Text(_canvas, "Credits", "", new(70, 625, 350, 64), 54);
        _credits.Modulate = new("a3fff0");
        _creditsCaption = Text(_canvas, "CreditsCaption", "CREDITS",
            new(70, 692, 350, 30), 22);
        _creditBreakdown = Text(_canvas, "CreditBreakdown", "",
            new(60, 728, 370, 24), 19);

        // Both zones are emptied and refilled on every Render.
        _loot = Zone("LootZone", new(492, 360, 292, 397));
        _programs = Zone("ProgramZone", new(850, 360, 712, 397));
        _status = Text(_canvas, "Status", "", new(405, 213, 815, 65), 21);
        _status.Modulate = new("ffce9d");
        _continue = Button(_canvas, "Continue", "CONTINUE TO SUBNET",
            new(560, 827, 505, 48));
        _continue.Pressed += Continue;
        // Fit runs now for the current size and again on each resize.
        Resized += Fit;
        Fit();

        // A failed preparation is shown as a status message but does not stop Render, so the
        // review can still be skipped.
        try
        {
            if (_rewards != null)
            {
                _session.PrepareRewards(_rewards.BattleId);
            }
        }
        catch (InvalidOperationException ex)
        {
            _status.Text = ex.Message + " You may skip this reward.";
        }

        Render();
    }
    public override void _ExitTree()
    {
        // Detach the handlers attached in _Ready.
        Resized -= Fit; _continue.Pressed -= Continue;
    }

    /// <summary>Scale the completed review inside the available window.</summary>
    private void Fit()
    {
        // The smaller axis ratio keeps the aspect, with 32 and 24 px of margin. For example, a
        // 1657×936 window gives a scale of 1 and a position of (16, 12).
        var scale = Mathf.Min((Size.X - 32) / DesignSize.X,
            (Size.Y - 24) / DesignSize.Y);
        // The 0.1 floor keeps the scale positive when the window is smaller than the margins.
        _canvas.Scale = Vector2.One * Mathf.Max(.1f, scale);
        // Scale is uniform, so X alone sizes the centred canvas.
        _canvas.Position = (Size - DesignSize * _canvas.Scale.X) / 2;
    }
    private Control Zone(string name, Rect2 rect)
    {
        var zone = new Control { Name = name, Position = rect.Position, Size = rect.Size };
        _canvas.AddChild(zone);
        return zone;
    }

    /// <summary>
    /// Creates a centred, word-wrapping label that ignores the mouse. It is sized after it is added
    /// to its parent, and its font size is set through a theme override.
    /// </summary>
    internal static Label Text(Control parent, string name, string text, Rect2 rect,
        int font = 21)
    {
        var label = new Label
        {
            Name = name, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore
        };
        label.AddThemeFontSizeOverride("font_size", font); parent.AddChild(label);
        label.Position = rect.Position; label.Size = rect.Size; label.Text = text; return label;
    }

    /// <summary>
    /// Loot is a narrow text panel, not the program chip's wide window. Its copy
    /// can therefore exceed the fixed box, shifting Benefits onward and allowing
    /// Drawbacks to collide with the action row. Shrink only when its own measured
    /// height is too tall; ordinary text keeps the authored size.
    /// </summary>
    private static Label FittedLootText(Control parent, string name, string text,
        Rect2 rect, int font)
    {
        var label = Text(parent, name, text, rect, font);
        // GetMinimumSize is called for its side effect so the line count reflects the current text
        // and font. For example, 4 lines of height 24 with spacing 2 give 4×24 + 3×2 = 102.
        float Height()
        {
            label.GetMinimumSize();
            var lines = label.GetLineCount();
            var spacing = Math.Max(0, lines - 1) *
                label.GetThemeConstant("line_spacing");
            return lines * label.GetLineHeight() + spacing;
        }
        // Shrinks one point at a time and stops at 16 even if the text still overflows. For
        // example, pending Benefits must fit in 70 px.
        while (font > 16 && Height() > rect.Size.Y)
        {
            label.AddThemeFontSizeOverride("font_size", --font);
            // Resizing the label can recalculate its minimum height, so keep
            // measurement and placement independent.
            label.Size = rect.Size;
        }
        // Also sets the size when the loop never ran.
        label.Size = rect.Size;
        return label;
    }

    internal static TextureRect Art(Control parent, string name, string path,
        Rect2 rect) => Art(parent, name, GD.Load<Texture2D>(path), rect);

    internal static TextureRect Art(Control parent, string name, Texture2D texture,
        Rect2 rect)
    {
        // With IgnoreSize, the rect alone sets the size and the texture keeps its aspect inside
        // it. The two CombatArtwork calls that follow are applied after the nearest filter set
        // here.
        var art = new TextureRect
        {
            Name = name, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            Texture = texture, Position = rect.Position, Size = rect.Size,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = MouseFilterEnum.Ignore
        };
        UI.Combat.CombatArtwork.ApplyLootMipmapFilter(art);
        UI.Combat.CombatArtwork.ApplyProgramFilter(art);
        parent.AddChild(art); return art;
    }
    /// <summary>
    /// All six stylebox states get the same padding, and the minimum size is zeroed so the button
    /// accepts the rect's smaller size after it joins the tree.
    /// </summary>
    internal static SharedButton Button(Control parent, string name, string text,
        Rect2 rect, SharedButtonKind kind = SharedButtonKind.Primary)
    {
        var button = new SharedButton
        {
            Name = name, Text = text, Compact = true, Kind = kind, Position = rect.Position
        };
        parent.AddChild(button);
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" })
        {
            button.AddThemeStyleboxOverride(state, SharedArtwork.Padding(12, 6));
        }
        button.AddThemeFontSizeOverride("font_size", 21);
        button.CustomMinimumSize = Vector2.Zero;
        button.Size = rect.Size;
        return button;
    }

    /// <summary>Show credits, Loot, Programs, and their independent next choice.</summary>
    private void Render()
    {
        // Children are detached before QueueFree so that newly added nodes such as "Heading" keep
        // their names, and GetNode("Heading") below finds the new label rather than one awaiting
        // deletion.
        foreach (var zone in new[] { _loot, _programs })
        {
            foreach (Node child in zone.GetChildren(false))
            {
                zone.RemoveChild(child); child.QueueFree();
            }
        }
        // Continue is enabled only when a reward set exists and reports resolved.
        _continue.Disabled = _rewards is not { IsResolved: true };
        if (_rewards == null)
        {
            _status.Text = "No pending reward review."; return;
        }
        // Single throws unless exactly one server has the cleared id.
        var cleared = _session.State.Servers.Single(s => s.Id == _rewards.ServerId);
        // The backdrop is added only outside CombatView and only once. It is moved to index 0 so
        // it draws behind the canvas.
        if (GetParent() is not UI.Combat.CombatView && GetNodeOrNull<TextureRect>("RewardBackdrop") == null)
        {
            var backdrop = new TextureRect
            {
                Name = "RewardBackdrop",
                Texture = UI.Combat.CombatArtwork.Background(cleared.Environment),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = MouseFilterEnum.Ignore
            };
            AddChild(backdrop);
            MoveChild(backdrop, 0);
            backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        }
        _role.Text = cleared.DisplayRole;
        // The :00 format pads the subnet, so subnet 3 shows as "03". A blank identity name falls
        // back to the definition name below.
        _identity.Text = $"SUBNET {_session.State.CurrentSubnet:00} / {cleared.IdentityName}";
        if (string.IsNullOrWhiteSpace(cleared.IdentityName))
        {
            _identity.Text = $"SUBNET {_session.State.CurrentSubnet:00} / {cleared.Definition.Name}";
        }
        // Checked, so an overflowing sum throws instead of wrapping; Render has no handler for
        // that.
        var total = checked(_rewards.Credits + _rewards.StolenCredits);
        // A zero total shows a dash and dims the stack art to 22% alpha.
        _credits.Text = total == 0 ? "—" : total.ToString();
        _creditsArt.Modulate = total == 0
            ? new Color(1, 1, 1, .22f) : Colors.White;
        // For example, 40 + 15 gives "40 BREACH + 15 STOLEN". A zero total gives "NO CREDITS
        // RECOVERED", and credits with nothing stolen give an empty line.
        _creditBreakdown.Text = _rewards.StolenCredits > 0
            ? $"{_rewards.Credits} BREACH + {_rewards.StolenCredits} STOLEN"
            : total == 0 ? "NO CREDITS RECOVERED" : "";
        LayoutCredits();
        Text(_loot, "Heading", "LOOT", new(0, 0, 292, 32), 25).Modulate = new("ffd092");
        Text(_programs, "Heading", "PROGRAM CHIP", new(0, 0, 712, 32), 25);
        var loot = CurrentChoice(OptionalRewardKind.Loot);
        var program = CurrentChoice(OptionalRewardKind.Program);
        // Each tuple holds the zone, its current choice, its kind and its heading text. With
        // several choices of one kind the heading shows a position, so the second of three reads
        // "LOOT 2 / 3". CurrentChoice is non-null whenever there is more than one choice, so the
        // index is found.
        foreach (var zone in new[] { (_loot, loot, OptionalRewardKind.Loot, "LOOT"),
            (_programs, program, OptionalRewardKind.Program, "PROGRAM CHIP") })
        {
            var choices = _rewards.Choices.Where(c => c.Kind == zone.Item3).ToArray();
            if (choices.Length > 1)
            {
                zone.Item1.GetNode<Label>("Heading").Text =
                    $"{zone.Item4} {Array.IndexOf(choices, zone.Item2) + 1} / {choices.Length}";
            }
        }

        if (loot == null) Empty(_loot, 292, "NO LOOT RECOVERED"); else RenderLoot(loot);
        if (program == null) Empty(_programs, 712, "NO PROGRAM CHIP RECOVERED"); else RenderPrograms(program);
        // The status line is hidden whenever it has no text.
        _status.Visible = _status.Text.Length > 0;
        // For a Mainframe, the label reads COMPLETE RUN only on the last subnet.
        _continue.Text = cleared.Definition.Kind switch
        {
            ServerKind.Mainframe => _session.State.CurrentSubnet == SubnetGenerator.TotalSubnets
                ? "COMPLETE RUN" : "CONTINUE TO NEXT SUBNET",
            ServerKind.Store => "ENTER STORE",
            ServerKind.CodeSmith => "ENTER CODE SMITH",
            _ => "CONTINUE TO SUBNET"
        };
    }

    /// <summary>Center reward amounts and captions as one stack within the import art.</summary>
    private void LayoutCredits()
    {
        var labels = new[] { _credits, _creditsCaption, _creditBreakdown };
        foreach (var label in labels)
        {
            // With wrapping off, each minimum height is one line, and the width check below
            // measures a single line.
            label.AutowrapMode = TextServer.AutowrapMode.Off;
        }
        // The breakdown line is allocated 24 px. Fit it before measuring the
        // stack so arbitrary theme metrics can never draw beyond the art panel.
        var breakdownSize = 19;
        _creditBreakdown.AddThemeFontSizeOverride("font_size", breakdownSize);
        // The breakdown shrinks until it fits the 370 px width, but never below size 14.
        while (breakdownSize > 14 && _creditBreakdown.GetThemeFont("font").GetStringSize(
            _creditBreakdown.Text, HorizontalAlignment.Left, -1, breakdownSize).X > 370)
        {
            _creditBreakdown.AddThemeFontSizeOverride("font_size", --breakdownSize);
        }
        var heights = labels.Select(label => label.GetMinimumSize().Y).ToArray();
        var stackHeight = heights.Sum() + 10;
        // The stack is centred in a 150 px band from y 598, and the extra 10 covers the two 5 px
        // gaps. For heights 64, 30 and 24, the stack is 128, so the labels start at 609, 678 and
        // 713. A stack taller than 150 starts at 598 and extends downward.
        var y = 598 + Math.Max(0, (150 - stackHeight) / 2);
        for (var i = 0; i < labels.Length; i++)
        {
            // The breakdown, at index 2, gets the wider 60/370 slot that its width check assumed.
            labels[i].Position = new Vector2(i == 2 ? 60 : 70, y);
            labels[i].Size = new Vector2(i == 2 ? 370 : 350, heights[i]);
            y += heights[i] + 5;
        }
    }

    /// <summary>Resume at the first unresolved choice, else review the resolved pair.</summary>
    private RewardChoice? CurrentChoice(OptionalRewardKind kind)
    {
        // Returns null when the kind has no choices. With Taken, Pending and Pending it returns
        // the second choice; with all resolved it returns the last.
        var choices = _rewards!.Choices.Where(c => c.Kind == kind).ToArray();
        return choices.FirstOrDefault(c => c.Decision == RewardDecision.Pending)
            ?? choices.LastOrDefault();
    }

    private static void Empty(Control zone, float width, string text) =>
        Text(zone, "Empty", text, new(10, 145, width - 20, 75), 22).Modulate = new("71868b");

    /// <summary>Render one random Loot result using its catalogue artwork.</summary>
    private void RenderLoot(RewardChoice choice)
    {
        var item = _session.Content.Loot[choice.LootId];
        // Pending layouts use taller boxes above the Take/Skip row at y 371. Resolved layouts move
        // up and shrink above the decision label.
        var pending = choice.Decision == RewardDecision.Pending;
        Art(_loot, "LootArtwork", UI.Combat.CombatArtwork.Definition("Loot", item.Id),
            new(43, 38, 206, 111));
        Text(_loot, "LootName", item.Name, new(8, 150, 276, 48), 25);
        Text(_loot,
            "LootType", $"{item.Rarity.ToString().ToUpperInvariant()} / {PlayerText.Duration(item.Duration).ToUpperInvariant()}",
            new(5, 200, 282, 40), 18).Modulate = ServiceOfferView.RarityColor(item.Rarity);

        FittedLootText(_loot, "Benefits", "BENEFITS\n" + ConciseBenefits(item), new(9, pending ? 241 : 233, 274,
            pending ? 70 : 60), 20)
                .Modulate = new Color("8cdeb0");
        var drawbacks = ServiceItemText.Drawbacks(item);
        if (drawbacks.Length > 0)
        {
            FittedLootText(_loot, "Drawbacks", "DRAWBACKS\n" + drawbacks,
                new(9, pending ? 312 : 298, 274, pending ? 57 : 48), pending ? 20 : 18)
                .Modulate = new Color("ffc29a");
        }

        if (pending)
        {
            // These closures capture the choice. Decide re-checks that it is still pending, so a
            // press from a panel that has since been replaced does nothing.
            Button(_loot, "Take", "TAKE", new(7, 371, 132, 40), SharedButtonKind.Success).Pressed += () => Decide(choice.Id, choice.LootId);
            Button(_loot, "Skip", "SKIP", new(151, 371, 132, 40), SharedButtonKind.Secondary).Pressed += () => Decide(choice.Id, null);
        }
        else
        {
            Text(_loot, "Decision", choice.Decision == RewardDecision.Taken ? "TAKEN" : "SKIPPED",
                new(16, 350, 260, 34), 23).Modulate = new(choice.Decision == RewardDecision.Taken ? "8cdeb0" : "71868b");
        }
    }

    /// <summary>
    /// Removes the acquisition-heal clause, then shortens stock phrases so the benefits fit the
    /// narrow loot panel.
    /// </summary>
    private static string ConciseBenefits(LootItem item) => System.Text.RegularExpressions.Regex.Replace(
        ServiceItemText.Benefits(item), @" • Acquisition heal \(capped\) [+-]\d+", "")
        .Replace("Load ", "Draw ").Replace(" additional Programs", " Programs")
        .Replace("Vulnerable through target's next action", "Vulnerable until next action")
        .Replace("Program hit bonus", "Program damage")
        .Replace("Bypass Firewall this player turn", "Bypass this turn");

    private void RenderPrograms(RewardChoice choice)
    {
        var pending = choice.Decision == RewardDecision.Pending;
        Text(_programs, "Prompt", pending ? "Choose one Program, or skip." :
            choice.Decision == RewardDecision.Skipped ? "PROGRAM SKIPPED" : "PROGRAM SELECTED",
            new(0, 32, 712, 27), 20);
        var count = choice.ProgramIds.Count;
        // Width is shared after 16 px gaps. For example, three programs give (712 − 32) / 3 = 226,
        // placed at x 0, 242 and 484.
        var width = (712 - 16 * Mathf.Max(0, count - 1)) / Mathf.Max(1, count);
        for (var i = 0; i < count; i++)
        {
            var id = choice.ProgramIds[i];
            var program = _session.ResolveProgram(id).Definition;
            var row = new RewardProgramView
            {
                Name = $"Program{i}", Position = new(i * (width + 16), 63),
                Size = new(width, 305)
            };
            _programs.AddChild(row);
            // Each row learns whether it can still be chosen and whether it was the selected one.
            row.Configure(program, pending, choice.SelectedProgramId == id);
            row.Chosen += () => Decide(choice.Id, id);
        }
        if (pending)
        {
            Button(_programs, "SkipProgram", "SKIP PROGRAM", new(236, 377, 240, 40), SharedButtonKind.Secondary).Pressed += () => Decide(choice.Id, null);
        }
    }

    private void Decide(int id, string? selection)
    {
        // Decisions are ignored once the player has continued.
        if (_rewards == null || _continued) return;
        // A button from a stale panel cannot modify a removed or changed opportunity.
        if (_rewards.Choices.Single(c => c.Id == id).Decision != RewardDecision.Pending) return;
        try
        {
            // A refusal returns before Render, leaving the panel unchanged apart from the status
            // text.
            if (!_session.ResolveReward(_rewards.BattleId, id, selection))
            {
                _status.Text = "That decision is unavailable. Review the remaining reward."; return;
            }
            // Re-read after resolving to pick the sound. A skip plays RewardSkip, loot plays
            // RewardLoot, a program plays RewardProgram.
            var choice = _rewards.Choices.Single(c => c.Id == id);
            Audio.AudioManager.For(this).Play(selection == null ? Audio.SoundEffect.RewardSkip
                : choice.Kind == OptionalRewardKind.Loot ? Audio.SoundEffect.RewardLoot
                : Audio.SoundEffect.RewardProgram);
            // A successful decision clears any earlier message, including one from PrepareRewards.
            _status.Text = "";
        }
        catch (OverflowException)
        {
            // A useful item should never be able to disable an already-gained reward.
            _status.Text = "This item exceeds your system's limits. You may skip it.";
        }
        // Runs after success and after the overflow message, so the panel reflects the session's
        // current decisions.
        Render();
    }

    private void Continue()
    {
        // Ignores presses while detached or before every choice is resolved.
        if (!IsInsideTree() || _rewards == null || !_rewards.IsResolved) return;
        // ContinueAfterRewards runs only once; after it has succeeded, a later press goes straight
        // to the save check and scene change.
        if (!_continued && !_session.ContinueAfterRewards(_rewards.BattleId)) return;
        _continued = true;
        // A blocked save stops here without changing scene. _continued stays true, so pressing
        // again skips the session call.
        if (_session.SaveBlocked) return;
        Audio.AudioManager.For(this).Play(Audio.SoundEffect.Continue);
        var error = GetTree().ChangeSceneToFile(_session.ContinueScene);
        // The status line is shown directly here because Render does not run again.
        if (error != Error.Ok) { _status.Text = $"Unable to return: {error}. Press Continue to retry."; _status.Show(); }
    }
}
