/*
 * Holds the current run's GameState and the services around it: saving, battles, shop services,
 * loadout, rewards, subnet progress, statistics and achievements. Each change first checks that no
 * battle is active and that saving is not blocked. A successful change then calls Checkpoint,
 * which writes the state through RunSaveStore and passes it to statistics and achievements.
 * ConfigurePersistence creates every store. InspectSave and StartNewRun call it on demand, and
 * until it runs Checkpoint returns true without writing. A failed save sets SaveBlocked and shows
 * a full-screen retry overlay, which holds back most operations until a retry succeeds.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Persistence;
using CyberHacker.Statistics;

namespace CyberHacker.Game;

public partial class GameSession : Node
{
    /// <summary>
    /// Replaced as a whole by Install and AbandonRun; callers should not hold an old reference
    /// across those calls.
    /// </summary>
    public GameState State { get; private set; } = new();
    /// <summary>
    /// Null when the catalog or store could not be created; all achievement work is then skipped.
    /// </summary>
    public CyberHacker.Achievements.AchievementManager? Achievements { get; private set; }
    /// <summary>
    /// Facts from the last applied battle, tagged with the run seed, waiting for the next
    /// observation of that same run.
    /// </summary>
    private (long RunSeed, CyberHacker.Achievements.AchievementBattleFacts Facts)? _pendingAchievementBattle;

    private void ConfigureAchievements(string? runPath)
    {
        try
        {
            Achievements = new CyberHacker.Achievements.AchievementManager(
                CyberHacker.Achievements.AchievementManager.ReadCatalog(
                    FileAccess.GetFileAsString("res://Data/Achievements/achievements.json")),
                runPath is null ? ProjectSettings.GlobalizePath("user://achievements.json") : runPath + ".achievements.json");
        }
        catch (System.Exception exception)
        {
            Achievements = null;
            GD.PushWarning($"Achievements unavailable (RunSave unaffected): {exception.Message}");
        }

        // Dropped on every reconfiguration so facts from a previous store are never reported to
        // the new one.
        _pendingAchievementBattle = null;
    }

    /// <summary>
    /// Builds lifetime totals from the recorded runs and facts about the current state, then
    /// reports them together with any queued battle facts for this run.
    /// </summary>
    private void ObserveAchievements(GameState state)
    {
        if (Achievements is null || PlayerStats is null) return;
        try
        {
            // Only runs whose start was observed and whose history is complete count toward the
            // totals.
            var valid = PlayerStats.Runs.Values
                .Where(item => item.StartObserved && !item.IncompleteHistory).ToArray();
            long enemies = 0, credits = 0;
            foreach (var item in valid)
            {
                // Each addition is clamped to the room left below the cap. For example, enemies at
                // 95 plus a run with 10 adds min(5, 10) = 5, giving 100; later runs then add 0.
                enemies += System.Math.Min(100 - enemies, item.Collected.EnemiesDefeated);
                credits += System.Math.Min(10_000 - credits, item.Collected.CreditsEarned);
            }

            // True only when this run's own stats record exists, was observed from its start and
            // has complete history.
            bool trustedRun = PlayerStats.Runs.TryGetValue(
                    PlayerStatsStore.RunId(state.RunSeed), out var currentStats)
                && currentStats.StartObserved && !currentStats.IncompleteHistory;
            // Counts distinct owned ids that exist in Content and are not temporary programs;
            // unknown ids are ignored.
            int uniqueOwned = state.OwnedProgramIds.Distinct()
                .Count(id => Content.Programs.TryGetValue(id, out var program) && !program.IsTemporary);
            var facts = new CyberHacker.Achievements.AchievementFacts(
                enemies,
                credits,
                trustedRun,
                state.CurrentSubnet,
                state.CompletedSubnets,
                state.MainframeControlled,
                state.TransitionPending,
                state.Status == RunStatus.Victory,
                uniqueOwned,
                state.EquippedLootIds.Count());
            // Battle facts queued for a different run seed are not reported and are discarded
            // below.
            var battle = _pendingAchievementBattle is { } pending && pending.RunSeed == state.RunSeed
                ? pending.Facts : null;
            Achievements.Observe(facts, battle);
            _pendingAchievementBattle = null;
        }
        catch (System.Exception exception)
        {
            GD.PushWarning($"Achievement observation failed (RunSave unaffected): {exception.Message}");
        }
    }

    /// <summary>
    /// Marks the battle as a boss fight when its server is the Mainframe of the current subnet.
    /// </summary>
    private void QueueAchievementBattle(BattleOutcome outcome)
    {
        bool boss = State.Servers.Any(server =>
            server.Id == outcome.ServerId && server.Definition.Kind == ServerKind.Mainframe);
        _pendingAchievementBattle = new(
            State.RunSeed,
            new(outcome.Kind == BattleOutcomeKind.Victory,
                outcome.Integrity,
                outcome.EventCounters.PlayerIntegrityDamage,
                outcome.EventCounters.PlayerIntegrityRestored,
                boss));
    }

    public string? SelectedSubnetServerId { get; set; }
    public string? ActiveServiceServerId { get; private set; }

    public override void _Ready()
    {
        BetaBuild.LogStartup();
    }

    /// <summary>
    /// Refused during combat or while saving is blocked. The combined stock count taken before
    /// PrepareService serves as a cheap change check: a checkpoint is written only when the service
    /// was generated for the first time or the counts changed, e.g. 5 + 3 = 8 before and 9 after.
    /// </summary>
    public ServiceResult EnterService(string serverId, ServerKind kind)
    {
        if (ActiveBattle is not null || SaveBlocked)
        {
            return new(false, "Finish Combat or retry the checkpoint first.");
        }

        // Loads Content on first use so PrepareService has data to build stock from.
        InitializePrototype();
        int stockSignature = State.StoreStock.Count + State.CodeSmithStock.Count;
        bool initialized = State.ServicesGenerated(kind);
        var result = State.PrepareService(serverId, kind, Content);
        if (result.Success)
        {
            ActiveServiceServerId = serverId;
            SelectedSubnetServerId = serverId;
            if (!initialized
                || stockSignature
                    != State.StoreStock.Count + State.CodeSmithStock.Count)
            {
                Checkpoint();
            }
        }

        return result;
    }

    public bool CanUseActiveService(ServerKind kind)
    {
        return !SaveBlocked && ActiveBattle is null
               && State.CanUseService(ActiveServiceServerId, kind);
    }

    /// <summary>
    /// The command runs only while the active service is still usable and receives the recorded
    /// server id; only a successful command is checkpointed.
    /// </summary>
    public ServiceResult ServiceTransaction(
        ServerKind kind,
        System.Func<string, ServiceResult> command)
    {
        if (!CanUseActiveService(kind))
        {
            return new(false, "Service is no longer eligible.");
        }

        var result = command(ActiveServiceServerId!);
        if (result.Success) Checkpoint();
        return result;
    }

    public void LeaveService() => ActiveServiceServerId = null;
    /// <summary>
    /// Also false during combat or a blocked save, not only when the state forbids inspection.
    /// </summary>
    public bool CanOpenLoadout => !SaveBlocked && ActiveBattle is null
        && State.CanInspectLoadout;

    public LootDropResult DropLoot(string id)
    {
        if (!CanOpenLoadout)
            return new(false, "Loadout is unavailable during Combat or reward review.");
        var result = State.TryDropLoot(id, Content);
        if (result.Success) Checkpoint();
        return result;
    }

    public BattleState? ActiveBattle { get; private set; }
    public BattleCoordinator? ActiveCoordinator { get; private set; }
    public BattleContent Content { get; private set; } = null!;
    /// <summary>
    /// During a battle the coordinator's view of a program wins, so the value includes battle-time
    /// effects; otherwise the state resolves it from Content.
    /// </summary>
    public EffectiveProgram ResolveProgram(string id) => ActiveCoordinator?.ResolveProgram(id) ?? State.ResolveProgram(id, Content);

    /// <summary>
    /// Runs once until AbandonRun resets the flag. Starting programs are seeded only when the state
    /// owns none, so a loaded run is not reseeded.
    /// </summary>
    public void InitializePrototype()
    {
        if (_prototypeInitialized) return;
        Content = PrototypeContent.Load();
        if (State.OwnedProgramIds.Count == 0) PrototypeContent.SeedNewRun(State, Content);
        _prototypeInitialized = true;
    }

    private bool _prototypeInitialized;
    private RunSaveStore? _saveStore;
    private static PackedScene? _transitionScene;
    private static PackedScene? _victoryScene;
    /// <summary>
    /// A checkpoint must succeed before the coordinator exists, because Checkpoint refuses to save
    /// while a battle is active; the save therefore holds the pre-battle state. Both failures throw
    /// instead of returning false.
    /// </summary>
    public BattleCoordinator PrepareBattle(string serverId,
        BattleContent content, System.Random? random = null)
    {
        if (ActiveBattle is not null)
            throw new System.InvalidOperationException("A battle is already active.");
        if (!Checkpoint())
            throw new System.InvalidOperationException(
                "Combat cannot start until the checkpoint is saved.");

        var coordinator = BattleCoordinator.Create(State, serverId,
            content, random);
        ActiveCoordinator = coordinator;
        ActiveBattle = coordinator.State;
        return coordinator;
    }

    /// <summary>
    /// Only a battle still in Setup, with no outcome, can be cancelled.
    /// </summary>
    public bool CancelPreparedBattle()
    {
        if (ActiveCoordinator is null
            || ActiveCoordinator.State.Phase != BattlePhase.Setup
            || ActiveCoordinator.Outcome is not null)
        {
            return false;
        }

        // The state has to agree first; otherwise ClearBattle would throw while
        // State.ActiveBattleId is still set.
        if (!State.CancelPreparedBattle(ActiveCoordinator.BattleId))
            return false;

        ClearBattle();
        return true;
    }
    /// <summary>
    /// Applies the finished coordinator's outcome to the state, queues its achievement facts, and
    /// drops the battle. It then completes the run when the final Mainframe is taken, prepares
    /// rewards and checkpoints. Returns true once the outcome is applied, even if that checkpoint
    /// fails and sets SaveBlocked.
    /// </summary>
    public bool ApplyBattleOutcome(System.Random? rewardRandom = null)
    {
        var outcome = ActiveCoordinator?.Outcome;
        if (outcome is null || !State.TryApplyBattleOutcome(outcome, rewardRandom))
            return false;

        QueueAchievementBattle(outcome);
        ClearBattle();
        // Only the final subnet is finished here, and only with no reward review open. Earlier
        // subnets advance after rewards through ContinueAfterRewards.
        if (State.CurrentSubnet == SubnetGenerator.TotalSubnets && State.MainframeControlled
            && !State.HasPendingRewardReview)
        {
            FinishSubnetIfReady();
        }
        var rewards = State.ActiveRewards;
        if (rewards is not null)
        {
            // A refused preparation is ignored; the rewards stay in the state and can be prepared
            // later through PrepareRewards.
            try { State.PrepareRewards(rewards.BattleId); }
            catch (System.InvalidOperationException) { }
        }

        Checkpoint();
        return true;
    }

    /// <summary>
    /// Attaches a battle without a coordinator, so ClearBattle can later drop it without the
    /// ActiveBattleId check. The target must be attackable in the current subnet.
    /// </summary>
    public void AttachBattle(BattleState battle)
    {
        System.ArgumentNullException.ThrowIfNull(battle);
        if (State.HasPendingRewardReview)
            throw new System.InvalidOperationException(
                "Resolve rewards before entering another battle.");
        if (ActiveBattle is not null)
            throw new System.InvalidOperationException(
                "A battle is already active.");
        if (battle.SubnetNumber != State.CurrentSubnet
            || !State.Servers.Any(server =>
                server.Id == battle.ServerId && server.IsAttackable))
        {
            throw new System.InvalidOperationException(
                "Battle target is not attackable in the current subnet.");
        }

        ActiveBattle = battle;
    }

    public void ClearBattle()
    {
        // A coordinator battle can only be dropped after the state has cleared its ActiveBattleId,
        // so an unapplied outcome is not lost.
        if (ActiveCoordinator is not null
            && State.ActiveBattleId is not null)
        {
            throw new System.InvalidOperationException(
                "Finish or Jack Out and apply the outcome before clearing the battle.");
        }

        ActiveCoordinator = null;
        ActiveBattle = null;
    }
    /// <summary>
    /// One-shot flag: returns true at most once per completion, and only while the run is a Victory
    /// and saving works.
    /// </summary>
    public bool ConsumeVictoryReveal()
    {
        if (SaveBlocked || State.Status != RunStatus.Victory
            || !_victoryRevealPending)
        {
            return false;
        }

        _victoryRevealPending = false;
        return true;
    }
    private bool _victoryRevealPending;
    public bool SaveBlocked { get; private set; }
    public string SaveDiagnostic { get; private set; } = "";
    private string _loggedLoadDiagnostic = "";
    public bool HasRun => _prototypeInitialized;
    /// <summary>
    /// Checked in priority order: ended runs, then pending reward review, then a subnet transition,
    /// then a newly unlocked service, and finally the subnet map.
    /// </summary>
    public string ContinueScene
    {
        get
        {
            if (State.Status == RunStatus.Victory)
                return "res://Scenes/Progression/Victory.tscn";
            if (State.Status == RunStatus.Defeated)
                return "res://Scenes/Progression/Defeat.tscn";
            if (State.HasPendingRewardReview)
                return "res://Scenes/Rewards/BattleRewards.tscn";
            if (State.TransitionPending)
            {
                return "res://Scenes/Progression/SubnetTransition.tscn";
            }

            return NewlyUnlockedServiceScene ?? "res://Scenes/Subnet/Subnet.tscn";
        }
    }
    /// <summary>
    /// Returns the scene for the first server matching NewlyUnlockedServiceId that can still be
    /// used; a Store opens the Store scene and any other kind the CodeSmith scene.
    /// </summary>
    private string? NewlyUnlockedServiceScene
    {
        get
        {
            foreach (var server in State.Servers)
            {
                if (server.Id != State.NewlyUnlockedServiceId
                    || !State.CanUseService(server.Id, server.Definition.Kind))
                {
                    continue;
                }

                return server.Definition.Kind == ServerKind.Store
                    ? "res://Scenes/Services/Store.tscn"
                    : "res://Scenes/Services/CodeSmith.tscn";
            }

            return null;
        }
    }

    public void ConfigurePersistence(string? path = null)
    {
        FlushStatistics();
        ConfigureAchievements(path);
        PlayerStats = new(path is null
            ? ProjectSettings.GlobalizePath("user://player-stats.json")
            : path + ".stats.json");
        _transitionScene ??= GD.Load<PackedScene>(
            "res://Scenes/Progression/SubnetTransition.tscn");
        _victoryScene ??= GD.Load<PackedScene>(
            "res://Scenes/Progression/Victory.tscn");
        Content = PrototypeContent.Load();
        Profile = new(path is null
            ? ProjectSettings.GlobalizePath("user://player-profile.json")
            : path + ".profile.json");
        LogProfileDiagnostic();
        _saveStore = new(
            path ?? ProjectSettings.GlobalizePath("user://run-save.json"),
            Content,
            ServerCatalog.Load("res://Data/Servers/subnet_01.json"),
            PrototypeContent.LoadRunLevels());
    }
    public CyberHacker.Persistence.PlayerProfileStore Profile { get; private set; } = new(null);
    private string _loggedProfileDiagnostic = "";

    /// <summary>
    /// With no store but an in-memory run, the current state is returned without touching disk. A
    /// warning is logged only for a recovered or failed load whose diagnostic differs from the last
    /// one logged; a plain missing save is not warned.
    /// </summary>
    public RunLoadResult InspectSave()
    {
        if (_saveStore is null && HasRun)
        {
            return new(State, "", false);
        }

        if (_saveStore is null) ConfigurePersistence();
        var result = _saveStore!.Load();
        SaveDiagnostic = result.Diagnostic;
        if ((result.Recovered || (result.State is null && result.Diagnostic != "No saved run."))
            && result.Diagnostic.Length > 0
            && result.Diagnostic != _loggedLoadDiagnostic)
        {
            GD.PushWarning(
                $"Local run checkpoint load failed/recovered: {result.Diagnostic}");
        }
        _loggedLoadDiagnostic = result.Diagnostic;
        return result;
    }

    /// <summary>
    /// Builds the new state with a 64-bit seed from the cryptographic random generator and the
    /// first subnet. Save is not caught here, so a failure throws before Install and the current
    /// run stays in place.
    /// </summary>
    public void StartNewRun()
    {
        if (SaveBlocked || ActiveBattle is not null)
        {
            throw new System.InvalidOperationException(
                "Finish the pending checkpoint first.");
        }

        if (_saveStore is null) ConfigurePersistence();
        var state = new GameState(
            runSeed: System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(
                System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)));
        PrototypeContent.SeedNewRun(state, Content);
        state.GenerateSubnet(CreateSubnet(1, state.RunSeed));
        _saveStore!.Save(state, newRun: true); // Success before replacing the panel.
        ObserveStatistics(state, newRun: true);
        Install(state);
        SaveDiagnostic = "";
    }
    /// <summary>
    /// Without a store, an in-memory run can continue only while it is active and saving works.
    /// Otherwise the saved run is installed, a subnet left completed but not advanced is finished,
    /// and the result is saved again.
    /// </summary>
    public bool ContinueRun()
    {
        if (_saveStore is null && HasRun)
        {
            return !SaveBlocked && State.Status == RunStatus.Active;
        }

        if (SaveBlocked || ActiveBattle is not null)
            return false;

        var result = InspectSave();
        if (!result.CanContinue || result.State is null)
            return false;

        Install(result.State);
        FinishSubnetIfReady();
        Checkpoint();
        return true;
    }

    public bool ViewVictory() => ViewEndedRun(RunStatus.Victory);

    public bool ViewResults() => ViewEndedRun(null);

    /// <summary>
    /// A null requiredStatus accepts any ended run; Victory additionally requires that status.
    /// </summary>
    private bool ViewEndedRun(RunStatus? requiredStatus)
    {
        if (SaveBlocked || ActiveBattle is not null)
            return false;

        var result = InspectSave();
        if (result.State is null || result.State.Status == RunStatus.Active
            || requiredStatus is { } expected && result.State.Status != expected)
        {
            return false;
        }

        Install(result.State);
        return true;
    }

    private IReadOnlyList<ServerDefinition> CreateSubnet(int number, long runSeed)
    {
        return SubnetGenerator.Create(
            number,
            PrototypeContent.LoadRunLevels(),
            ServerCatalog.Load("res://Data/Servers/subnet_01.json"),
            Content,
            runSeed);
    }

    /// <summary>
    /// Does nothing until the Mainframe is controlled with no reward review or pending transition.
    /// The final subnet completes the run; any other subnet generates the next one from the same
    /// run seed. A refused commit throws.
    /// </summary>
    private void FinishSubnetIfReady()
    {
        if (State.Status != RunStatus.Active || !State.MainframeControlled
            || State.HasPendingRewardReview || State.TransitionPending)
        {
            return;
        }

        bool committed = State.CurrentSubnet == SubnetGenerator.TotalSubnets
            ? State.TryCompleteRun()
            : State.TryAdvanceSubnet(CreateSubnet(State.CurrentSubnet + 1, State.RunSeed));
        if (!committed)
            throw new System.InvalidOperationException("Subnet completion could not be committed.");
        // Arms the one-shot Victory reveal consumed by ConsumeVictoryReveal.
        _victoryRevealPending = State.Status == RunStatus.Victory;
        SelectedSubnetServerId = null;
        ActiveServiceServerId = null;
    }

    /// <summary>
    /// Moves into a subnet that is pending after a transition; the state decides if that is
    /// allowed.
    /// </summary>
    public bool EnterNextSubnet()
    {
        if (SaveBlocked || !State.EnterCurrentSubnet()) return false;
        Checkpoint();
        return true;
    }

    /// <summary>
    /// Abandons the save and every statistics record before resetting, so the abandoned run is
    /// recorded and flushed. Afterwards no run exists until InitializePrototype or a new run.
    /// </summary>
    public void AbandonRun()
    {
        if (SaveBlocked || ActiveBattle is not null)
        {
            throw new System.InvalidOperationException(
                "Finish the pending checkpoint first.");
        }

        _saveStore?.Abandon();
        GetNodeOrNull<GameStatistics>("/root/GameStatistics")?.Abandon();
        PlayerStats?.AbandonActiveRuns();
        FlushStatistics();
        State = new();
        _prototypeInitialized = false;
        ActiveCoordinator = null;
        ActiveBattle = null;
        ActiveServiceServerId = null;
        SelectedSubnetServerId = null;
        SaveDiagnostic = "No saved run.";
    }

    /// <summary>
    /// Clears the reveal flag and all battle and service selections so nothing from the previous
    /// run carries over, and reports the new state to statistics.
    /// </summary>
    private void Install(GameState state)
    {
        _victoryRevealPending = false;
        State = state;
        _prototypeInitialized = true;
        ObserveStatistics(state);
        ActiveCoordinator = null;
        ActiveBattle = null;
        ActiveServiceServerId = null;
        SelectedSubnetServerId = null;
    }

    /// <summary>
    /// Preparing the same rewards again returns true without a new checkpoint; only newly generated
    /// choices are saved.
    /// </summary>
    public bool PrepareRewards(System.Guid battleId)
    {
        if (SaveBlocked) return false;
        bool alreadyGenerated = State.ActiveRewards?.ChoicesGenerated == true;
        bool prepared = State.PrepareRewards(battleId);
        if (prepared && !alreadyGenerated) Checkpoint();
        return prepared;
    }

    public bool ResolveReward(System.Guid battleId, int choiceId, string selection)
    {
        if (SaveBlocked || !State.ResolveReward(battleId, choiceId, selection))
            return false;

        Checkpoint();
        return true;
    }

    /// <summary>
    /// After the last reward the subnet may be finished, and that progress is saved in the same
    /// checkpoint.
    /// </summary>
    public bool ContinueAfterRewards(System.Guid battleId)
    {
        if (SaveBlocked || !State.ContinueAfterRewards(battleId)) return false;
        FinishSubnetIfReady();
        Checkpoint();
        return true;
    }

    public bool Checkpoint()
    {
        // Combat/service uncertainty deliberately has no whole-state save path.
        if (ActiveBattle is not null || State.ActiveBattleId is not null)
            return false;
        // Before ConfigurePersistence nothing is written and the call counts as a success.
        if (_saveStore is null) return true;
        try
        {
            _saveStore.Save(State);
            // Statistics and achievements are only updated after the save succeeds, so they never
            // get ahead of the saved run.
            ObserveStatistics(State);
            SaveBlocked = false;
            SaveDiagnostic = "";
            _saveFailure?.QueueFree();
            _saveFailure = null;
            return true;
        }
        catch (System.Exception exception) when (RunSaveStore.Recoverable(exception))
        {
            GD.PushError($"Run checkpoint failed: {exception}");
            SaveBlocked = true;
            SaveDiagnostic =
                "Checkpoint could not be saved. Free disk space or restore access, then retry. "
                + "Closing now may lose unsaved progress.\n" + exception.Message;
            ShowSaveFailure();
            return false;
        }
    }

    /// <summary>
    /// Built once and reused; later failures only refresh the message. Layer 100 draws the overlay
    /// above game scenes.
    /// </summary>
    private void ShowSaveFailure()
    {
        if (_saveFailure is null)
        {
            _saveFailure = new CanvasLayer { Layer = 100 };
            AddChild(_saveFailure);
            var overlay = new ColorRect { Color = new(0.01f, 0.02f, 0.04f, .98f) };
            _saveFailure.AddChild(overlay);
            overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            var center = new CenterContainer();
            overlay.AddChild(center);
            center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            var box = new VBoxContainer { CustomMinimumSize = new(620, 0) };
            center.AddChild(box);
            _saveError = new()
            {
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            box.AddChild(_saveError);
            var retry = new Button { Text = "RETRY SAVE" };
            box.AddChild(retry);
            // Every focus neighbour points back at the button, so keyboard or gamepad focus cannot
            // leave the overlay.
            retry.FocusNext = retry.FocusPrevious
                = retry.FocusNeighborLeft = retry.FocusNeighborRight
                = retry.FocusNeighborTop = retry.FocusNeighborBottom = retry.GetPath();
            // A successful retry clears SaveBlocked and frees this overlay inside Checkpoint.
            retry.Pressed += () => Checkpoint();
            retry.GrabFocus();
        }

        _saveError!.Text = SaveDiagnostic;
    }
    private CanvasLayer? _saveFailure;
    private Label? _saveError;

    /// <summary>
    /// Each distinct profile diagnostic is logged once; an empty one resets tracking so a repeat
    /// failure logs again.
    /// </summary>
    private void LogProfileDiagnostic()
    {
        if (Profile.Diagnostic.Length > 0
            && Profile.Diagnostic != _loggedProfileDiagnostic)
        {
            GD.PushWarning(
                $"Local player profile persistence failed: {Profile.Diagnostic}");
        }
        _loggedProfileDiagnostic = Profile.Diagnostic;
    }

    /// <summary>
    /// Records an encounter only during a coordinated battle and only for ids known in Content.
    /// </summary>
    public void PresentHostile(string id)
    {
        if (ActiveCoordinator is null
            || !Content.Adversaries.ContainsKey(id)) return;
        Profile.Encounter(id);
        LogProfileDiagnostic();
    }
    public CyberHacker.Persistence.PlayerStatsStore? PlayerStats { get; private set; }

    /// <summary>
    /// Updates player stats before achievements, because ObserveAchievements reads those stats,
    /// then updates the global statistics node and flushes.
    /// </summary>
    private void ObserveStatistics(GameState state, bool newRun = false)
    {
        PlayerStats?.Observe(state.RunSeed, state.Statistics, state.Status,
            state.CurrentSubnet, newRun);
        ObserveAchievements(state);
        GetNodeOrNull<GameStatistics>("/root/GameStatistics")
            ?.Observe(state, newRun);
        FlushStatistics();
    }

    /// <summary>
    /// Statistics failures are only warned about, once per distinct message, and never block the
    /// run save.
    /// </summary>
    private void FlushStatistics()
    {
        PlayerStats?.Flush();
        Achievements?.Flush();
        string diagnostic = PlayerStats?.Diagnostic ?? "";
        if (diagnostic.Length > 0 && diagnostic != _loggedStatsDiagnostic)
            GD.PushWarning($"Player statistics (RunSave unaffected): {diagnostic}");
        _loggedStatsDiagnostic = diagnostic;
    }

    /// <summary>
    /// Scenes where elapsed time counts as active play; menus and end-of-run scenes are not listed.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string>
        ActiveScenes = new()
    {
        "res://Scenes/Subnet/Subnet.tscn",
        "res://Scenes/Combat/Combat.tscn",
        "res://Scenes/Loadout/PlayerLoadout.tscn",
        "res://Scenes/Rewards/BattleRewards.tscn",
        "res://Scenes/Services/Store.tscn",
        "res://Scenes/Services/CodeSmith.tscn",
        "res://Scenes/Progression/SubnetTransition.tscn"
    };

    /// <summary>
    /// Counts only while the window is focused, the game is not paused, the run is active and the
    /// current scene is listed.
    /// </summary>
    public static bool CountsActivePlay(string scene, bool focused,
        bool paused, bool activeRun) =>
        focused && !paused && activeRun && ActiveScenes.Contains(scene);

    public override void _Process(double delta)
    {
        if (PlayerStats is null || !HasRun) return;
        string scene = GetTree().CurrentScene?.SceneFilePath ?? "";
        if (CountsActivePlay(scene, GetWindow().HasFocus(), GetTree().Paused,
                State.Status == RunStatus.Active && !SaveBlocked))
        {
            // Each frame adds at most 0.25 s, so a 2-second hitch counts as 0.25 s.
            PlayerStats.AddActiveSeconds(State.RunSeed, System.Math.Min(delta, .25));
        }
        // The flush timer runs whether or not play time counted, flushing about every 30 seconds.
        _statsFlushElapsed += delta;
        if (_statsFlushElapsed >= 30)
        {
            _statsFlushElapsed = 0;
            FlushStatistics();
        }
    }

    private double _statsFlushElapsed;
    private string _loggedStatsDiagnostic = "";

    /// <summary>
    /// Flushes pending statistics and achievements when the node leaves the tree.
    /// </summary>
    public override void _ExitTree() => FlushStatistics();
}
