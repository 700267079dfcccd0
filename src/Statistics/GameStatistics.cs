/*
 * Sends gameplay statistics and a launch report from a Godot node, unless the editor, a headless
 * display, certain command-line arguments or an unrecognised OS turn it off. When it is off,
 * _client stays null and every other method does nothing. Otherwise each frame ticks the client
 * with whether play counts as active, and takes a snapshot when active play stops. Consent changes
 * go to the client and may start the launch report. Quitting goes through RequestQuit, which gives
 * the client at most 200 ms to close.
 */
using System.Linq;
using CyberHacker.Game;
using CyberHacker.Persistence;
using Godot;

namespace CyberHacker.Statistics;

public partial class GameStatistics : Node
{
	private StatisticsClient? _client;
	private LaunchReporter? _launch;
	private GameSession _game = null!;
	private UI.WindowModeController _settings = null!;
	private bool _wasActive;
	private bool _quitting;

	public override void _Ready()
	{
		// Always keeps _Process running while the tree is paused, so a pause still ends active
		// play and triggers a snapshot.
		ProcessMode = ProcessModeEnum.Always;
		if (Engine.IsEditorHint() || DisplayServer.GetName() == "headless"
			|| OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()).Any(x =>
				x == "--statistics-disabled" || x.Contains("Tests/", System.StringComparison.OrdinalIgnoreCase)
				|| x.Contains("Workshop", System.StringComparison.OrdinalIgnoreCase)))
		{
			return;
		}
		// Any other OS leaves statistics off.
		var platform = OS.GetName() switch { "Windows" => "windows", "macOS" => "macos", "Linux" => "linux", _ => null };
		if (platform == null)
			return;
		_settings = GetNode<UI.WindowModeController>("/root/WindowModeController");
		_game = GetNode<GameSession>("/root/GameSession");
		_client = new(ProjectSettings.GlobalizePath("user://game-statistics.json"), BetaBuild.Version.ToLowerInvariant(), platform, _settings.ShareGameplayStatistics);
		_launch = new(
			ProjectSettings.GlobalizePath("user://launch-statistics.json"),
			BetaBuild.Version.ToLowerInvariant(),
			platform);
		_settings.Changed += SettingsChanged;
		TryLaunch();
		// Set only once setup succeeds, so a close request reaches _Notification and RequestQuit
		// instead of quitting at once.
		GetTree().AutoAcceptQuit = false;
	}
	private void SettingsChanged()
	{
		_client?.SetEnabled(_settings.ShareGameplayStatistics);
		// Re-sends the current run so a client enabled mid-run sees its state.
		if (_game.HasRun)
			Observe(_game.State);
		TryLaunch();
	}
	private void TryLaunch()
	{
		// The reporter sends at most once per instance, so repeated settings changes never post
		// twice.
		if (_settings.ShareGameplayStatistics || ProjectSettings.GetSetting(
			"game_statistics/launch_without_consent", false).AsBool())
			_ = _launch?.TryReportAsync(true);
		else
			_launch?.Cancel();
	}
	public void Observe(GameState state, bool newRun = false) => _client?.Observe(
		state.RunSeed, state.CurrentSubnet,
		state.Status switch
		{
			RunStatus.Defeated => "lost",
			RunStatus.Victory => "won",
			_ => "active"
		},
		newRun);
	public void Abandon() => _client?.Abandon();

	public override void _Process(double delta)
	{
		if (_client == null || _quitting) return;
		bool counts = _game.HasRun && GameSession.CountsActivePlay(
			GetTree().CurrentScene?.SceneFilePath ?? "", GetWindow().HasFocus(),
			GetTree().Paused,
			_game.State.Status == RunStatus.Active && !_game.SaveBlocked);
		_client.Tick(delta, counts);
		// Snapshot only on the change from counting to not counting, such as losing focus.
		if (_wasActive && !counts) _client.Snapshot();
		_wasActive = counts;
	}
	public override void _Notification(int what)
	{
		if (what == NotificationWMCloseRequest && _client is not null) RequestQuit();
	}
	public async void RequestQuit()
	{
		// A second close request while waiting is ignored.
		if (_quitting) return; _quitting = true;
		if (_client != null)
			await System.Threading.Tasks.Task.WhenAny(_client.CloseAsync(), System.Threading.Tasks.Task.Delay(200));
		GetTree().Quit();
	}
	public override void _ExitTree()
	{
		if (_client == null) return;
		_settings.Changed -= SettingsChanged;
		_launch?.Cancel();
		// Close is not awaited here because the node is leaving the tree.
		_ = _client.CloseAsync(); _client.Stop();
	}
}
