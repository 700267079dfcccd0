using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.Persistence;
using CyberHacker.Subnet;
using Godot;

namespace CyberHacker.Tests;

// A run through GameSession as the screens call it: menu, subnet map, loadout, rewards, services,
// transition, victory and defeat (issue 7).
public class RunTests
{
    private static GameSession NewRun()
    {
        var session = Play.Session(Play.Start());
        session.StartNewRun();
        return session;
    }

    // The run as it stands in run-save.json.
    private static GameState Saved(GameSession session) => session.InspectSave().State!;

    // SubnetView.StartPreparedHack, then the combat screen until the battle ends: the first
    // program that runs on the first living enemy, else end the turn. A mainframe's hostiles are
    // cut to 1 Integrity, so the starter kit takes it in one turn.
    private static BattleOutcome Fight(GameSession session, string serverId, int seed = 0, bool play = true)
    {
        var battle = session.PrepareBattle(serverId, session.Content, new Random(seed));
        if (session.State.Servers.Single(s => s.Id == serverId).Definition.Kind == ServerKind.Mainframe)
            foreach (var hostile in battle.State.Adversaries) hostile.Health = 1;
        battle.Start();
        for (int step = 0; battle.Outcome is null && step < 1000; step++)
        {
            if (battle.State.Phase == BattlePhase.EnemyTurn) { battle.ResolveEnemyTurn(); continue; }
            var target = battle.State.Adversaries.FirstOrDefault(a => a.Health > 0 && !a.IsIsolated)?.InstanceId;
            if (!play || !battle.State.CurrentHandProgramIds.Slots.OfType<RamProgram>().ToArray()
                    .Any(slot => battle.ExecuteProgramInstance(slot.InstanceId, target).Accepted))
                battle.EndPlayerTurn();
        }
        return battle.Outcome!;
    }

    // A won battle committed as CombatView.FinishIfNeeded does.
    private static void Win(GameSession session, string serverId, int seed = 0)
    {
        Assert.Equal(BattleOutcomeKind.Victory, Fight(session, serverId, seed).Kind);
        Assert.True(session.ApplyBattleOutcome(new Random(seed)));
    }

    // BattleRewardsView: every choice skipped, then CONTINUE.
    private static void SkipRewards(GameSession session)
    {
        var rewards = session.State.ActiveRewards!;
        session.PrepareRewards(rewards.BattleId);
        foreach (var choice in rewards.Choices) Assert.True(session.ResolveReward(rewards.BattleId, choice.Id, null!));
        Assert.True(session.ContinueAfterRewards(rewards.BattleId));
    }

    [Fact]
    public void NewRunStartsWithTheStarterKitOnSubnetOnesMap()
    {
        var session = NewRun();
        var first = session.State;
        session.StartNewRun();
        var state = session.State;

        Assert.NotEqual(first.RunSeed, state.RunSeed);
        Assert.Equal(["brute_force", "brute_force", "brute_force", "brute_force", "shield", "shield", "shield", "shield",
            "exploit", "codebreaker", "firewallbreaker"], state.OwnedProgramIds);
        Assert.Equal<string?>(["heal_small", "heal_small", null, null, null, null], state.LootLoadout);
        Assert.Equal((1, 30, 30, 0, 0), (state.CurrentSubnet, state.Integrity, state.MaxIntegrity, state.Credits, state.Alert));
        Assert.Equal(ServerCatalog.Load("res://Data/Servers/subnet_01.json").Select(s => s.Id), state.Servers.Select(s => s.Id));
        Assert.All(state.Servers, s => Assert.False(string.IsNullOrEmpty(s.IdentityName)));
        Assert.Equal("res://Scenes/Subnet/Subnet.tscn", session.ContinueScene);
        Assert.Equal(state.RunSeed, Saved(session).RunSeed);
        Assert.Equal("Abandoned", session.PlayerStats!.Runs[PlayerStatsStore.RunId(first.RunSeed)].Outcome);

        // The menu's NEW RUN during a battle is refused and keeps the run.
        session.PrepareBattle("node_02", session.Content);
        Assert.Throws<InvalidOperationException>(session.StartNewRun);
        Assert.Same(state, session.State);
    }

    [Fact]
    public void SubnetMapLocksByAlertAndKeepsTheSelection()
    {
        var session = NewRun();
        var state = session.State;
        var servers = state.Servers;
        var mainframe = servers.Single(s => s.Definition.Kind == ServerKind.Mainframe);
        session.InitializePrototype();
        Assert.Same(servers, state.Servers);
        Assert.Equal(ServerState.Locked, mainframe.State);
        Assert.Equal("Mainframe unlocks at Alert 10.", SubnetRules.GetLockReason(mainframe.Definition, state.Alert));
        Assert.All(servers.Where(s => s != mainframe), s => Assert.True(s.IsAttackable));

        // The locked mainframe can't be breached, and nothing is registered.
        session.SelectedSubnetServerId = mainframe.Id;
        Assert.Throws<InvalidOperationException>(() => session.PrepareBattle(mainframe.Id, session.Content));
        Assert.Null(state.ActiveBattleId);

        // Five Normal servers raise Alert by 2 each, to 10.
        string[] hacked = ["node_03", "node_04", "node_05", "node_06", "node_07"];
        foreach (var id in hacked)
        {
            session.SelectedSubnetServerId = id;
            Win(session, id);
            SkipRewards(session);
        }
        Assert.Equal(("node_07", 10), (session.SelectedSubnetServerId, state.Alert));
        Assert.True(mainframe.IsAttackable);
        Assert.All(servers.Where(s => hacked.Contains(s.Id)), s => Assert.Equal(ServerState.Hacked, s.State));
        Assert.All(servers.Where(s => s != mainframe && !hacked.Contains(s.Id)), s =>
        {
            Assert.Equal(ServerState.Locked, s.State);
            Assert.Equal("Maximum Alert: ordinary servers are locked.", SubnetRules.GetLockReason(s.Definition, state.Alert));
        });
        Assert.Equal(10, Saved(session).Alert);
    }

