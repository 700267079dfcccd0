using System.Reflection;
using System.IO;
using System.Text.Json.Nodes;
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.Host;
using CyberHacker.Persistence;
using CyberHacker.UI;
using Godot;

namespace CyberHacker.Tests;

// The checkpoint, settings and records as the menu, the screens and the next start read them.
public class SaveTests
{
    /// <summary>
    /// The scene ContinueScene names for a run resumed inside a subnet; the active-time test also
    /// sets it as the current scene's path.
    /// </summary>
    const string SubnetScene = "res://Scenes/Subnet/Subnet.tscn";

    [Fact]
    public void MenuSummaryShowsNoRunThenTheSavedOne()
    {
        var (_, session) = Start();
        // Before any run is started, the summary carries this exact diagnostic, and ContinueRun
        // returns false rather than throwing.
        var none = session.InspectSave();
        Assert.Equal("No saved run.", none.Diagnostic);
        Assert.False(none.CanContinue);
        Assert.False(session.ContinueRun());

        // StartNewRun writes the first checkpoint, so the next summary can continue a run on
        // subnet 1 with an empty diagnostic.
        session.StartNewRun();
        var saved = session.InspectSave();
        Assert.True(saved.CanContinue);
        Assert.Equal("", saved.Diagnostic);
        Assert.Equal((session.State.RunSeed, 1, session.State.Integrity, session.State.Credits, session.State.Alert),
            (saved.State!.RunSeed, saved.State.CurrentSubnet, saved.State.Integrity, saved.State.Credits, saved.State.Alert));
    }

    [Fact]
    public void ContinueAtTheNextStartRestoresTheSameRun()
    {
        var (tree, session) = Start();
        session.StartNewRun();
        // Dropping loot changes the state and writes a checkpoint, so the restored run must show
        // the loot already gone.
        Assert.True(session.DropLoot("heal_small").Success);
        var before = session.State;

        (_, session) = Restart(tree);
        // After a restart no run is loaded until ContinueRun reads the checkpoint.
        Assert.False(session.HasRun);
        Assert.True(session.ContinueRun());
        Assert.True(session.HasRun);
        Assert.Equal(SubnetScene, session.ContinueScene);
        Assert.Equal(before.RunSeed, session.State.RunSeed);
        Assert.Equal(before.OwnedProgramIds, session.State.OwnedProgramIds);
        Assert.Equal(before.OwnedLootIds, session.State.OwnedLootIds);
        Assert.Equal(before.LootLoadout, session.State.LootLoadout);
        // Each server is projected to a tuple with its enemy ids joined into one string, so the
        // two sequences compare by value.
        Assert.Equal(before.Servers.Select(s => (s.Id, s.State, s.IdentityName, string.Join(",", s.Definition.EnemyIds))),
            session.State.Servers.Select(s => (s.Id, s.State, s.IdentityName, string.Join(",", s.Definition.EnemyIds))));
    }

    [Fact]
    public void AbandonDiscardsTheSaveAndTheActiveRecord()
    {
        var (tree, session) = Start();
        session.StartNewRun();
        // The record key comes from the seed, taken while the run is still loaded, because HasRun
        // is false after AbandonRun.
        string run = PlayerStatsStore.RunId(session.State.RunSeed);
        session.AbandonRun();

        Assert.False(session.HasRun);
        // Neither the checkpoint nor its .bak copy may be left behind.
        Assert.False(File.Exists(User("run-save.json")) || File.Exists(User("run-save.json.bak")));
        Assert.Equal("No saved run.", session.InspectSave().Diagnostic);
        (_, session) = Restart(tree);
        // The record is read on a fresh start, and InspectSave is called before PlayerStats is
        // read.
        session.InspectSave();
        Assert.Equal("Abandoned", session.PlayerStats!.Runs[run].Outcome);
    }

