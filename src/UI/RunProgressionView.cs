/*
 * Shows the checkpoint screen between subnets after a boss falls. The screen is built in code from
 * the session's run state, animates the integrity recovery and the subnet track, and on Continue
 * enters the next subnet and changes scene. _Ready picks one of three paths. With no pending
 * transition it goes to the main menu. Without a recorded pre-transition integrity it skips the
 * screen and proceeds straight away. Otherwise it builds the screen and wires the Continue button.
 * Proceed is the single exit path, guarded by the save-blocked flag and by _navigating. _ExitTree
 * stops the tweens and unhooks the button.
 */
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;
using CyberHacker.Game;
using Godot;
using CyberHacker.UI.Combat;
using CyberHacker.UI.Menu;
using Godot.Collections;
using System;

namespace CyberHacker.UI;

/// <summary>Readable campaign checkpoint between persistent subnet encounters.</summary>
public partial class RunProgressionView : Control
{
	private GameSession _session;
	private Button _continue;
	/// <summary>
	/// _entered records that EnterNextSubnet succeeded, so a retry only changes scene and never
	/// advances the run twice. _navigating blocks a second scene change. _legacyTransition makes
	/// _Process keep calling Proceed.
	/// </summary>
	private bool _entered, _navigating, _legacyTransition;
	private Tween _recovery;
	private readonly List<Tween> _trackTweens = new();

	public override void _Ready()
	{
		_session = GetNode<GameSession>("/root/GameSession");
		var run = _session.State;
		if (!run.TransitionPending)
		{
			// Deferred, so the scene change runs after _Ready has returned.
			Callable.From(() => GetTree().ChangeSceneToFile("res://Scenes/Main/MainMenu.tscn")).CallDeferred();
			return;
		}
		// The recovery panel needs the pre-transition value, so without it the screen is skipped
		// and Proceed is called deferred.
		if (run.TransitionIntegrityBefore is null)
		{
			_legacyTransition = true;
			Callable.From(Proceed).CallDeferred();
			return;
		}
		BuildTransition();
		// The %Continue lookup only resolves because BuildTransition gave the button this node as
		// Owner and a unique name, so it must run after BuildTransition.
		_continue = GetNode<Button>("%Continue");
		_continue.Pressed += Proceed;
		_continue.GrabFocus();
	}

	public override void _Process(double delta)
	{
		// Proceed returns early while saving is blocked or EnterNextSubnet fails, so the legacy
		// path retries every frame until _navigating is set.
		if (_legacyTransition) Proceed();
		// Mirrors the guards in Proceed, so the button is never clickable when a press would do
		// nothing.
		if (_continue is not null) _continue.Disabled = _session.SaveBlocked || _navigating;
	}

	public override void _ExitTree()
	{
		_recovery?.Kill();
		foreach (var tween in _trackTweens) tween.Kill();
		if (_continue is not null) _continue.Pressed -= Proceed;
	}

	private void Proceed()
	{
		if (_session.SaveBlocked || _navigating) return;
		// If EnterNextSubnet fails, nothing changes and the player may press again. If it succeeds
		// but a save then becomes blocked, _entered stays true and the next attempt goes straight
		// to the scene change.
		if (!_entered) { if (!_session.EnterNextSubnet()) return; _entered = true; if (_session.SaveBlocked) return; }
		// Set before the change so later frames and repeated presses stop here.
		_navigating = true;
		GetTree().ChangeSceneToFile(_session.ContinueScene);
	}