    [Fact]
    public void WonBattleIsCommittedToTheRun()
    {
        var session = NewRun();
        var state = session.State;
        var outcome = Fight(session, "node_02");
        Assert.True(session.ApplyBattleOutcome(new Random(0)));

        var rewards = state.ActiveRewards!;
        Assert.Equal(outcome.BattleId, rewards.BattleId);
        Assert.Equal(40 + outcome.StolenCredits, state.Credits);
        Assert.Equal((1, 1, 1), (state.Alert, state.Statistics.ServersBreached, state.Statistics.EnemiesDefeated));
        Assert.Equal(ServerState.Hacked, state.Servers.Single(s => s.Id == "node_02").State);
        Assert.Equal("res://Scenes/Rewards/BattleRewards.tscn", session.ContinueScene);
        Assert.Null(session.ActiveCoordinator);
        var saved = Saved(session);
        Assert.Equal((state.Credits, rewards.BattleId), (saved.Credits, saved.ActiveRewards!.BattleId));

        // The outcome is applied once, and no battle starts during the review.
        Assert.False(session.ApplyBattleOutcome());
        Assert.Throws<InvalidOperationException>(() => session.PrepareBattle("node_01", session.Content));
        Assert.Equal((40 + outcome.StolenCredits, 1), (state.Credits, state.Statistics.ServersBreached));
    }

    // node_01 with seed 1 leaves a Neural Dump to take.
    private static GameSession RunWithNeuralDump()
    {
        var session = NewRun();
        Win(session, "node_01", 1);
        var rewards = session.State.ActiveRewards!;
        session.PrepareRewards(rewards.BattleId);
        Assert.Equal("neural_dump", rewards.Choices.Single().LootId);
        Assert.True(session.ResolveReward(rewards.BattleId, 0, "neural_dump"));
        Assert.True(session.ContinueAfterRewards(rewards.BattleId));
        return session;
    }

    [Fact]
    public void LootLoadoutIsSetAndSaved()
    {
        var session = RunWithNeuralDump();
        var state = session.State;
        Assert.Equal<string?>(["heal_small", "heal_small", null, null, null, null], state.LootLoadout);

        // LootLoadoutDialog's SAVE / CLOSE.
        string?[] draft = ["neural_dump", null, "heal_small", null, null, "heal_small"];
        Assert.True(session.CanOpenLoadout);
        Assert.True(state.TrySetLootLoadout(draft, session.Content).Success);
        Assert.True(session.Checkpoint());
        Assert.Equal<string?>(draft, state.LootLoadout);
        Assert.Equal<string?>(draft, Saved(session).LootLoadout);

        // Seven slots, or a third copy of an item owned twice, are refused and change nothing.
        Assert.Equal("Exactly six slot positions are required.",
            state.TrySetLootLoadout([.. draft, "heal_small"], session.Content).Message);
        Assert.False(state.TrySetLootLoadout(["heal_small", "heal_small", "heal_small", null, null, null], session.Content).Success);
        Assert.Equal<string?>(draft, state.LootLoadout);
    }

    [Fact]
    public void BreachTakesTheSavedLoadoutIntoTheBattle()
    {
        var session = NewRun();
        var state = session.State;
        string?[] draft = [null, "heal_small", null, null, null, null];
        Assert.True(state.TrySetLootLoadout(draft, session.Content).Success);
        Assert.True(session.Checkpoint());

        var battle = session.PrepareBattle("node_01", session.Content);
        Assert.Equal((battle.BattleId, battle.State), (state.ActiveBattleId, session.ActiveBattle));
        Assert.Equal<string?>(draft, battle.State.LootSlots);
        Assert.Equal<string?>(draft, Saved(session).LootLoadout);

        // During the battle the loadout is closed and nothing is saved.
        Assert.False(session.CanOpenLoadout);
        Assert.False(state.TrySetLootLoadout(new string?[6], session.Content).Success);
        Assert.False(session.Checkpoint());

        // A battle that fails to open is cancelled (SubnetView.StartPreparedHack).
        Assert.True(session.CancelPreparedBattle());
        Assert.Null(state.ActiveBattleId);
        Assert.True(session.CanOpenLoadout);
        Assert.Equal<string?>(draft, state.LootLoadout);
    }

    [Fact]
    public void DropLootRemovesOneCopyAndItsSurplusSlot()
    {
        var session = NewRun();
        Win(session, "node_01", 1);
        Assert.False(session.DropLoot("heal_small").Success);
        SkipRewards(session);
        var state = session.State;
        int credits = state.Credits;

        var dropped = session.DropLoot("heal_small");
        Assert.Equal((true, "Dropped one Minor Repair Kit."), (dropped.Success, dropped.Message));
        Assert.Equal(["heal_small"], state.OwnedLootIds);
        Assert.Equal<string?>(["heal_small", null, null, null, null, null], state.LootLoadout);
        Assert.True(session.DropLoot("heal_small").Success);
        Assert.Empty(Saved(session).OwnedLootIds);
        Assert.Equal(credits, state.Credits);

        // Loot no longer owned, or unknown, can't be dropped.
        Assert.Equal("This Loot is no longer owned.", session.DropLoot("heal_small").Message);
        Assert.Equal("Unknown Loot item.", session.DropLoot("no_such_loot").Message);
    }
}