    [Fact]
    public void ResultsOfAWonRunOpenVictory()
    {
        var (tree, session) = WinRun();
        long seed = session.State.RunSeed;

        (_, session) = Restart(tree);
        // A won run cannot be continued, but ViewResults still loads it and points at the Victory
        // scene.
        Assert.False(session.InspectSave().CanContinue);
        Assert.False(session.ContinueRun());
        Assert.True(session.ViewResults());
        Assert.Equal(seed, session.State.RunSeed);
        Assert.Equal("res://Scenes/Progression/Victory.tscn", session.ContinueScene);
        // After a restart the victory reveal is not offered again.
        Assert.False(session.ConsumeVictoryReveal());
        Assert.Equal((1L, 5), (session.PlayerStats!.Lifetime.RunsWon, session.PlayerStats.Lifetime.HighestSubnet));
    }

    [Fact]
    public void ResultsOfALostRunOpenDefeat()
    {
        var (tree, session) = Start();
        session.StartNewRun();
        // The hardest attackable server is chosen so that a player who only repairs loses.
        var server = session.State.Servers.Where(s => s.IsAttackable).MaxBy(s => s.Definition.Difficulty)!;
        Assert.Equal(BattleOutcomeKind.Defeat, Fight(session, server.Id, passive: true));
        // The used loot is read from the outcome before ApplyBattleOutcome; a passive fight
        // repairs at least once.
        int used = session.ActiveCoordinator!.Outcome.ConsumedLootIds.Count;
        Assert.True(used > 0);
        Assert.True(session.ApplyBattleOutcome());

        (_, session) = Restart(tree);
        Assert.False(session.ContinueRun());
        Assert.True(session.ViewResults());
        Assert.Equal(RunStatus.Defeated, session.State.Status);
        Assert.Equal(server.Id, session.State.DefeatServerId);
        Assert.Equal("res://Scenes/Progression/Defeat.tscn", session.ContinueScene);
        Assert.Equal(1L, session.PlayerStats!.Lifetime.RunsLost);
        // The run starts with two loot items, so if one was used in the battle, 2 − 1 = 1 item
        // remains after the reload.
        Assert.Equal(2 - used, session.State.OwnedLootIds.Count);
    }

    [Fact]
    public void StoreStockAndASaleAreKeptInTheCheckpoint()
    {
        var (tree, session) = Start();
        session.StartNewRun();
        // Marking the store hacked in the file opens it without a battle; ContinueRun after the
        // restart picks the change up.
        EditSave(save => Server(save, "store")["Hacked"] = true);
        (tree, session) = Restart(tree);
        Assert.True(session.ContinueRun());
        string store = session.State.Servers.Single(s => s.Definition.Kind == ServerKind.Store).Id;
        Assert.True(session.EnterService(store, ServerKind.Store).Success);
        // Every loot slot is emptied before heal_small is sold.
        Assert.True(session.State.TrySetLootLoadout(new string?[GameState.LootSlotCount], session.Content).Success);
        int credits = session.State.Credits;
        Assert.True(session.ServiceTransaction(ServerKind.Store,
            id => session.State.SellLoot(id, "heal_small", 2, session.Content)).Success);
        var offers = session.State.StoreStock.Select(o => (o.ContentId, o.DisplaySlot)).ToArray();
        Assert.NotEmpty(offers);

        (_, session) = Restart(tree);
        Assert.True(session.ContinueRun());
        Assert.Equal(offers, session.State.StoreStock.Select(o => (o.ContentId, o.DisplaySlot)));
        // The sale adds 37 credits and leaves one of the two loot items, and both survive the
        // restart.
        Assert.Equal((credits + 37, 1), (session.State.Credits, session.State.OwnedLootIds.Count));
    }