	private void BuildTransition()
	{
		// Mipmapped filtering keeps the scaled artwork smooth.
		TextureFilter = TextureFilterEnum.LinearWithMipmaps;
		var run = _session.State;
		var background = Art("Background", "res://Assets/Images/Transition/background.png");
		AddChild(background);
		background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		background.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;

		// The custom background already contains the intended frame and atmosphere.
		// This light veil improves foreground contrast without adding stock panels.
		var veil = new ColorRect
		{
			Color = new Color(0.01f, 0.025f, 0.04f, 0.25f),
			MouseFilter = MouseFilterEnum.Ignore,
		};
		AddChild(veil);
		veil.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var root = new CenterContainer();
		AddChild(root);
		root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var stack = new VBoxContainer { CustomMinimumSize = new Vector2(920, 0) };
		stack.AddThemeConstantOverride("separation", 10);
		root.AddChild(stack);
		Text(stack, "Title", "MAINFRAME BREACHED", 42, "ddffff");
		// The :00 format pads the count, e.g. 3 completed subnets gives "SUBNET 03 HACKED".
		Text(stack, "Eyebrow", $"SUBNET {run.CompletedSubnets:00} HACKED", 22, "65ecad");
		var cards = new HBoxContainer();
		cards.AddThemeConstantOverride("separation", 20);
		stack.AddChild(cards);
		var boss = Panel(cards, "BossPanel", "boss_panel.png", new Vector2(450, 197));
		var bossStack = new HBoxContainer();
		bossStack.AddThemeConstantOverride("separation", 16);
		boss.AddChild(bossStack);
		// Single throws unless exactly one run level has this subnet number.
		var bossId = PrototypeContent.LoadRunLevels().Single(l => l.Subnet == run.CompletedSubnets).BossId;
		bossStack.AddChild(new TextureRect
		{
			Name = "BossArtwork",
			Texture = CombatArtwork.Definition("Enemies", bossId),
			CustomMinimumSize = new Vector2(140, 140),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			MouseFilter = MouseFilterEnum.Ignore,
		});
		var bossText = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
		bossStack.AddChild(bossText);
		var bossName = Text(bossText, "BossName", _session.Content.Adversaries[bossId].Name.ToUpperInvariant(), 23, "ffe4df");
		bossName.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		Text(bossText, "BossStatus", "NEUTRALIZED", 16, "ff998e");
		var integrity = Panel(cards, "IntegrityPanel", "integrity_panel.png", new Vector2(450, 197));
		var integrityStack = new VBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
		integrityStack.AddThemeConstantOverride("separation", 12);
		integrity.AddChild(integrityStack);
		Text(integrityStack, "RecoveryTitle", "INTEGRITY RESTORED", 18, "98eee9");
		// For example, 12 before, max 40 and 30 now reads "12 / 40  →  30 / 40".
		Text(integrityStack, "RecoveryValues", $"{run.TransitionIntegrityBefore} / {run.MaxIntegrity}  →  {run.Integrity} / {run.MaxIntegrity}", 24, "ecffff");
		// The bar starts at the pre-transition value so the tween below can fill it up to the
		// current integrity over 1.2 seconds.
		var integrityTrack = new ProgressBar { Name = "RecoveryBar", MaxValue = run.MaxIntegrity, Value = run.TransitionIntegrityBefore.Value, ShowPercentage = false, CustomMinimumSize = new Vector2(0, 8), MouseFilter = MouseFilterEnum.Ignore };
		integrityTrack.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = new Color("142e38"), CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3 });
		integrityTrack.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = new Color("57d7cc"), CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3 });
		integrityStack.AddChild(integrityTrack);
		_recovery = CreateTween();
		_recovery.TweenProperty(integrityTrack, "value", run.Integrity, 1.2).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);

		var panel = new MarginContainer { Name = "ProgressionPanel", CustomMinimumSize = new Vector2(920, 217) };
		stack.AddChild(panel);
		var panelBox = new VBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
		panelBox.AddThemeConstantOverride("separation", 12);
		panel.AddChild(panelBox);
		Text(panelBox, "TrackTitle", "NETWORK PENETRATION", 17, "98eee9");
		var track = new HBoxContainer { Name = "Track", Alignment = BoxContainer.AlignmentMode.Center };
		panelBox.AddChild(track);
		var stepScene = GD.Load<PackedScene>("res://Scenes/Main/MenuSubnetStep.tscn");
		// A connector sits before every step but the first. With 2 completed and 3 current,
		// connector 2 is green, connector 3 white and later ones dim.
		for (int number = 1; number <= SubnetGenerator.TotalSubnets; number++)
		{
			if (number > 1)
			{
				var connector = Art($"Connector{number}", "res://Assets/Images/Menu/Subnet/connector.png");
				connector.CustomMinimumSize = new Vector2(52, 76);
				track.AddChild(connector);
				connector.Modulate = number <= run.CompletedSubnets ? new Color("65ecad") : number == run.CurrentSubnet ? Colors.White : new Color(.4f, .5f, .55f);
			}
			var item = stepScene.Instantiate<MenuSubnetStep>();
			item.Name = $"Subnet{number}";
			item.CustomMinimumSize = new Vector2(108, 82);
			track.AddChild(item);
			item.Display(number, number <= run.CompletedSubnets, number == run.CurrentSubnet);
			// Only the just-completed and now-current steps animate. stepNumber copies the loop
			// variable because the for loop shares one variable across iterations, and the
			// callback runs later.
			if (number == run.CompletedSubnets || number == run.CurrentSubnet)
			{
				int stepNumber = number;
				// Starts from the old state: the completed step shows as still current and the
				// current step as neither.
				item.Display(stepNumber, false, stepNumber == run.CompletedSubnets);
				var tween = CreateTween();
				_trackTweens.Add(tween);
				tween.TweenProperty(item, "modulate:a", .45f, .35);
				// At half fade the steps switch to their real state, and alpha is pinned back to
				// .45 before fading up to full.
				tween.TweenCallback(Callable.From(() => { item.Display(stepNumber, stepNumber == run.CompletedSubnets, stepNumber == run.CurrentSubnet); item.Modulate = new Color(1,1,1,.45f); }));
				tween.TweenProperty(item, "modulate:a", 1f, .65).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
			}
		}
		Text(stack, "Routing", "ROUTING TO DEEPER NETWORK LAYER...", 14, "9abac6");
		var footer = new CenterContainer();
		stack.AddChild(footer);
		var continueButton = new MenuAction { Name = "Continue", Text = $"ENTER SUBNET {run.CurrentSubnet:00}", IconName = "continue", CustomMinimumSize = new Vector2(380, 64) };
		// Owner and UniqueNameInOwner make the button reachable as %Continue from _Ready.
		footer.AddChild(continueButton); continueButton.Owner = this; continueButton.UniqueNameInOwner = true; continueButton.SetPrimary(true);
	}

	/// <summary>
	/// Builds a centered label with its own font size and color, adds it under parent and returns
	/// it so callers can adjust it further, such as the boss name's autowrap.
	/// </summary>
	private Label Text(Node parent, string name, string value, int size, string color)
	{
		var label = new Label
		{
			Name = name, Text = value, HorizontalAlignment = HorizontalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		label.AddThemeFontSizeOverride("font_size", size);
		label.AddThemeColorOverride("font_color", new Color(color));
		parent.AddChild(label);
		// Precise tests and automation can verify completion without inferring it
		// from a fragile node path through a composite presentation entry.
		label.Owner = this; label.UniqueNameInOwner = true;
		return label;
	}
	/// <summary>
	/// IgnoreSize lets anchors or CustomMinimumSize set the rect's size instead of the texture's
	/// pixel size.
	/// </summary>
	private static TextureRect Art(string name, string path) => new()
	{
		Name = name, Texture = GD.Load<Texture2D>(path),
		ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
		StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
		MouseFilter = MouseFilterEnum.Ignore,
	};

	/// <summary>
	/// Layers a framed card. A dark fill inset 18 pixels sits behind the frame art, and the margin
	/// container added last draws on top. The margin is inset 28 pixels per side and returned so
	/// callers put content inside the art border.
	/// </summary>
	private MarginContainer Panel(Node parent, string name, string file, Vector2 size)
	{
		var frame = new Control { Name = name, CustomMinimumSize = size }; parent.AddChild(frame);
		var fill = new ColorRect { Color = new Color(.01f,.025f,.04f,.82f), MouseFilter = MouseFilterEnum.Ignore };
		frame.AddChild(fill); fill.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); fill.OffsetLeft = fill.OffsetTop = 18; fill.OffsetRight = fill.OffsetBottom = -18;
		var art = Art("Frame", "res://Assets/Images/Transition/" + file);
		frame.AddChild(art); art.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var margin = new MarginContainer(); frame.AddChild(margin); margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		foreach (var side in new[] {"left","right","top","bottom"}) margin.AddThemeConstantOverride("margin_" + side, 28);
		return margin;
	}
}
