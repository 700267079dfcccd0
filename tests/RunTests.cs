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
}