    [Fact]
    public void AFailedCheckpointBlocksPlayUntilRetrySaves()
    {
        var (tree, session) = Start();
        session.StartNewRun();
        // A directory at the temporary file's path makes the next checkpoint write fail.
        Directory.CreateDirectory(User("run-save.json.tmp"));

        Assert.True(session.DropLoot("heal_small").Success);
        // The failed checkpoint sets SaveBlocked and adds an overlay on canvas layer 100 whose
        // only label shows SaveDiagnostic.
        Assert.True(session.SaveBlocked);
        var overlay = Nodes(session).OfType<CanvasLayer>().Single();
        Assert.Equal(100, overlay.Layer);
        Assert.Equal(session.SaveDiagnostic, Nodes(overlay).OfType<Label>().Single().Text);
        Assert.False(session.CanOpenLoadout);
        // While blocked, ContinueRun returns false and StartNewRun throws
        // InvalidOperationException.
        Assert.False(session.ContinueRun());
        Assert.Throws<InvalidOperationException>(session.StartNewRun);
        // The disk still holds the last good checkpoint, taken before the drop, with both loot
        // items.
        Assert.Equal(2, session.InspectSave().State!.OwnedLootIds.Count);

        // With the directory gone, pressing RETRY SAVE and processing one frame writes the
        // checkpoint, clears the block and removes the overlay.
        Directory.Delete(User("run-save.json.tmp"));
        Press(Nodes(overlay).OfType<Button>().Single(b => b.Text == "RETRY SAVE"));
        Main.Process(tree, 1);
        Assert.False(session.SaveBlocked);
        Assert.Empty(Nodes(session).OfType<CanvasLayer>());
        Assert.Single(session.InspectSave().State!.OwnedLootIds);
    }

    [Fact]
    public void SettingsAreReadBackAtTheNextStart()
    {
        var (tree, _) = Start();
        var settings = tree.Root.GetNode<WindowModeController>("/root/WindowModeController");
        // The statistics prompt can begin only once; the second call returns false.
        Assert.True(settings.TryBeginStatisticsPrompt());
        Assert.False(settings.TryBeginStatisticsPrompt());
        settings.SetDisplayMode(true);
        settings.SetVolume(30);
        settings.SetMuted(true);
        settings.SetShareGameplayStatistics(true);

        (tree, _) = Restart(tree);
        settings = tree.Root.GetNode<WindowModeController>("/root/WindowModeController");
        // All four settings, including the nullable statistics choice, must come back from
        // settings.json after the restart.
        Assert.Equal((true, 30, true, (bool?)true), (settings.Settings.Fullscreen, settings.Settings.Volume,
            settings.Settings.Muted, settings.Settings.ShareGameplayStatistics));
        Assert.True(settings.Fullscreen);
        Assert.True(AudioServer.IsBusMute(AudioServer.GetBusIndex("SFX")));
        // The prompt stays closed at the next start because the answer was saved.
        Assert.False(settings.TryBeginStatisticsPrompt());
        settings.SetMuted(false);
        // Volume 30 is expected as an SFX volume of 0.3, to three decimal places, once the mute is
        // lifted.
        Assert.Equal(0.3f, tree.Root.GetNode<CyberHacker.Audio.AudioManager>("/root/AudioManager").SfxVolume, 3);
    }

