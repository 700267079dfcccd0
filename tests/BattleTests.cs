/*
 * Drives battles through the game's own session and coordinator calls and checks the exact state,
 * errors and events they leave. Breach starts a run from the project's autoloads as the menu does,
 * checkpoints it and prepares a hack on a two-enemy server. Fight skips the session and builds a
 * bare GameState with the chosen programs, loot and a one-node subnet, then starts a battle on it
 * directly. Both hand the battle a System.Random seeded with 1, and the tests depend on the hands,
 * reveals and decks that follow from it. Small helpers find a program's RAM instance by id and run
 * an end turn through the whole enemy phase.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.Persistence;
using Godot;

namespace CyberHacker.Tests;

// Battles as the subnet map and the combat screen run them (SubnetView.StartPreparedHack, CombatView.Commands.cs).
public class BattleTests
{
    // A new run from the menu, its loadout confirmed as LootLoadoutDialog.Confirm does, then a hack
    // prepared on an attackable server with two enemies and started as CombatView._Ready does.
    static (GameSession Session, BattleCoordinator Battle) Breach(Action<GameSession>? before = null)
    {
        var session = Play.Session(Play.Start());
        session.StartNewRun();
        // The callback runs after StartNewRun but before the loadout is confirmed and
        // checkpointed, so owned loot or a loadout it sets is what the battle starts with.
        before?.Invoke(session);
        var run = session.State;
        // Re-applies the run's current loadout, which must succeed, and then the checkpoint must
        // succeed before a battle exists.
        Assert.True(run.TrySetLootLoadout(run.LootLoadout, session.Content).Success);
        Assert.True(session.Checkpoint());
        // Takes the first attackable server with exactly two enemy ids, so the tests can index
        // enemies 0 and 1.
        var server = run.Servers.First(s => s.IsAttackable && s.Definition.EnemyIds.Count == 2);
        var battle = session.PrepareBattle(server.Id, session.Content, new System.Random(1));
        Assert.True(battle.Start().Accepted);
        return (session, battle);
    }

    /// <summary>
    /// First throws when no RAM slot holds the program, so a missing program fails the test here;
    /// empty slots are null, hence p?.ProgramId.
    /// </summary>
    static int RamInstanceId(BattleCoordinator battle, string programId) =>
        battle.State.CurrentHandProgramIds.Slots.First(p => p?.ProgramId == programId)!.InstanceId;

    // EndTurn, then the enemy phase as RunAsync loops it.
    static void EndTurn(BattleCoordinator battle)
    {
        // Each enemy-phase step must be accepted; the loop stops when the phase leaves EnemyTurn
        // or when an outcome exists, so a battle that ends during the enemy phase stops it.
        Assert.True(battle.EndPlayerTurn().Accepted);
        while (battle.State.Phase == BattlePhase.EnemyTurn && battle.Outcome == null) Assert.True(battle.ResolveEnemyTurn().Accepted);
    }

    /// <summary>
    /// Index into the live roster, not an instance id; a defeated enemy leaves the roster, which
    /// shifts the later indices.
    /// </summary>
    static AdversaryBattleState Enemy(BattleCoordinator battle, int index) => battle.State.Adversaries[index];

    // The rules: a run owning just these programs and loot (equipped in this order) breaches a Normal
    // server of these enemies, as GameSession.PrepareBattle creates the battle, and starts it.
    static BattleCoordinator Fight(string[] enemies, string[] programs, params string?[] loot) => Fight(out _, enemies, programs, loot);

    /// <summary>
    /// The run is handed back so that a test can apply the outcome to it without a GameSession.
    /// </summary>
    static BattleCoordinator Fight(out GameState run, string[] enemies, string[] programs, params string?[] loot)
    {
        var content = PrototypeContent.Load();
        run = new GameState();
        foreach (var id in programs) run.AddOwnedProgram(id);
        foreach (var id in loot.OfType<string>()) run.AddOwnedLoot(id);
        // The loadout is padded with nulls to LootSlotCount, so a shorter list leaves the trailing
        // slots empty; the nulls were already skipped by OfType when the owned loot was added.
        Assert.True(run.TrySetLootLoadout([.. loot, .. new string?[GameState.LootSlotCount - loot.Length]], content).Success);
        // Its Credits reward of 60 is the 60 in the credit totals asserted after a Fight victory.
        run.GenerateSubnet([
            new() { Id = "node", Difficulty = ServerDifficulty.Normal, Rewards = new() { Credits = 60 }, EnemyIds = enemies },
            new() { Id = "mainframe", Kind = ServerKind.Mainframe, Difficulty = ServerDifficulty.VeryHard, EnemyIds = ["sysadmin"] }]);
        // Created directly, with no GameSession, so there is no checkpoint and no active session
        // battle.
        var battle = BattleCoordinator.Create(run, "node", content, new System.Random(1));
        Assert.True(battle.Start().Accepted);
        return battle;
    }

    /// <summary>
    /// Asserts that the call is accepted, so any rejection fails the test at this step.
    /// </summary>
    static void Execute(BattleCoordinator battle, string programId, int? target = null) =>
        Assert.True(battle.ExecuteProgramInstance(RamInstanceId(battle, programId), target).Accepted);

    [Fact]
    public void BreachStartsTheFirstPlayerTurnAgainstTheServersEnemies()
    {
        var (game, battle) = Breach(session =>
        {
            // The mainframe is locked below Alert 10: nothing is registered.
            Assert.Throws<InvalidOperationException>(() => session.PrepareBattle("mainframe", session.Content));
            Assert.Null(session.ActiveCoordinator);
            Assert.Null(session.State.ActiveBattleId);
            // A hack the Combat scene failed to open is cancelled before it starts.
            session.PrepareBattle("node_01", session.Content);
            Assert.True(session.CancelPreparedBattle());
            Assert.Null(session.State.ActiveBattleId);
        });
        // Inside the callback, with no checkpoint yet taken.
        var server = game.State.Servers.Single(s => s.Id == battle.State.ServerId);
        Assert.Same(battle, game.ActiveCoordinator);
        Assert.Equal(battle.BattleId, game.State.ActiveBattleId);
        // While the battle is active a checkpoint is refused, but the save written by Breach's
        // earlier checkpoint is still on disk.
        Assert.False(game.Checkpoint());
        Assert.True(System.IO.File.Exists(ProjectSettings.GlobalizePath("user://run-save.json")));
        Assert.Equal((BattlePhase.PlayerTurn, 1), (battle.State.Phase, battle.State.TurnNumber));
        // Turn 1 starts with 3 of 3 Power and no Firewall.
        Assert.Equal((3, 3, 0), (battle.State.Power, battle.State.MaxPower, battle.State.Firewall));
        Assert.Equal(5, battle.State.CurrentHandProgramIds.Count);
        // Five owned programs go to RAM and all the others make up the deck.
        Assert.Equal(game.State.OwnedProgramIds.Count - 5, battle.State.DeckProgramIds.Count);
        Assert.Equal(server.Definition.EnemyIds, battle.State.Adversaries.Select(a => a.TemplateId));
        // Every enemy starts at its template's full Health.
        Assert.All(battle.State.Adversaries, a => Assert.Equal(game.Content.Adversaries[a.TemplateId].Health, a.Health));
        Assert.Equal((30, 30), (battle.State.Integrity, battle.State.MaxIntegrity));
        // A started battle refuses a second Start and can no longer be cancelled.
        Assert.False(battle.Start().Accepted);
        Assert.False(game.CancelPreparedBattle());
    }

    [Fact]
    public void AProgramHitsTheSelectedTargetAndSpendsPower()
    {
        var (_, battle) = Breach();
        var (first, second) = (Enemy(battle, 0), Enemy(battle, 1));
        // An id that matches no enemy is refused as a target.
        Assert.False(battle.SelectTarget(99).Accepted);
        Assert.True(battle.SelectTarget(second.InstanceId).Accepted);
        var (firstHealth, secondHealth) = (first.Health, second.Health);

        var played = RamInstanceId(battle, "brute_force");
        Assert.True(battle.ExecuteProgramInstance(played).Accepted);
        // Brute Force does 3 to the selected second enemy, costs 1 Power (3 to 2), leaves RAM and
        // goes to the trash.
        Assert.Equal(secondHealth - 3, second.Health);
        Assert.Equal(firstHealth, first.Health);
        Assert.Equal(2, battle.State.Power);
        Assert.Null(battle.State.CurrentHandProgramIds.Find(played));
        Assert.Equal(["brute_force"], battle.State.TrashHeapProgramIds);

        // Shield costs 1 and gives 5 Firewall.
        Assert.True(battle.ExecuteProgramInstance(RamInstanceId(battle, "shield")).Accepted);
        Assert.Equal((1, 5), (battle.State.Power, battle.State.Firewall));
        // Firewall Breaker is refused against a target with no Firewall, and the refusal leaves
        // Power at 1.
        Assert.Equal("Target has no Firewall.", battle.ExecuteProgramInstance(RamInstanceId(battle, "firewallbreaker")).Error);
        // An explicit target wins over the selection: Exploit hits the first enemy for 5 and
        // spends the last Power.
        Assert.True(battle.ExecuteProgramInstance(RamInstanceId(battle, "exploit"), first.InstanceId).Accepted);
        Assert.Equal(firstHealth - 5, first.Health);
        // No Power left: the last Brute Force stays in RAM.
        var last = RamInstanceId(battle, "brute_force");
        Assert.Equal("Insufficient Power.", battle.ExecuteProgramInstance(last).Error);
        Assert.NotNull(battle.State.CurrentHandProgramIds.Find(last));
        Assert.Equal(0, battle.State.Power);
    }

    [Fact]
    public void SpoofAndTrashChoicesCanBeCancelledOrAnswered()
    {
        var (_, battle) = Breach();
        var (state, target) = (battle.State, Enemy(battle, 1));
        int health = target.Health;
        // RAM as a draw of owned Spoof, Garbage Collector and Data Recovery would leave it.
        foreach (var id in new[] { "spoof", "garbage_collector", "data_recovery" }) state.CurrentHandProgramIds.Add(id);
        // The trash is still empty, so Data Recovery has nothing to recover.
        Assert.Equal("No eligible Program in Trash.", battle.ExecuteProgramInstance(RamInstanceId(battle, "data_recovery")).Error);

        Assert.True(battle.SelectTarget(target.InstanceId).Accepted);
        var spoof = RamInstanceId(battle, "spoof");
        Assert.True(battle.ExecuteProgramInstance(spoof).Accepted);
        var reveal = battle.PendingDeckReveal!;
        // With seed 1, Spoof reveals these three deck copies in this order.
        Assert.Equal(["shield", "brute_force", "codebreaker"], reveal.Options.Select(o => o.Program.Definition.Id));
        // JackOut is refused while a reveal is pending.
        Assert.False(battle.JackOut().Accepted);
        // Cancelling closes the request, so selecting from it is refused, and it leaves Power at 3
        // and the target's health unchanged.
        Assert.True(battle.CancelDeckReveal(reveal.RequestId).Accepted);
        Assert.False(battle.SelectDeckReveal(reveal.RequestId, 1).Accepted);
        Assert.Equal((3, health), (state.Power, target.Health));

        Assert.True(battle.ExecuteProgramInstance(spoof).Accepted);
        // Option 1 is the revealed Brute Force. Power goes 3 − 1 for Spoof = 2, and 3 damage twice
        // costs the target 6.
        Assert.True(battle.SelectDeckReveal(battle.PendingDeckReveal!.RequestId, 1).Accepted);
        // Brute Force runs twice for free; Spoof is exiled and the unchosen copies are trashed.
        Assert.Equal((2, health - 6), (state.Power, target.Health));
        Assert.Null(state.CurrentHandProgramIds.Find(spoof));
        // The two unchosen reveals are trashed ahead of the Brute Force that ran.
        Assert.Equal(["shield", "codebreaker", "brute_force"], state.TrashHeapProgramIds);
        Assert.Equal(["shield", "brute_force", "shield"], state.DeckProgramIds);

        // Garbage Collector asks for a copy in the trash; picking Codebreaker removes it from
        // there, and Garbage Collector itself then goes to the trash.
        Assert.True(battle.ExecuteProgramInstance(RamInstanceId(battle, "garbage_collector")).Accepted);
        var choice = battle.PendingProgramSelection!;
        Assert.Equal(ProgramCopyZone.Trash, choice.Zone);
        var codebreaker = battle.GetPendingProgramTargets().Single(o => o.Program.Definition.Id == "codebreaker");
        Assert.True(battle.SelectProgramCopy(choice.RequestId, codebreaker.Selection).Accepted);
        Assert.Null(battle.PendingProgramSelection);
        Assert.Equal(["shield", "brute_force", "garbage_collector"], state.TrashHeapProgramIds);
        // A request that has been answered can't be answered again.
        Assert.False(battle.SelectProgramCopy(choice.RequestId, codebreaker.Selection).Accepted);
    }

    [Fact]
    public void EndTurnRunsTheEnemyPhaseAsIntendedAndBeginsTheNextTurn()
    {
        var (_, battle) = Breach();
        var state = battle.State;
        // There is no enemy phase to resolve during the player's turn.
        Assert.False(battle.ResolveEnemyTurn().Accepted);
        Assert.True(battle.ExecuteProgramInstance(RamInstanceId(battle, "shield")).Accepted);
        // Intents read before the turn ends are compared with what the enemies then do.
        var intents = state.Adversaries.Select(a => battle.GetEnemyIntent(a.InstanceId)!).ToArray();

        Assert.True(battle.EndPlayerTurn().Accepted);
        // Ending the turn drops unspent Power to 0, and programs are refused until the next player
        // turn.
        Assert.Equal((BattlePhase.EnemyTurn, 0), (state.Phase, state.Power));
        Assert.Equal("Not the player's turn.", battle.ExecuteProgramInstance(RamInstanceId(battle, "exploit")).Error);
        var actions = battle.ResolveEnemyTurn().Events.Where(e => e.Kind == BattleEventKind.EnemyAction).ToArray();

        // Equal priorities act in roster order, each as its intent showed.
        Assert.Equal(state.Adversaries.Select(a => (int?)a.InstanceId), actions.Select(e => e.EnemyId));
        Assert.Equal(intents.Select(i => i.Action.ToString()), actions.Select(e => e.ActionType.ToString()));
        int attack = intents.Where(i => i.Action == AdversaryActionType.Attack).Sum(i => i.Amount!.Value);
        Assert.Equal(attack, actions.Sum(e => e.ResolvedAttackAmount ?? 0));
        // The 5 Firewall from Shield absorbs first: a total attack of 7 leaves 30 − 2 = 28.
        Assert.Equal(30 - Math.Max(0, attack - 5), state.Integrity);
        // Each enemy has moved one step along its action list.
        Assert.All(state.Adversaries, a => Assert.Equal(1, a.CurrentActionIndex));

        Assert.Equal((BattlePhase.PlayerTurn, 2), (state.Phase, state.TurnNumber));
        // The next turn refills Power to 3 and clears Firewall. The trash holds 5 (the played
        // Shield plus the 4 left in RAM), 5 are drawn, and 1 remains in the deck.
        Assert.Equal((3, 0), (state.Power, state.Firewall));
        Assert.Equal((5, 5, 1), (state.CurrentHandProgramIds.Count, state.TrashHeapProgramIds.Count, state.DeckProgramIds.Count));
    }

    [Fact]
    public void LootIsUsedFromItsSlotAndConsumedCopiesLeaveTheRun()
    {
        var (game, battle) = Breach(session =>
        {
            session.State.AddOwnedLoot("raiseshields");
            // Raise Shields is added as owned before it is equipped in slot 1, between two Heal
            // Small copies.
            Assert.True(session.State.TrySetLootLoadout(["heal_small", "raiseshields", "heal_small", null, null, null], session.Content).Success);
        });
        var state = battle.State;
        // Heal Small is refused at full Integrity, and the empty slot 3 is refused as well.
        Assert.Equal("Loot has no effect right now.", battle.UseLootSlot(0).Error);
        Assert.Equal("Loot is not available.", battle.UseLootSlot(3).Error);
        Assert.True(battle.UseLootSlot(1).Accepted);
        // Raise Shields gives 10 Firewall.
        Assert.Equal(10, state.Firewall);
        state.SetIntegrity(15);
        // Heal Small repairs 10: 15 to 25.
        Assert.True(battle.UseLootSlot(0).Accepted);
        Assert.Equal(25, state.Integrity);
        // Used slots become empty; the unused third-slot copy stays equipped.
        Assert.Equal([null, null, "heal_small", null, null, null], state.LootSlots);

        Assert.True(battle.JackOut().Accepted);
        // Consumed ids are listed in the order the loot was used.
        Assert.Equal(["raiseshields", "heal_small"], battle.Outcome!.ConsumedLootIds);
        Assert.True(game.ApplyBattleOutcome());
        // Applying the outcome removes the consumed copies from the run, and the battle's
        // Integrity carries over to the run.
        Assert.Equal(["heal_small"], game.State.OwnedLootIds);
        Assert.Equal([null, null, "heal_small", null, null, null], game.State.LootLoadout);
        Assert.Equal(25, game.State.Integrity);
    }

    [Fact]
    public void JackOutEndsTheBattleAndLeavesTheServerUnhacked()
    {
        var (game, battle) = Breach();
        var state = battle.State;
        // Placed straight into RAM, since the run does not draw it.
        state.CurrentHandProgramIds.Add("phishingattack");
        Assert.True(battle.ExecuteProgramInstance(RamInstanceId(battle, "phishingattack")).Accepted);
        // Phishing puts 2 credits in the pending pot.
        Assert.Equal(2, state.PendingStolenCredits);
        Assert.True(battle.EndPlayerTurn().Accepted);
        // JackOut is refused during the enemy turn.
        Assert.False(battle.JackOut().Accepted);
        Assert.True(battle.ResolveEnemyTurn().Accepted);
        int integrity = state.Integrity;

        Assert.True(battle.JackOut().Accepted);
        Assert.Equal((BattleOutcomeKind.JackOut, BattlePhase.Finished), (battle.Outcome!.Kind, state.Phase));
        Assert.True(game.ApplyBattleOutcome());
        // An outcome can be applied only once.
        Assert.False(game.ApplyBattleOutcome());
        var run = game.State;
        Assert.Null(game.ActiveCoordinator);
        Assert.Equal(ServerState.Available, run.Servers.Single(s => s.Id == state.ServerId).State);
        // A jack out pays nothing: the 2 stolen credits are lost, Alert and Credits stay 0,
        // Integrity carries over and the jack out is counted.
        Assert.Equal((0, 0, integrity, 1), (run.Alert, run.Credits, run.Integrity, run.Statistics.JackOuts));
        Assert.False(run.HasPendingRewardReview);
        // After the outcome is applied, continuing leads back to the subnet map.
        Assert.Equal("res://Scenes/Subnet/Subnet.tscn", game.ContinueScene);
        // The same server can be breached again, at full strength.
        var again = game.PrepareBattle(state.ServerId, game.Content);
        // A new battle on the same server starts every enemy at full Health again.
        Assert.All(again.State.Adversaries, a => Assert.Equal(a.MaxHealth, a.Health));
    }

    [Fact]
    public void ADeadTargetCantBeSelectedAndVictoryPaysTheStolenCredits()
    {
        var (game, battle) = Breach();
        var state = battle.State;
        state.CurrentHandProgramIds.Add("phishingattack");
        Assert.True(battle.ExecuteProgramInstance(RamInstanceId(battle, "phishingattack")).Accepted);
        // At 3 Health, one Brute Force (3 damage) defeats each enemy.
        foreach (var enemy in state.Adversaries) enemy.Health = 3;
        var (first, second) = (Enemy(battle, 0).InstanceId, Enemy(battle, 1).InstanceId);
        Assert.True(battle.ExecuteProgramInstance(RamInstanceId(battle, "brute_force"), first).Accepted);
        // With one of two enemies down there is no outcome yet.
        Assert.Null(battle.Outcome);
        Assert.Equal("Target is not alive in this battle.", battle.SelectTarget(first).Error);
        Assert.True(battle.ExecuteProgramInstance(RamInstanceId(battle, "brute_force"), second).Accepted);
        Assert.Equal(BattleOutcomeKind.Victory, battle.Outcome!.Kind);

        Assert.True(game.ApplyBattleOutcome());
        // Victory pays the 60 server reward plus the 2 stolen credits.
        Assert.Equal((60 + 2, 2), (game.State.Credits, game.State.ActiveRewards!.StolenCredits));
    }

    [Fact]
    public void FirewallAbsorbsDamageBeforeIntegrity()
    {
        var battle = Fight(["firewall", "blackice", "blackice"], ["brute_force", "exploit", "shield", "backdoor", "codebreaker"]);
        var (state, wall) = (battle.State, Enemy(battle, 0));
        Execute(battle, "brute_force", wall.InstanceId);
        // Brute Force's 3 comes off Shields first, 6 to 3, and Health stays 20.
        Assert.Equal((3, 20), (wall.Shields, wall.Health));
        Execute(battle, "exploit", wall.InstanceId);
        // Exploit's 5 takes the last 3 Shields, and the 2 left over hit Health: 20 to 18.
        Assert.Equal((0, 18), (wall.Shields, wall.Health));
        // With Shields back at 6, Backdoor followed by Codebreaker takes 2 from Health and leaves
        // the Shields at 6.
        wall.Shields = 6;
        Execute(battle, "backdoor");
        Execute(battle, "codebreaker", wall.InstanceId);
        Assert.Equal((6, 16), (wall.Shields, wall.Health));

        EndTurn(battle);
        // Integrity falls by 3 twice in the first enemy phase: 30 to 24.
        Assert.Equal(30 - 3 - 3, state.Integrity);
        // 5 Firewall takes the first 5 of the attacks of 4, 4 and 4, and is gone at the next turn.
        Execute(battle, "shield");
        EndTurn(battle);
        // Attacks of 12 minus 5 Firewall: 24 − 12 + 5 = 17, and the Firewall is gone.
        Assert.Equal((24 - 12 + 5, 0), (state.Integrity, state.Firewall));
        // The 6 enemy Firewall damage is the 3 from Brute Force plus the 3 from Exploit on
        // Shields; the player's Firewall absorbed 5.
        Assert.Equal((3 + 3, 5), (battle.EventCounters.EnemyFirewallDamage, battle.EventCounters.PlayerFirewallAbsorbed));
    }

    [Fact]
    public void StatusesLastTheirTurns()
    {
        var battle = Fight(["blackice"], ["w0rm", "deadlock", "codebreaker", "brute_force", "brute_force"]);
        var (state, ice) = (battle.State, Enemy(battle, 0));
        // Health 50 keeps the Black ICE alive through every hit in this test.
        ice.Health = 50;
        // W0rm: Vulnerable through this player turn and the next; Deadlock: the next action is skipped.
        Execute(battle, "w0rm");
        Execute(battle, "deadlock");
        Execute(battle, "codebreaker");
        // First turn: 50 − 3 − 2 × 2 = 43.
        Assert.Equal(50 - 3 - 2 * 2, ice.Health);
        EndTurn(battle);
        // Deadlock cancels the first enemy attack, so Integrity stays 30.
        Assert.Equal(30, state.Integrity);
        Execute(battle, "brute_force");
        // Vulnerable still holds on the second player turn: Brute Force's 3 is doubled, so 43 − 6
        // = 37.
        Assert.Equal(43 - 3 * 2, ice.Health);
        EndTurn(battle);
        // The second enemy attack of 4 lands.
        Assert.Equal(30 - 4, state.Integrity);
        Execute(battle, "brute_force");
        // On the third turn Vulnerable is over: Brute Force does 3, and no effect remains.
        Assert.Equal(37 - 3, ice.Health);
        Assert.Empty(state.ActiveEffects);
    }

    [Fact]
    public void EnemiesActInPriorityOrderAsTheirIntentsShow()
    {
        var battle = Fight(["portscanner", "soc", "blackice"], ["shield", "shield", "shield", "shield", "shield"]);
        var state = battle.State;
        // Each turn behind 15 Firewall: the enemies in the order they acted, each attack as its intent foretold.
        (string?, int?)[] Turn()
        {
            // Three Shields a turn give 15 Firewall.
            for (int i = 0; i < 3; i++) Execute(battle, "shield");
            var intents = state.Adversaries.ToDictionary(a => (int?)a.InstanceId, a => battle.GetEnemyIntent(a.InstanceId)!);
            Assert.True(battle.EndPlayerTurn().Accepted);
            var actions = battle.ResolveEnemyTurn().Events.Where(e => e.Kind == BattleEventKind.EnemyAction).ToArray();
            // Each action must match the intent shown before the turn ended.
            Assert.Equal(actions.Select(e => $"{intents[e.EnemyId].Action} {intents[e.EnemyId].Amount}"), actions.Select(e => $"{e.ActionType} {e.ResolvedAttackAmount}"));
            return actions.Select(e => (e.ContentId, e.ResolvedAttackAmount)).ToArray();
        }
        // The Port Scanner's Vulnerable doubles the next attack; the SOC's Group Strengthen acts last
        // and doubles every attack of the next enemy phase.
        Assert.Equal([("portscanner", null), ("blackice", 6), ("soc", null)], Turn());
        // Black ICE's 6 is fully absorbed by the 15 Firewall.
        Assert.Equal(30, state.Integrity);
        Assert.Equal([("portscanner", 4), ("soc", 12), ("blackice", 8)], Turn());
        // The doubled attacks total 4 + 12 + 8 = 24, minus 15 Firewall: 30 − 24 + 15 = 21. The SOC
        // now acts ahead of the Black ICE.
        Assert.Equal(30 - 24 + 15, state.Integrity);
        // The third phase repeats the first.
        Assert.Equal([("portscanner", null), ("blackice", 6), ("soc", null)], Turn());
    }

    [Fact]
    public void ProgramsSpendAndRefundPower()
    {
        var battle = Fight(["firewall", "watchdog", "watchdog"], ["brute_force", "exploit", "firewallbreaker", "botnet", "botnet"]);
        var (state, wall, first, second) = (battle.State, Enemy(battle, 0), Enemy(battle, 1), Enemy(battle, 2));
        // Brute Force does 3 to the first Watchdog.
        Execute(battle, "brute_force", first.InstanceId);
        // A direct kill by Exploit refunds its Power, as does breaking a Firewall to 0.
        Execute(battle, "exploit", first.InstanceId);
        // Power goes 3 − 1 (Brute Force) − 1 (Exploit) + 1 refund for the kill = 2.
        Assert.Equal((0, 2), (first.Health, state.Power));
        Execute(battle, "firewallbreaker", wall.InstanceId);
        // Breaking the Firewall's Shields to 0 also refunds, so Power stays 2 and its Health stays
        // 20.
        Assert.Equal((0, 20, 2), (wall.Shields, wall.Health, state.Power));
        // Botnet spends all Power for 3 damage each.
        Execute(battle, "botnet", second.InstanceId);
        // Botnet at 2 Power deals 3 × 2 = 6 to the Watchdog's 8.
        Assert.Equal((8 - 6, 0), (second.Health, state.Power));
        // At 0 Power Botnet is refused.
        Assert.Equal("Botnet requires positive Power.", battle.ExecuteProgramInstance(RamInstanceId(battle, "botnet")).Error);
        // The defeated Watchdog has left the roster.
        Assert.Equal([wall.InstanceId, second.InstanceId], state.Adversaries.Select(a => a.InstanceId));
    }

    [Fact]
    public void EquippedPermanentLootShapesTheBattleFromItsStart()
    {
        var battle = Fight(["loginprompt", "firewall"], ["brute_force", "brute_force", "shield", "shield", "shield", "shield", "shield"],
            "firewall", "quantum_processor", "overclocked_ram", "aggressive_kernel", "ai_integrity_module", "packet_burst");
        var (state, prompt, wall) = (battle.State, Enemy(battle, 0), Enemy(battle, 1));
        // Auto Firewall 3, Max Power 4, one more Program in RAM, 1 damage a turn, +1 hit damage, +10 Max Integrity.
        Assert.Equal((3, 4, 4, 6), (state.Firewall, state.Power, state.MaxPower, state.CurrentHandProgramIds.Count));
        // Current Integrity starts at 29 against a Max of 40.
        Assert.Equal((29, 40), (state.Integrity, state.MaxIntegrity));
        // Using a permanent item's slot is refused.
        Assert.Equal("Permanent loot is applied at battle initialization.", battle.UseLootSlot(0).Error);
        Execute(battle, "brute_force", prompt.InstanceId);
        // Brute Force does 3 + 1 = 4: 10 to 6.
        Assert.Equal(10 - 4, prompt.Health);
        // Packet Burst: 6 fixed damage to each enemy, Firewall first.
        Assert.True(battle.UseLootSlot(5).Accepted);
        // Packet Burst's 6 defeats the Login Prompt at 6 and strips all the Firewall enemy's
        // Shields while its Health stays 20.
        Assert.Equal((0, 0, 0, 20), (prompt.Health, prompt.Shields, wall.Shields, wall.Health));
        EndTurn(battle);
        // The permanent effects hold on turn 2: Firewall 3 again, Power 4 and 6 programs in RAM.
        Assert.Equal((3, 4, 6), (state.Firewall, state.Power, state.CurrentHandProgramIds.Count));
    }

    [Fact]
    public void LootEffectsLastAsTheirItemsSay()
    {
        var battle = Fight(["blackice", "blackice"], ["brute_force", "brute_force", "brute_force", "brute_force", "brute_force"],
            "adrenaline_chip", "lockdown", "buddy", "buddy", "powerup");
        var (state, ice) = (battle.State, Enemy(battle, 0));
        ice.Health = 50;
        // Power Up is refused at full Power.
        Assert.Equal("Loot has no effect right now.", battle.UseLootSlot(4).Error);
        // Adrenaline Chip: double Program damage this turn, Weakened the next.
        Assert.True(battle.UseLootSlot(0).Accepted);
        Execute(battle, "brute_force", ice.InstanceId);
        // Brute Force's 3 is doubled: 50 − 6 = 44.
        Assert.Equal(50 - 6, ice.Health);
        // System Lockdown: every enemy skips its next action; Companion Protocol: 6 Firewall once a battle.
        Assert.True(battle.UseLootSlot(1).Accepted);
        Assert.True(battle.UseLootSlot(2).Accepted);
        // The second Companion Protocol is refused while the first is active; the first gave 6
        // Firewall.
        Assert.Equal("OneBattle loot is already active.", battle.UseLootSlot(3).Error);
        Assert.Equal(6, state.Firewall);
        EndTurn(battle);
        // Lockdown skips every enemy's action, so Integrity stays 30.
        Assert.Equal(30, state.Integrity);
        Execute(battle, "brute_force", ice.InstanceId);
        // On the Weakened turn Brute Force does only 1: 44 to 43.
        Assert.Equal(44 - 1, ice.Health);
        Assert.True(battle.UseLootSlot(4).Accepted);
        // Brute Force spent 1 (3 to 2), and Power Up brings Power back to 3.
        Assert.Equal(3, state.Power);
        EndTurn(battle);
        Execute(battle, "brute_force", ice.InstanceId);
        // On the third turn, with no effect left, Brute Force does 3: 43 to 40.
        Assert.Equal(43 - 3, ice.Health);
    }

    [Fact]
    public void PhishingStealsDoublingCreditsThatOnlyAVictoryPays()
    {
        var battle = Fight(out var run, ["watchdog"], ["phishingattack", "phishingattack", "phishingattack", "phishingattack", "brute_force"]);
        var state = battle.State;
        int Phish() => battle.ExecuteProgramInstance(RamInstanceId(battle, "phishingattack")).Events.Single(e => e.Kind == BattleEventKind.CreditsStolen).After;
        // Each Phishing doubles the total and adds 2: 0 to 2, 2 to 6, 6 to 14, and next 14 to 30.
        Assert.Equal([2, 6, 14], new[] { Phish(), Phish(), Phish() });
        EndTurn(battle);
        // The pot carries over between turns.
        Assert.Equal(30, Phish());
        // At 30 a further Phishing is refused.
        Assert.Equal("ACCESS LOCKED", battle.ExecuteProgramInstance(RamInstanceId(battle, "phishingattack")).Error);
        Enemy(battle, 0).Health = 3;
        Execute(battle, "brute_force");
        // Victory moves the pot into the outcome and resets the pending amount to 0.
        Assert.Equal((BattleOutcomeKind.Victory, 30, 0), (battle.Outcome!.Kind, battle.Outcome.StolenCredits, state.PendingStolenCredits));
        Assert.True(run.TryApplyBattleOutcome(battle.Outcome));
        // The 60 reward plus 30 stolen gives 90 credits, and all 90 count as earned.
        Assert.Equal((60 + 30, 30), (run.Credits, run.ActiveRewards!.StolenCredits));
        Assert.Equal(90, run.Statistics.CreditsEarned);
    }

    [Fact]
    public void RemoteExecutionRunsTheDeckTopForFreeAfterATargetIsChosen()
    {
        var battle = Fight(["blackice", "watchdog"], ["remote_execution"]);
        var (state, dog) = (battle.State, Enemy(battle, 1));
        // The deck gets exactly these two programs, since Remote Execution is the only owned one.
        state.DeckProgramIds.AddRange(["brute_force", "shield"]);
        var started = battle.ExecuteProgramInstance(RamInstanceId(battle, "remote_execution"));
        Assert.Contains(started.Events, e => e.Kind == BattleEventKind.RemoteTargetRequired);
        var pending = battle.PendingRemoteExecution!;
        // Power is already spent (3 to 1), and the deck keeps both programs until a target is
        // chosen.
        Assert.Equal((1, 2), (state.Power, state.DeckProgramIds.Count));
        // The turn can't end while a target is pending, and an unknown target is refused.
        Assert.False(battle.EndPlayerTurn().Accepted);
        Assert.False(battle.SelectRemoteExecutionTarget(pending.RequestId, 99).Accepted);

        var executed = battle.SelectRemoteExecutionTarget(pending.RequestId, dog.InstanceId);
        Assert.Equal(2, executed.Events.Count(e => e.Kind == BattleEventKind.ProgramExecuted && e.Detail == "REMOTE EXECUTION / FREE"));
        // Both programs run for free: Brute Force takes the Watchdog from 8 to 5, Shield adds 5
        // Firewall, and Power stays 1.
        Assert.Equal((8 - 3, 5, 1), (dog.Health, state.Firewall, state.Power));
        Assert.Null(battle.PendingRemoteExecution);
        // Remote Execution and both executed programs end up in the trash.
        Assert.Equal(["remote_execution", "brute_force", "shield"], state.TrashHeapProgramIds);
    }

    [Fact]
    public void MemoryLockRetainsAProgramInRamIntoTheNextTurn()
    {
        var battle = Fight(["blackice"], ["memory_lock", "exploit", "shield", "shield", "shield"]);
        var state = battle.State;
        var source = RamInstanceId(battle, "memory_lock");
        Assert.True(battle.ExecuteProgramInstance(source).Accepted);
        var cancelled = battle.PendingProgramSelection!;
        // The four targets are the other RAM programs, not Memory Lock itself.
        Assert.Equal(4, battle.GetPendingProgramTargets().Count);
        // A cancel works once; Memory Lock stays in RAM to be run again.
        Assert.True(battle.CancelProgramSelection(cancelled.RequestId).Accepted);
        Assert.False(battle.CancelProgramSelection(cancelled.RequestId).Accepted);
        Assert.NotNull(state.CurrentHandProgramIds.Find(source));

        Assert.True(battle.ExecuteProgramInstance(source).Accepted);
        var exploit = RamInstanceId(battle, "exploit");
        var option = battle.GetPendingProgramTargets().Single(o => o.Selection.RamInstanceId == exploit);
        Assert.True(battle.SelectProgramCopy(battle.PendingProgramSelection!.RequestId, option.Selection).Accepted);
        EndTurn(battle);
        // Memory Lock is exiled for this battle; the retained Exploit stays and the Firewalls are drawn again.
        Assert.True(state.CurrentHandProgramIds.Find(exploit)!.Retained);
        // The trash is empty because the three Shields discarded at the end of the turn were drawn
        // back.
        Assert.Equal(["exploit", "shield", "shield", "shield"], state.CurrentHandProgramIds.Order());
        Assert.Empty(state.TrashHeapProgramIds);
    }

    [Fact]
    public void PacketFilterBlocksNonAttackActionsForTwoEnemyPhasesAsTheIntentsShow()
    {
        var battle = Fight(["captchasystem"], ["packet_filter", "shield", "shield", "shield", "shield"]);
        var state = battle.State;
        EnemyIntent Intent() => battle.GetEnemyIntent(Enemy(battle, 0).InstanceId)!;
        Execute(battle, "packet_filter");
        // Before any enemy phase the intent is a plain Attack of 3 with no note.
        Assert.Equal((AdversaryActionType.Attack, 3, null), (Intent().Action, Intent().Amount, Intent().Note));
        EndTurn(battle);
        Assert.Equal(30 - 3, state.Integrity);
        // The next intent is blocked and says so in its note.
        Assert.Equal("BLOCKED\nCannot execute action", Intent().Note);
        EndTurn(battle);
        // The Weaken was blocked; the filter is gone by the third enemy phase.
        Assert.DoesNotContain(state.UpcomingEffects.Concat(state.ActiveEffects), e => e.EffectType is BattleEffectType.Weakened or BattleEffectType.Blocked);
        Assert.Equal((AdversaryActionType.Attack, null), (Intent().Action, Intent().Note));
    }

    [Fact]
    public void InspectingTheTrashAndShownEnemiesRecordsWhatWasSeen()
    {
        var (game, battle) = Breach();
        // The trash is empty at the start of a Breach battle.
        Assert.Empty(battle.QueryProgramCopies(ProgramCopyZone.Trash));
        Execute(battle, "brute_force", Enemy(battle, 0).InstanceId);
        Execute(battle, "shield");
        // The trash lists its copies in play order.
        Assert.Equal(["brute_force", "shield"], battle.QueryProgramCopies(ProgramCopyZone.Trash).Select(o => o.Program.Definition.Id));

        // As CombatView.AddEnemy presents each enemy; an unknown id is not recorded.
        foreach (var enemy in battle.State.Adversaries) game.PresentHostile(enemy.TemplateId);
        game.PresentHostile("nobody");
        Assert.True(battle.JackOut().Accepted);
        Assert.True(game.ApplyBattleOutcome());
        game.PresentHostile("sysadmin");
        // The profile is read back from its file, so the presented ids must have been saved there.
        var profile = new PlayerProfileStore(ProjectSettings.GlobalizePath("user://player-profile.json"));
        // It must hold exactly the battle's enemy ids, so neither the unknown id nor the Sysadmin
        // presented after the outcome was applied adds another.
        Assert.Equal(battle.State.Adversaries.Select(a => a.TemplateId).Order(), profile.EncounteredHostileIds.Order());
    }

    [Fact]
    public void AnInfectionCanWinAtTheEnemyTurnStartBeforeAnyEnemyActs()
    {
        var battle = Fight(["watchdog", "blackice"], ["virus", "shield", "shield", "shield", "shield"], "secure");
        var state = battle.State;
        (Enemy(battle, 0).Health, Enemy(battle, 1).Health) = (6, 3);
        // Starting below full Integrity lets Secure Channel's repair show in the total.
        state.SetIntegrity(20);
        Execute(battle, "virus", Enemy(battle, 0).InstanceId);
        // The Virus ticks on the Watchdog, spreads to the Black ICE, and both attack.
        EndTurn(battle);
        Assert.Equal([3, 3], state.Adversaries.Select(a => a.Health));
        // After the tick both enemies attack: 20 − 2 − 3 = 15.
        Assert.Equal(20 - 2 - 3, state.Integrity);
        // Next enemy turn the infections take both before they act; Secure Channel repairs 1 a kill.
        EndTurn(battle);
        Assert.Equal((BattleOutcomeKind.Victory, 2), (battle.Outcome!.Kind, battle.Outcome.EnemiesDefeated));
        // No attack lands, and each of the two kills repairs 1: 15 + 2 = 17.
        Assert.Equal(15 + 2, state.Integrity);
    }
}
