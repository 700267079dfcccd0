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
        Assert.Equal(["heal_small", "heal_small", null, null, null, null], state.LootLoadout);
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
}