    [Fact]
    public void OperativeRecordReadsRunsTotalsAndActiveTimeAfterQuit()
    {
        var (tree, session) = Start();
        session.StartNewRun();
        // The easiest combat server is chosen so that an active fight wins.
        var server = session.State.Servers.Where(s => s.IsAttackable && s.Definition.Kind == ServerKind.Combat).MinBy(s => s.Definition.Difficulty)!;
        Assert.Equal(BattleOutcomeKind.Victory, Fight(session, server.Id, passive: false));
        Assert.True(session.ApplyBattleOutcome());
        // The run's statistics are kept so they can be compared with the lifetime totals after the
        // restart.
        var statistics = session.State.Statistics;
        // With a current scene on the subnet path, the test expects 60 processed frames to count
        // as one active second.
        tree.CurrentScene = new Node { SceneFilePath = SubnetScene };
        Main.Process(tree, 60);
        // RequestQuit sets exit code 0; the frames processed afterwards must not add active time.
        tree.Root.GetNode<CyberHacker.Statistics.GameStatistics>("/root/GameStatistics").RequestQuit();
        Assert.Equal(0, tree.ExitCode);
        Main.Process(tree, 60);

        (_, session) = Restart(tree);
        session.InspectSave();
        // Lifetime is read from a new document that holds only a copy of the runs, so the asserted
        // totals are the ones those runs give.
        var record = new PlayerStatsDocument { Runs = session.PlayerStats!.Runs.ToDictionary(p => p.Key, p => p.Value) };
        var t = record.Lifetime;
        // One run started, one battle won, no run won, and the highest subnet is 1.
        Assert.Equal((1L, 1L, 0L, 1), (t.RunsStarted, t.BattlesWon, t.RunsWon, t.HighestSubnet));
        Assert.Equal((statistics.EnemiesDefeated, statistics.CreditsEarned), ((int)t.Kills, (int)t.CreditsEarned));
        Assert.True(t.Kills > 0);
        Assert.Equal(1.0, t.ActiveSeconds, 3);
        // Quitting leaves the run recorded as Active, not Abandoned.
        Assert.Equal("Active", record.Runs.Values.Single().Outcome);
    }

    [Fact]
    public void HostilesShownInCombatAreKeptInTheProfile()
    {
        var (tree, session) = Start();
        session.StartNewRun();
        // The profile is expected to hold exactly the distinct enemy ids of the prepared battle,
        // so this earlier presentation adds nothing beyond them.
        session.PresentHostile("sysadmin");
        var server = session.State.Servers.First(s => s.IsAttackable);
        session.PrepareBattle(server.Id, session.Content);
        foreach (var id in server.Definition.EnemyIds) session.PresentHostile(id);

        (_, session) = Restart(tree);
        session.InspectSave();
        Assert.Equal(server.Definition.EnemyIds.Distinct().Order(), session.Profile.EncounteredHostileIds.Order());
    }

    [Fact]
    public void AchievementsUnlockFromRunAndBattleFactsAndAreKept()
    {
        var (tree, session) = Start();
        session.StartNewRun();
        var server = session.State.Servers.Where(s => s.IsAttackable && s.Definition.Kind == ServerKind.Combat).MinBy(s => s.Definition.Difficulty)!;
        Assert.Equal(BattleOutcomeKind.Victory, Fight(session, server.Id, passive: false));
        bool flawless = session.ActiveCoordinator!.EventCounters.PlayerIntegrityDamage == 0;
        session.ApplyBattleOutcome();
        // First blood always unlocks after the win, while flawless unlocks only when the battle
        // dealt no integrity damage to the player.
        Assert.Contains("ACH_FIRST_BLOOD", session.Achievements!.Unlocked);
        Assert.Equal(flawless, session.Achievements.Unlocked.Contains("ACH_FLAWLESS"));

        (tree, session) = WinRun();
        (_, session) = Restart(tree);
        session.InspectSave();
        // Other ids are filtered out; the remaining four must appear in exactly this order.
        Assert.Equal(["ACH_SUBNET_01", "ACH_SUBNET_03", "ACH_SUBNET_05", "ACH_VICTORY"],
            session.Achievements!.Unlocked.Where(id => id is "ACH_SUBNET_01" or "ACH_SUBNET_03" or "ACH_SUBNET_05" or "ACH_VICTORY"));
    }

    // ---- the error paths the jobs rest on

