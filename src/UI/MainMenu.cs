/*
 * Builds and runs the main menu. On ready it does one of two things: it hides every child behind
 * an expiry screen, or it wires up the buttons, creates the dialogs and builds the subnet track
 * and vitals rows. Refresh asks the session to inspect the save and sets button visibility, the
 * summary text and focus from the result. RenderRun then paints the track, the connectors and the
 * vitals from the loaded state. Run operations go through Attempt, so recoverable save errors
 * appear in the summary instead of escaping, and Open changes scene once an operation succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Game;
using CyberHacker.Persistence;
using CyberHacker.Subnet;
using CyberHacker.UI.Menu;
using Godot;

namespace CyberHacker.UI;

public partial class MainMenu : Control
{
	/// <summary>
	/// These fields are only assigned on the non-expired path of _Ready, which is why _ExitTree and
	/// _UnhandledKeyInput return early when _expired is set.
	/// </summary>
	private GameSession _session = null!;
	private Button _resume = null!, _new = null!, _abandon = null!, _exit = null!;
	private Button _results = null!;
	private Label _summary = null!;
	private StandardDialog _confirm = null!;
	private SettingsDialog _settings = null!;
	/// <summary>
	/// This mirrors the last inspection's CanContinue. It gates Resume and Abandon, decides whether
	/// New Run asks for confirmation, and picks which button gets default focus.
	/// </summary>
	private bool _activeSave;
	private AboutDialog _about = null!;
	private OperativeRecordDialog _record = null!;
	private bool _expired;
	private StatisticsPrivacyDialog _privacy = null!;
	/// <summary>
	/// There is one step per subnet in track order, so index 0 is subnet 1.
	/// </summary>
	private readonly List<MenuSubnetStep> _steps = [];

	public override void _Ready()
	{
		// When expired, the method returns before any node lookup, so every other field stays at
		// its null default.
		_expired = BetaLifetime.IsExpired(DateTime.Today);
		if (_expired)
		{
			foreach (Node child in GetChildren())
			{
				if (child is CanvasItem canvas) canvas.Hide();
			}
			AddChild(new BetaExpiredScreen { Name = "BetaExpired" });
			return;
		}
		_session = GetNode<GameSession>("/root/GameSession");
		_resume = GetNode<Button>("%ResumeButton");
		_new = GetNode<Button>("%NewRunButton");
		_abandon = GetNode<Button>("%AbandonButton");
		_exit = GetNode<Button>("%ExitButton");
		_summary = GetNode<Label>("%RunSummary");
		_results = GetNode<Button>("%ResultsButton");
		_results.Pressed += Results;
		GetNode<Button>("%HelpButton").Pressed += Help;
		_about = new AboutDialog { Name = "About" }; AddChild(_about);
		GetNode<Button>("%AboutButton").Pressed += _about.Open;
		_confirm = new StandardDialog { Name = "RunConfirmation" }; AddChild(_confirm);
		_resume.Pressed += Resume; _new.Pressed += NewRun;
		_abandon.Pressed += Abandon; _exit.Pressed += Exit;
		_settings = new SettingsDialog { Name = "Settings" }; AddChild(_settings);
		GetNode<Button>("%SettingsButton").Pressed += _settings.Open;
		// This must run before Refresh, because it creates the uniquely named vitals labels and
		// bars that RenderRun looks up.
		BuildRunPresentation();
		_record = new OperativeRecordDialog { Name = "OperativeRecord" };
		AddChild(_record);
		GetNode<Button>("%StatisticsButton").Pressed += Statistics;
		AddChild(new Updates.BetaUpdateNotification());
		Refresh();
		// The call is deferred so the prompt opens after the ready pass. ShowStatisticsPrivacy
		// checks IsInsideTree because the menu may have left the tree by then.
		Callable.From(ShowStatisticsPrivacy).CallDeferred();
	}

	private void ShowStatisticsPrivacy()
	{
		if (!IsInsideTree()) return;
		var coordinator = GetNode<WindowModeController>("/root/WindowModeController");
		// When the coordinator declines, no dialog is created and _privacy stays null.
		if (!coordinator.TryBeginStatisticsPrompt()) return;
		_privacy = new StatisticsPrivacyDialog { Name = "StatisticsPrivacy" };
		AddChild(_privacy);
		_privacy.Open();
	}

	public override void _ExitTree()
	{
		if (_expired) return;
		_resume.Pressed -= Resume; _new.Pressed -= NewRun;
		_abandon.Pressed -= Abandon; _exit.Pressed -= Exit;
		_results.Pressed -= Results;
		GetNode<Button>("%HelpButton").Pressed -= Help;
		GetNode<Button>("%AboutButton").Pressed -= _about.Open;
		GetNode<Button>("%StatisticsButton").Pressed -= Statistics;
	}

	private void Refresh()
	{
		try
		{
			// Inspection only reads the save. It does not resume it, so Refresh can run after
			// every operation.
			RunLoadResult inspection = _session.InspectSave();
			_activeSave = inspection.CanContinue;
			_resume.Visible = _activeSave; _resume.Disabled = !_activeSave;
			_abandon.Visible = _activeSave; _abandon.Disabled = !_activeSave;
			// Results is shown only for finished runs (victory or defeat), independently of
			// whether the save can be continued.
			_results.Visible = inspection.State?.Status is
				RunStatus.Victory or RunStatus.Defeated;
			_resume.Text = "CONTINUE RUN";
			RenderRun(inspection.State);
			// Only the exact no-save diagnostic with a null state becomes the ready text. Any
			// other diagnostic is shown verbatim and mirrored in the tooltip.
			_summary.Text = inspection.State == null && inspection.Diagnostic == "No saved run."
				? "LOCAL TERMINAL / READY" : inspection.Diagnostic;
			_summary.TooltipText = _summary.Text;
			// Focus links are rebuilt after visibility changes, because ConfigureFocus links only
			// buttons that are visible and enabled.
			ConfigureFocus();
			(_activeSave ? _resume : _new).GrabFocus();
		}
		catch (Exception exception) when (RunSaveStore.Recoverable(exception))
		{
			// Only exceptions RunSaveStore classes as recoverable reach here. The menu falls back
			// to a no-save layout with New Run focused and the exception message as the summary.
			GD.PushError($"Run inspection failed: {exception}");
			_activeSave = _abandon.Visible = _results.Visible = _resume.Visible = false;
			_resume.Disabled = _abandon.Disabled = true;
			RenderRun(null);
			ConfigureFocus();
			_new.GrabFocus();
			_summary.Text = exception.Message;
		}
	}

	private void Resume()
	{
		// The press acts only when the last Refresh found a continuable save. If ContinueRun
		// returns false, Refresh redraws the menu from the save as it is now.
		if (_activeSave) Attempt(() =>
		{
			if (_session.ContinueRun()) Open(_session.ContinueScene);
			else Refresh();
		});
	}

	private void Results()
	{
		if (_results.Visible) Attempt(() =>
		{
			// The same pattern as Resume applies here, gated on the Results button currently being
			// shown.
			if (_session.ViewResults()) Open(_session.ContinueScene);
			else Refresh();
		});
	}

	private void NewRun()
	{
		// With a continuable save, starting over needs a destructive confirmation. Without one,
		// the run is created at once.
		if (_activeSave)
			Ask("START NEW RUN?", "Your current intrusion will be permanently abandoned.",
				"START NEW RUN", CreateRun);
		else CreateRun();
	}

	private void CreateRun() => Attempt(() =>
	{
		_session.StartNewRun();
		Open(_session.ContinueScene);
	});

	private void Abandon()
	{
		if (!_activeSave) return;
		// Refresh follows the abandon so the buttons and track reflect that no run can be
		// continued.
		Ask("ABANDON RUN?", "Your current intrusion will be permanently lost.",
			"ABANDON RUN", () => Attempt(() =>
			{
				_session.AbandonRun();
				Refresh();
			}));
	}

	private void Ask(string title, string message, string primary, Action action)
	{
		// The action runs only inside the confirm callback, so Cancel leaves the run untouched.
		_confirm.Present(DialogVariant.Destructive, title, message,
			"This cannot be undone.", primary, "CANCEL", () =>
			{
				action();
				return true;
			});
	}

	public override void _UnhandledKeyInput(InputEvent input)
	{
		if (_expired) return;
		// While the confirmation is visible, Escape is left for the dialog. Otherwise it returns
		// focus to the default button and consumes the event.
		if (input.IsActionPressed("ui_cancel") && !_confirm.Visible)
		{
			(_activeSave ? _resume : _new).GrabFocus();
			GetViewport().SetInputAsHandled();
		}
	}

	private void Attempt(Action action)
	{
		// Recoverable failures keep the menu open and prefix the message for the player. Other
		// exceptions propagate.
		try { action(); }
		catch (Exception exception) when (RunSaveStore.Recoverable(exception))
		{
			GD.PushError($"Run operation failed: {exception}");
			_summary.Text = "Unable to update the saved run. " + exception.Message;
		}
	}

	private void Open(string path)
	{
		// The sound plays before the scene change is attempted, so it plays even when the change
		// fails.
		Audio.AudioManager.For(this).Play(Audio.SoundEffect.Continue);
		Error error = GetTree().ChangeSceneToFile(path);
		// On failure the menu stays in place and the summary shows the error code.
		if (error != Error.Ok) _summary.Text = $"Cannot open run: {error}";
	}
	private void Exit()
	{
		// When a GameStatistics node exists at the root, quitting is handed to it. Otherwise the
		// tree quits directly.
		if (GetNodeOrNull<CyberHacker.Statistics.GameStatistics>(
			"/root/GameStatistics") is { } statistics)
			statistics.RequestQuit();
		else
			GetTree().Quit();
	}
	private void Help() => Open("res://Scenes/Help/Help.tscn");
	private void Statistics()
	{
		// The record dialog is not opened over the confirmation or settings dialogs.
		if (_confirm.Visible || _settings.Visible) return;
		_record.Open(_session.PlayerStats);
	}

	private void BuildRunPresentation()
	{
		GetNode<Label>("%BetaNotice").Text =
			"Beta version, expires November 30, 2026";
		// The version label ignores the mouse so it does not take input from the footer.
		var beta = new Label
		{
			Name = "BetaVersion",
			Text = BetaBuild.Version,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		beta.AddThemeFontSizeOverride("font_size", 12);
		beta.Modulate = new Color(.48f, .68f, .72f);
		GetNode<HBoxContainer>("Margin/Layout/Footer").AddChild(beta);
		var stepScene = GD.Load<PackedScene>("res://Scenes/Main/MenuSubnetStep.tscn");
		HBoxContainer track = GetNode<HBoxContainer>("%Track");
		// Steps and connectors alternate, with connectors only between steps. For example, five
		// subnets give five steps and four connectors, named Connector2 to Connector5.
		for (int index = 1; index <= Data.SubnetGenerator.TotalSubnets; index++)
		{
			if (index > 1) track.AddChild(new TextureRect
			{
				Name = $"Connector{index}",
				Texture = GD.Load<Texture2D>("res://Assets/Images/Menu/Subnet/connector.png"),
				CustomMinimumSize = new Vector2(20, 0),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
				MouseFilter = Control.MouseFilterEnum.Ignore,
				Modulate = new Color(.5f, .75f, .78f)
			});
			var step = stepScene.Instantiate<MenuSubnetStep>();
			step.Name = $"Subnet{index}";
			track.AddChild(step);
			_steps.Add(step);
		}
		// Vitals rows appear in call order, each bar directly under its value row.
		AddValue("SUBNET", "CurrentSubnet");
		AddValue("INTEGRITY", "IntegrityValue");
		AddBar("IntegrityBar", new Color("63dce2"));
		AddValue("ALERT LEVEL", "AlertValue");
		AddBar("AlertBar", new Color("49b3d2"));
		AddValue("CREDITS", "CreditsValue");
	}

	private void AddValue(string title, string name)
	{
		var row = new HBoxContainer();
		GetNode<VBoxContainer>("%Vitals").AddChild(row);
		var label = new Label
		{
			Text = title,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			Modulate = new Color("99bac5")
		};
		label.AddThemeFontSizeOverride("font_size", 12);
		row.AddChild(label);
		var value = new Label { Name = name, HorizontalAlignment = HorizontalAlignment.Right };
		value.AddThemeFontSizeOverride("font_size", 16);
		row.AddChild(value);
		// The owner and unique name are set after AddChild so that the % lookups in RenderRun
		// resolve to these labels.
		value.Owner = this; value.UniqueNameInOwner = true;
	}

	private void AddBar(string name, Color color)
	{
		var bar = new ProgressBar
		{
			Name = name,
			CustomMinimumSize = new Vector2(0, 4),
			ShowPercentage = false,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		bar.AddThemeStyleboxOverride("background",
			new StyleBoxFlat { BgColor = new Color(.02f, .09f, .12f, .98f) });
		bar.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = color });
		GetNode<VBoxContainer>("%Vitals").AddChild(bar);
		bar.Owner = this;
		bar.UniqueNameInOwner = true;
	}

	private void RenderRun(GameState? state)
	{
		// A null state leaves both flags false, so the welcome panel and the unstarted texts are
		// used.
		bool active = state?.Status == RunStatus.Active;
		bool victory = state?.Status == RunStatus.Victory;
		GetNode<MenuAction>("%ResumeButton").SetPrimary(active);
		GetNode<MenuAction>("%NewRunButton").SetPrimary(!active);
		GetNode<Control>("%ActiveIntrusion").Visible = active;
		GetNode<Control>("%Welcome").Visible = !active;
		for (int index = 0; index < _steps.Count; index++)
		{
			// On defeat, the subnet where the run ended is shown as failed. For the rest, a step
			// is completed when its index is below CompletedSubnets and current only in an active
			// run. Example: two completed with current 3 marks steps 1 and 2 done, 3 current, and
			// 4 and 5 idle.
			if (state?.Status == RunStatus.Defeated && state.CurrentSubnet == index + 1)
				_steps[index].DisplayFailed(index + 1);
			else _steps[index].Display(index + 1,
				state != null && index < state.CompletedSubnets,
				active && state!.CurrentSubnet == index + 1);
		}
		// Connector k sits between steps k and k+1. It turns green when k < CompletedSubnets,
		// white when the run is active and k < CurrentSubnet, and grey otherwise. With two
		// completed and current 3, connector 1 is green, 2 is white, and 3 and 4 are grey.
		int connector = 1;
		foreach (TextureRect rect in GetNode<HBoxContainer>("%Track").GetChildren()
			.OfType<TextureRect>())
		{
			rect.Modulate = state != null && connector < state.CompletedSubnets
				? new Color("65ecad")
				: active && connector < state!.CurrentSubnet ? Colors.White
					: new Color(.55f, .65f, .7f);
			connector++;
		}
		GetNode<Label>("%RouteState").Text = active
			? $"SUBNET {state!.CurrentSubnet:00} / 05" : victory ? "COMPLETE"
				: state == null ? "UNSTARTED" : "RUN ENDED";
		GetNode<Label>("%WelcomeTitle").Text = victory ? "NETWORK BREACHED"
			: state == null ? "SOME SYSTEMS\nSHOULD NOT BE ONLINE" : "CONNECTION LOST";
		GetNode<Label>("%WelcomeText").Text = victory
			? "All five Subnets are under your control.\nView your results or begin a new run."
			: state == null
			? "Begin a new intrusion.\nYour route through the network starts here."
			: "Your run has ended.\nA new intrusion starts with a new run.";
		// For runs that are not active, the vitals keep whatever text and values they last had.
		if (!active) return;
		GetNode<Label>("%CurrentSubnet").Text = state!.CurrentSubnet.ToString("00");
		GetNode<Label>("%IntegrityValue").Text = $"{state.Integrity} / {state.MaxIntegrity}";
		GetNode<Label>("%AlertValue").Text = $"{state.Alert} / {SubnetRules.MaximumAlert}";
		GetNode<Label>("%CreditsValue").Text = state.Credits.ToString("N0");
		GetNode<ProgressBar>("%IntegrityBar").MaxValue = state.MaxIntegrity;
		GetNode<ProgressBar>("%IntegrityBar").Value = state.Integrity;
		GetNode<ProgressBar>("%AlertBar").MaxValue = SubnetRules.MaximumAlert;
		GetNode<ProgressBar>("%AlertBar").Value = state.Alert;
		// Control takes precedence. Otherwise the mainframe counts as exposed once Alert reaches
		// the unlock threshold.
		bool breachReady = state.Alert >= SubnetRules.MainframeUnlockAlert;
		GetNode<Label>("%MainframeState").Text = state.MainframeControlled ? "CONTROLLED"
			: breachReady ? "EXPOSED" : "LOCKED";
		GetNode<Label>("%MainframeState").Modulate = state.MainframeControlled
			? new Color("65ecad") : breachReady
			? new Color("70ffff") : new Color("a1b5bf");
		GetNode<Label>("%MainframeHint").Text = state.MainframeControlled ? "Breach complete"
			: breachReady ? "Ready to breach"
				: $"Alert {SubnetRules.MainframeUnlockAlert} required";
		// Only the first matching condition is shown: a pending reward review, then a pending
		// transition, then a new service unlock.
		GetNode<Label>("%RunHint").Text = state.HasPendingRewardReview
			? "REWARD REVIEW PENDING" : state.TransitionPending
			? "NEXT SUBNET READY"
			: state.NewlyUnlockedServiceId != null ? "SERVICE UNLOCKED"
				: "INTRUSION IN PROGRESS";
	}

	private void ConfigureFocus()
	{
		// The vertical focus ring follows this fixed order, with hidden or disabled buttons
		// skipped.
		Button[] order =
		[
			.. new[] { _resume, _new, _results, GetNode<Button>("%HelpButton"),
				GetNode<Button>("%AboutButton"), GetNode<Button>("%SettingsButton"),
				GetNode<Button>("%StatisticsButton"), _exit, _abandon }
				.Where(b => b.Visible && !b.Disabled)
		];
		for (int i = 0; i < order.Length; i++)
		{
			// The indices wrap around, so with five buttons the first one's previous is the fifth
			// and the fifth one's next is the first. An empty list skips the loop, so the modulo
			// never divides by zero.
			NodePath previous = order[(i - 1 + order.Length) % order.Length].GetPath();
			NodePath next = order[(i + 1) % order.Length].GetPath();
			order[i].FocusPrevious = order[i].FocusNeighborTop = previous;
			order[i].FocusNext = order[i].FocusNeighborBottom = next;
			// Left and right point back to the button itself, which keeps horizontal presses in
			// place except for the two pairs linked below.
			order[i].FocusNeighborLeft = order[i].FocusNeighborRight = order[i].GetPath();
		}
		Button help = GetNode<Button>("%HelpButton"), about = GetNode<Button>("%AboutButton");
		// These pairs are linked after the loop so that these links replace the self-links it set.
		help.FocusNeighborRight = about.GetPath(); about.FocusNeighborLeft = help.GetPath();
		Button settings = GetNode<Button>("%SettingsButton"),
			statistics = GetNode<Button>("%StatisticsButton");
		settings.FocusNeighborRight = statistics.GetPath();
		statistics.FocusNeighborLeft = settings.GetPath();
	}
}
