using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.Persistence;
using Godot;

namespace CyberHacker.Tests;

// Battles as the subnet map and the combat screen run them (SubnetView.StartPreparedHack, CombatView.3.cs).
public class BattleTests
{
    // A new run from the menu, its loadout confirmed as LootLoadoutDialog.Confirm does, then a hack
    // prepared on an attackable server with two enemies and started as CombatView._Ready does.
    static (GameSession Session, BattleCoordinator Battle) Breach(Action<GameSession>? before = null)
    {
        var session = Play.Session(Play.Start());
        session.StartNewRun();
        before?.Invoke(session);
        var run = session.State;
        Assert.True(run.TrySetLootLoadout(run.LootLoadout, session.Content).Success);
        Assert.True(session.Checkpoint());
        var server = run.Servers.First(s => s.IsAttackable && s.Definition.EnemyIds.Count == 2);
        var battle = session.PrepareBattle(server.Id, session.Content, new System.Random(1));
        Assert.True(battle.Start().Accepted);
        return (session, battle);
    }

    static int Ram(BattleCoordinator battle, string programId) =>
        battle.State.CurrentHandProgramIds.Slots.First(p => p?.ProgramId == programId)!.InstanceId;

    // EndTurn, then the enemy phase as RunAsync loops it.
    static void EndTurn(BattleCoordinator battle)
    {
        Assert.True(battle.EndPlayerTurn().Accepted);
        while (battle.State.Phase == BattlePhase.EnemyTurn && battle.Outcome == null) Assert.True(battle.ResolveEnemyTurn().Accepted);
    }

    static AdversaryBattleState Enemy(BattleCoordinator battle, int index) => battle.State.Adversaries[index];

    [Fact]
    public void BreachStartsTheFirstPlayerTurnAgainstTheServersEnemies()
    {
        var (game, battle) = Breach(session =>
        {
            // The mainframe is locked below Alert 10: nothing is registered.
            Assert.Throws<InvalidOperationException>(() => session.PrepareBattle("mainframe", session.Content));
            Assert.Null(session.ActiveCoordinator);
            Assert.Null(session.State.ActiveBattleId);
        });
        var server = game.State.Servers.Single(s => s.Id == battle.State.ServerId);
        Assert.Same(battle, game.ActiveCoordinator);
        Assert.Equal(battle.BattleId, game.State.ActiveBattleId);
        Assert.False(game.Checkpoint());
        Assert.True(System.IO.File.Exists(ProjectSettings.GlobalizePath("user://run-save.json")));
        Assert.Equal((BattlePhase.PlayerTurn, 1), (battle.State.Phase, battle.State.TurnNumber));
        Assert.Equal((3, 3, 0), (battle.State.Power, battle.State.MaxPower, battle.State.Firewall));
        Assert.Equal(5, battle.State.CurrentHandProgramIds.Count);
        Assert.Equal(game.State.OwnedProgramIds.Count - 5, battle.State.DeckProgramIds.Count);
        Assert.Equal(server.Definition.EnemyIds, battle.State.Adversaries.Select(a => a.TemplateId));
        Assert.All(battle.State.Adversaries, a => Assert.Equal(game.Content.Adversaries[a.TemplateId].Health, a.Health));
        Assert.Equal((30, 30), (battle.State.Integrity, battle.State.MaxIntegrity));
        Assert.False(battle.Start().Accepted);
    }

    [Fact]
    public void AProgramHitsTheSelectedTargetAndSpendsPower()
    {
        var (_, battle) = Breach();
        var (first, second) = (Enemy(battle, 0), Enemy(battle, 1));
        Assert.False(battle.SelectTarget(99).Accepted);
        Assert.True(battle.SelectTarget(second.InstanceId).Accepted);
        var (health, secondHealth) = (first.Health, second.Health);

        var played = Ram(battle, "brute_force");
        Assert.True(battle.ExecuteProgramInstance(played).Accepted);
        Assert.Equal(secondHealth - 3, second.Health);
        Assert.Equal(health, first.Health);
        Assert.Equal(2, battle.State.Power);
        Assert.Null(battle.State.CurrentHandProgramIds.Find(played));
        Assert.Equal(["brute_force"], battle.State.TrashHeapProgramIds);

        Assert.True(battle.ExecuteProgramInstance(Ram(battle, "shield")).Accepted);
        Assert.Equal((1, 5), (battle.State.Power, battle.State.Firewall));
        Assert.Equal("Target has no Firewall.", battle.ExecuteProgramInstance(Ram(battle, "firewallbreaker")).Error);
        Assert.True(battle.ExecuteProgramInstance(Ram(battle, "exploit"), first.InstanceId).Accepted);
        Assert.Equal(health - 5, first.Health);
        // No Power left: the last Brute Force stays in RAM.
        var last = Ram(battle, "brute_force");
        Assert.Equal("Insufficient Power.", battle.ExecuteProgramInstance(last).Error);
        Assert.NotNull(battle.State.CurrentHandProgramIds.Find(last));
        Assert.Equal(0, battle.State.Power);
    }
}