    [Theory]
    [InlineData("{ not json", false)]
    [InlineData("version", true)]
    public void ADamagedOrUnsupportedSaveIsSetAsideAndTheBackupRestored(string damage, bool backup)
    {
        // One case damages the only checkpoint with invalid JSON; the other writes an unsupported
        // version after a second checkpoint has left the first as the backup.
        var (tree, session) = Start();
        session.StartNewRun();
        // The drop writes a second checkpoint, so the backup keeps the run from before the drop,
        // with two loot items.
        if (backup) Assert.True(session.DropLoot("heal_small").Success);
        if (damage == "version") EditSave(save => save["Version"] = 4);
        else File.WriteAllText(User("run-save.json"), damage);

        (_, session) = Restart(tree);
        var result = session.InspectSave();
        // The damaged file is moved aside under one run-save.json.invalid-* name.
        Assert.Single(Directory.GetFiles(ProjectSettings.UserDataDir, "run-save.json.invalid-*"));
        Assert.Equal(backup, result.CanContinue);
        Assert.Equal(backup, result.Recovered);
        // The diagnostic names the version problem first and ends with the restore notice when a
        // backup was used.
        if (damage == "version") Assert.StartsWith("Unsupported save version.", result.Diagnostic);
        if (backup) Assert.EndsWith("The previous checkpoint was restored.", result.Diagnostic);
        Assert.Equal(backup, session.ContinueRun());
        Assert.Equal(backup ? 2 : 0, session.State.OwnedLootIds.Count);
    }

    [Fact]
    public void AFolderThatCannotBeWrittenFailsTheNewRunAndBlocksCheckpoints()
    {
        var (_, session) = Start();
        session.StartNewRun();
        long seed = session.State.RunSeed;
        string file = User("not-a-folder");
        // A plain file where the save folder should be makes creating the directory fail.
        File.WriteAllText(file, "");
        session.ConfigurePersistence(Path.Combine(file, "run-save.json"));

        // The new run fails at the directory stage after three attempts, and the existing run and
        // its seed stay in place without blocking play.
        var error = Assert.Throws<RunSaveWriteException>(session.StartNewRun);
        Assert.Equal(("directory", 3), (error.Stage, error.Attempts));
        Assert.Equal(seed, session.State.RunSeed);
        Assert.False(session.SaveBlocked);

        // A checkpoint that fails during play blocks, and the diagnostic includes the earlier
        // error's message.
        Assert.True(session.DropLoot("heal_small").Success);
        Assert.True(session.SaveBlocked);
        Assert.Contains(error.Message, session.SaveDiagnostic);
    }

    [Theory]
    [InlineData("player-stats.json")]
    [InlineData("achievements.json")]
    public void ADamagedRecordIsSetAsideAndPlayGoesOn(string name)
    {
        var (tree, session) = Start();
        session.StartNewRun();
        // The record file is overwritten with a document of an unsupported version.
        File.WriteAllText(User(name), "{ \"Version\": 9 }");

        (_, session) = Restart(tree);
        Assert.True(session.ContinueRun());
        Assert.False(session.SaveBlocked);
        // The damaged record is moved aside unchanged while the run continues unblocked.
        string aside = Assert.Single(Directory.GetFiles(ProjectSettings.UserDataDir, name + ".invalid-*"));
        Assert.Equal("{ \"Version\": 9 }", File.ReadAllText(aside));
    }

    [Fact]
    public void DamagedSettingsStartWithTheDefaults()
    {
        var (tree, _) = Start();
        File.WriteAllText(User("settings.json"), "{ not json");

        (tree, _) = Restart(tree);
        var settings = tree.Root.GetNode<WindowModeController>("/root/WindowModeController").Settings;
        // Defaults: windowed, volume 50, unmuted, and no statistics choice made yet.
        Assert.Equal((false, 50, false, (bool?)null), (settings.Fullscreen, settings.Volume, settings.Muted, settings.ShareGameplayStatistics));
    }

    // ---- helpers

    static (SceneTree, GameSession) Start()
    {
        var tree = Play.Start();
        return (tree, Play.Session(tree));
    }

    // Closes the game (every node leaves the tree) and starts it again on the same user:// folder.
    static (SceneTree, GameSession) Restart(SceneTree tree)
    {
        tree.Root.Free();
        var next = Main.Start();
        return (next, Play.Session(next));
    }

    static string User(string name) => ProjectSettings.GlobalizePath("user://" + name);

    static void EditSave(Action<JsonNode> change)
    {
        // The session sees the edit only after a Restart reads the file again.
        var save = JsonNode.Parse(File.ReadAllText(User("run-save.json")))!;
        change(save);
        File.WriteAllText(User("run-save.json"), save.ToJsonString());
    }

    /// <summary>
    /// Single throws unless exactly one server in the saved run has the given template id.
    /// </summary>
    static JsonNode Server(JsonNode save, string template) =>
        save["RunState"]!["Servers"]!.AsArray().Single(s => (string?)s!["TemplateId"] == template)!;

    // Each subnet's mainframe is taken in the save (as a won mainframe battle leaves it); the next start
    // continues the run, which commits it, and the transition is entered, until the run is won.
    static (SceneTree, GameSession) WinRun()
    {
        var (tree, session) = Start();
        session.StartNewRun();
        // On the last subnet the continue ends the run as won, so the loop stops before expecting
        // another transition.
        for (int subnet = 1; subnet <= SubnetGenerator.TotalSubnets; subnet++)
        {
            EditSave(save => Server(save, "mainframe")["Hacked"] = true);
            (tree, session) = Restart(tree);
            Assert.True(session.ContinueRun());
            if (subnet == SubnetGenerator.TotalSubnets) break;
            // Taking subnet 1's mainframe makes the continue land on the transition scene with
            // CurrentSubnet 2.
            Assert.Equal((subnet + 1, "res://Scenes/Progression/SubnetTransition.tscn"), (session.State.CurrentSubnet, session.ContinueScene));
            (tree, session) = Restart(tree);
            Assert.True(session.ContinueRun());
            Assert.True(session.EnterNextSubnet());
            // After entering subnet 2, every server id starts with "s2-".
            Assert.All(session.State.Servers, s => Assert.StartsWith($"s{subnet + 1}-", s.Id));
        }
        Assert.Equal(RunStatus.Victory, session.State.Status);
        return (tree, session);
    }

    // The combat screen's calls: programs from RAM at the weakest enemy until none is accepted, then the
    // enemy turn; a passive player only repairs with loot when hurt and ends turns.
    static BattleOutcomeKind Fight(GameSession session, string serverId, bool passive)
    {
        // A fixed Random(1) makes each battle play out the same way on every test run.
        var battle = session.PrepareBattle(serverId, session.Content, new System.Random(1));
        battle.Start();
        // The fight stops after 50 turns, and Outcome! requires the battle to have ended by then.
        for (int turn = 0; battle.Outcome is null && turn < 50; turn++)
        {
            // A passive player uses loot slots in order only while integrity is below maximum.
            for (int slot = 0; passive && slot < GameState.LootSlotCount && battle.State.Integrity < battle.State.MaxIntegrity; slot++)
                battle.UseLootSlot(slot);
            // The loop body is empty because the condition does the work: Any stops at the first
            // accepted program, and the loop repeats until no program in the hand is accepted; the
            // target is the living, non-isolated adversary with the least health, or null if none.
            while (!passive && battle.State.CurrentHandProgramIds.Slots.OfType<RamProgram>().Any(p =>
                battle.ExecuteProgramInstance(p.InstanceId, battle.State.Adversaries
                    .Where(a => a.Health > 0 && !a.IsIsolated).MinBy(a => a.Health)?.InstanceId).Accepted)) { }
            battle.EndPlayerTurn();
            while (battle.State.Phase == BattlePhase.EnemyTurn && battle.Outcome is null) battle.ResolveEnemyTurn();
        }
        return battle.Outcome!.Kind;
    }

    /// <summary>
    /// Skip(1) leaves out the first node InTreeOrder lists.
    /// </summary>
    static IEnumerable<Node> Nodes(Node node) => node.InTreeOrder().Skip(1);

    /// <summary>
    /// Reads the non-public Pressed field by reflection and invokes it, running the attached
    /// handlers as a click would.
    /// </summary>
    static void Press(BaseButton button) => ((Action?)typeof(BaseButton)
        .GetField("Pressed", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(button))!();
}
