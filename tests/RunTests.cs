/*
 * Plays whole runs through GameSession the way the game's screens call it, then checks the live
 * GameState and the state read back from the save. Each test gets a fresh session from NewRun:
 * Play.Start points user data at a new temporary folder, so no save from another test is seen. The
 * helpers chain. Fight plays a prepared battle to its outcome, Win commits it with
 * ApplyBattleOutcome, SkipRewards clears the review, and Unlock uses both to open a service. The
 * session needs this order: apply a battle's outcome, then prepare, resolve and continue its
 * rewards before another battle can be prepared.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.Persistence;
using CyberHacker.Subnet;
using Godot;

namespace CyberHacker.Tests;

// A run through GameSession as the screens call it: menu, subnet map, loadout, rewards, services,
// transition, victory and defeat.
public class RunTests
{
    /// <summary>
    /// Starts the host on an empty user data folder and begins a run, so each test opens on the
    /// starter kit of subnet 1.
    /// </summary>
    private static GameSession NewRun()
    {
        var session = Play.Session(Play.Start());
        session.StartNewRun();
        return session;
    }

    // The run as it stands in run-save.json.
    private static GameState Saved(GameSession session) => session.InspectSave().State!;

    // SubnetView.StartPreparedHack, then the combat screen until the battle ends: the first
    // program that runs on the first living enemy, else end the turn. A run's encounters follow
    // its random seed, so to win the hostiles are cut to 1 Integrity and no Firewall first.
    private static BattleOutcome Fight(GameSession session, string serverId, int seed = 0, bool play = true)
    {
        // The same seed gives the same encounter, so a test that names a server and a seed always
        // meets the same hostiles.
        var battle = session.PrepareBattle(serverId, session.Content, new Random(seed));
        // The hostiles are edited after PrepareBattle and before Start, so the battle opens
        // against foes with 1 Integrity and no Firewall. With play false they keep their stats,
        // and the player never acts.
        if (play)
            foreach (var hostile in battle.State.Adversaries) (hostile.Health, hostile.Shields) = (1, 0);
        battle.Start();
        // Each step resolves one enemy turn, plays one program or ends the player's turn. The
        // 1000-step cap ends the loop even if no outcome arrives.
        for (int step = 0; battle.Outcome is null && step < 1000; step++)
        {
            // Nothing else drives the enemies here, so their phase is resolved by the loop itself.
            if (battle.State.Phase == BattlePhase.EnemyTurn) { battle.ResolveEnemyTurn(); continue; }
            // Targets the first adversary that is still alive and not isolated. When none is left
            // the target is null and is passed on as it is.
            var target = battle.State.Adversaries.FirstOrDefault(a => a.Health > 0 && !a.IsIsolated)?.InstanceId;
            // ToArray copies the hand before any program runs. Any stops at the first accepted
            // program, so a step plays at most one. The turn ends only when play is false or every
            // slot is refused.
            if (!play || !battle.State.CurrentHandProgramIds.Slots.OfType<RamProgram>().ToArray()
                    .Any(slot => battle.ExecuteProgramInstance(slot.InstanceId, target).Accepted))
                battle.EndPlayerTurn();
        }
        // The outcome is only read here. Callers commit it to the run with ApplyBattleOutcome.
        return battle.Outcome!;
    }

    // Turns ended until the hostiles hit, then JACK OUT: the run keeps the damage.
    private static void JackOutHurt(GameSession session, string serverId)
    {
        // Seed 0 with unedited hostiles, so the enemies can deal damage.
        var battle = session.PrepareBattle(serverId, session.Content, new Random(0));
        battle.Start();
        // Loops while Integrity is still full or jack-out is not yet allowed, for at most 100
        // steps. A refused EndPlayerTurn is taken to mean the enemies are due, so their turn is
        // resolved instead.
        for (int step = 0; (battle.State.Integrity == battle.State.MaxIntegrity || !battle.CanJackOut) && step < 100; step++)
            if (!battle.EndPlayerTurn().Accepted) battle.ResolveEnemyTurn();
        // A jack-out still yields an outcome, and ApplyBattleOutcome commits it with the lost
        // Integrity kept.
        Assert.True(battle.JackOut().Accepted);
        Assert.True(session.ApplyBattleOutcome());
    }

    // A won battle committed as CombatView.FinishIfNeeded does.
    private static void Win(GameSession session, string serverId, int seed = 0)
    {
        // The same seed drives the fight and the reward roll, which is how RunWithNeuralDump can
        // rely on seed 1 at node_01.
        Assert.Equal(BattleOutcomeKind.Victory, Fight(session, serverId, seed).Kind);
        // The outcome is applied once. A second call returns false, as
        // WonBattleIsCommittedToTheRun shows.
        Assert.True(session.ApplyBattleOutcome(new Random(seed)));
    }

    // BattleRewardsView: every choice skipped, then CONTINUE.
    private static void SkipRewards(GameSession session)
    {
        // The review is read before it is resolved, because ActiveRewards is cleared once CONTINUE
        // is accepted.
        var rewards = session.State.ActiveRewards!;
        session.PrepareRewards(rewards.BattleId);
        // A null choice skips that reward. Every choice must be resolved, or ContinueAfterRewards
        // is refused.
        foreach (var choice in rewards.Choices) Assert.True(session.ResolveReward(rewards.BattleId, choice.Id, null!));
        Assert.True(session.ContinueAfterRewards(rewards.BattleId));
    }

    [Fact]
    public void NewRunStartsWithTheStarterKitOnSubnetOnesMap()
    {
        // The first run is kept so the second StartNewRun can be checked against it.
        var session = NewRun();
        var first = session.State;
        // A second NEW RUN replaces the run in progress. The old run gets a new seed and is
        // recorded as Abandoned under its own RunId.
        session.StartNewRun();
        var state = session.State;

        Assert.NotEqual(first.RunSeed, state.RunSeed);
        // The starter kit has eleven programs in this order. RewardsAreTakenOrSkippedThenContinued
        // counts from it, since 11 starter programs plus w0rm makes 12.
        Assert.Equal(["brute_force", "brute_force", "brute_force", "brute_force", "shield", "shield", "shield", "shield",
            "exploit", "codebreaker", "firewallbreaker"], state.OwnedProgramIds);
        // Six loot slots. Only the first two hold the two starter Repair Kits.
        Assert.Equal<string?>(["heal_small", "heal_small", null, null, null, null], state.LootLoadout);
        // Subnet 1, at full Integrity of 30, with no Credits and Alert 0.
        Assert.Equal((1, 30, 30, 0, 0), (state.CurrentSubnet, state.Integrity, state.MaxIntegrity, state.Credits, state.Alert));
        // The map is the subnet_01 server list, in the file's order.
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
        // InitializePrototype leaves the existing server list in place rather than building a new
        // one.
        session.InitializePrototype();
        Assert.Same(servers, state.Servers);
        // At Alert 0 the mainframe is locked, and every other server can be attacked.
        Assert.Equal(ServerState.Locked, mainframe.State);
        Assert.Equal("Mainframe unlocks at Alert 10.", SubnetRules.GetLockReason(mainframe.Definition, state.Alert));
        Assert.All(servers.Where(s => s != mainframe), s => Assert.True(s.IsAttackable));

        // The locked mainframe can't be breached, and nothing is registered.
        session.SelectedSubnetServerId = mainframe.Id;
        // The refusal throws before anything is registered, so ActiveBattleId stays null.
        Assert.Throws<InvalidOperationException>(() => session.PrepareBattle(mainframe.Id, session.Content));
        Assert.Null(state.ActiveBattleId);

        // Five Normal servers raise Alert by 2 each, to 10.
        string[] hacked = ["node_03", "node_04", "node_05", "node_06", "node_07"];
        foreach (var id in hacked)
        {
            session.SelectedSubnetServerId = id;
            // Each server is selected before it is breached, as the map does. The selection is not
            // cleared by the win or the review.
            Win(session, id);
            SkipRewards(session);
        }
        // After five wins, 5 × 2 = 10 Alert, and the last selection is still node_07.
        Assert.Equal(("node_07", 10), (session.SelectedSubnetServerId, state.Alert));
        Assert.True(mainframe.IsAttackable);
        Assert.All(servers.Where(s => hacked.Contains(s.Id)), s => Assert.Equal(ServerState.Hacked, s.State));
        // At Alert 10 the ordinary servers left untouched become Locked, while the hacked ones
        // stay Hacked.
        Assert.All(servers.Where(s => s != mainframe && !hacked.Contains(s.Id)), s =>
        {
            Assert.Equal(ServerState.Locked, s.State);
            Assert.Equal("Maximum Alert: ordinary servers are locked.", SubnetRules.GetLockReason(s.Definition, state.Alert));
        });
        // The Alert is in the save as well as in memory.
        Assert.Equal(10, Saved(session).Alert);
    }

    [Fact]
    public void WonBattleIsCommittedToTheRun()
    {
        var session = NewRun();
        var state = session.State;
        var outcome = Fight(session, "node_02");
        // Committing moves the run to the reward review for this battle.
        Assert.True(session.ApplyBattleOutcome(new Random(0)));

        var rewards = state.ActiveRewards!;
        Assert.Equal(outcome.BattleId, rewards.BattleId);
        // Credits start at 0, so the run now holds 40 for the breach plus whatever the battle
        // stole.
        Assert.Equal(40 + outcome.StolenCredits, state.Credits);
        // This breach of node_02 raises Alert by 1. Each of node_03 to node_07 raises it by 2.
        Assert.Equal((1, 1), (state.Alert, state.Statistics.ServersBreached));
        Assert.Equal(outcome.EnemiesDefeated, state.Statistics.EnemiesDefeated);
        Assert.True(outcome.EnemiesDefeated > 0);
        Assert.Equal(ServerState.Hacked, state.Servers.Single(s => s.Id == "node_02").State);
        Assert.Equal("res://Scenes/Rewards/BattleRewards.tscn", session.ContinueScene);
        // The coordinator is released once the outcome is applied.
        Assert.Null(session.ActiveCoordinator);
        var saved = Saved(session);
        // The committed credits and the pending review are both in the save.
        Assert.Equal((state.Credits, rewards.BattleId), (saved.Credits, saved.ActiveRewards!.BattleId));

        // The outcome is applied once, and no battle starts during the review.
        Assert.False(session.ApplyBattleOutcome());
        // No battle can be prepared during the review.
        Assert.Throws<InvalidOperationException>(() => session.PrepareBattle("node_01", session.Content));
        Assert.Equal((40 + outcome.StolenCredits, 1), (state.Credits, state.Statistics.ServersBreached));
    }

    // node_01 with seed 1 leaves a Neural Dump to take.
    private static GameSession RunWithNeuralDump()
    {
        var session = NewRun();
        // Seed 1 at node_01 gives a review with a single loot choice.
        Win(session, "node_01", 1);
        var rewards = session.State.ActiveRewards!;
        session.PrepareRewards(rewards.BattleId);
        Assert.Equal("neural_dump", rewards.Choices.Single().LootId);
        // The chosen loot id must match the offer, and it is added to the owned loot.
        Assert.True(session.ResolveReward(rewards.BattleId, 0, "neural_dump"));
        Assert.True(session.ContinueAfterRewards(rewards.BattleId));
        return session;
    }

    [Fact]
    public void LootLoadoutIsSetAndSaved()
    {
        var session = RunWithNeuralDump();
        var state = session.State;
        // Newly taken loot is owned but not equipped, so the loadout is still the starter one.
        Assert.Equal<string?>(["heal_small", "heal_small", null, null, null, null], state.LootLoadout);

        // LootLoadoutDialog's SAVE / CLOSE.
        string?[] draft = ["neural_dump", null, "heal_small", null, null, "heal_small"];
        Assert.True(session.CanOpenLoadout);
        // TrySetLootLoadout changes only the state in memory. Checkpoint then writes it to the
        // save.
        Assert.True(state.TrySetLootLoadout(draft, session.Content).Success);
        Assert.True(session.Checkpoint());
        Assert.Equal<string?>(draft, state.LootLoadout);
        Assert.Equal<string?>(draft, Saved(session).LootLoadout);

        // Seven slots, or a third copy of an item owned twice, are refused and change nothing.
        Assert.Equal("Exactly six slot positions are required.",
            state.TrySetLootLoadout([.. draft, "heal_small"], session.Content).Message);
        // heal_small is owned twice, so a third slot with it is refused.
        Assert.False(state.TrySetLootLoadout(["heal_small", "heal_small", "heal_small", null, null, null], session.Content).Success);
        // Both refusals leave the saved draft in place.
        Assert.Equal<string?>(draft, state.LootLoadout);
    }

    [Fact]
    public void BreachTakesTheSavedLoadoutIntoTheBattle()
    {
        var session = NewRun();
        var state = session.State;
        // One Repair Kit, in the second slot.
        string?[] draft = [null, "heal_small", null, null, null, null];
        Assert.True(state.TrySetLootLoadout(draft, session.Content).Success);
        Assert.True(session.Checkpoint());

        // PrepareBattle registers the battle on the run and copies the loadout into the battle's
        // loot slots.
        var battle = session.PrepareBattle("node_01", session.Content);
        Assert.Equal((battle.BattleId, battle.State), (state.ActiveBattleId, session.ActiveBattle));
        Assert.Equal<string?>(draft, battle.State.LootSlots);
        Assert.Equal<string?>(draft, Saved(session).LootLoadout);

        // During the battle the loadout is closed and nothing is saved.
        Assert.False(session.CanOpenLoadout);
        // An empty loadout is refused during a battle.
        Assert.False(state.TrySetLootLoadout(new string?[GameState.LootSlotCount], session.Content).Success);
        // Checkpoint is refused while a battle is active.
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
        // Seed 1 at node_01 leaves a review open, and DropLoot is refused while it is pending.
        Win(session, "node_01", 1);
        Assert.False(session.DropLoot("heal_small").Success);
        SkipRewards(session);
        var state = session.State;
        // Credits are kept to show that a drop pays nothing.
        int credits = state.Credits;

        // Two kits are owned and both are equipped. Dropping one removes one owned copy and clears
        // the slot that no longer has a copy behind it, the second one.
        var dropped = session.DropLoot("heal_small");
        Assert.Equal((true, "Dropped one Minor Repair Kit."), (dropped.Success, dropped.Message));
        Assert.Equal(["heal_small"], state.OwnedLootIds);
        Assert.Equal<string?>(["heal_small", null, null, null, null, null], state.LootLoadout);
        // The last copy goes too, and the save then holds no loot.
        Assert.True(session.DropLoot("heal_small").Success);
        Assert.Empty(Saved(session).OwnedLootIds);
        Assert.Equal(credits, state.Credits);

        // Loot no longer owned, or unknown, can't be dropped.
        Assert.Equal("This Loot is no longer owned.", session.DropLoot("heal_small").Message);
        Assert.Equal("Unknown Loot item.", session.DropLoot("no_such_loot").Message);
    }

    [Fact]
    public void RewardsAreTakenOrSkippedThenContinued()
    {
        var session = NewRun();
        var state = session.State;

        // A program chip: CONTINUE waits for the choice, and only an offered program is taken.
        Win(session, "node_02", 0);
        var chip = state.ActiveRewards!;
        Assert.True(session.PrepareRewards(chip.BattleId));
        Assert.Equal(["brute_force", "w0rm", "shield"], chip.Choices.Single().ProgramIds);
        // CONTINUE is refused while the chip is unresolved.
        Assert.False(session.ContinueAfterRewards(chip.BattleId));
        // A program not in the offer is refused.
        Assert.False(session.ResolveReward(chip.BattleId, 0, "overclock"));
        // So is a battle id that is not the review's own.
        Assert.False(session.ResolveReward(Guid.NewGuid(), 0, "w0rm"));
        Assert.True(session.ResolveReward(chip.BattleId, 0, "w0rm"));
        // A choice is resolved once. A second pick on it is refused.
        Assert.False(session.ResolveReward(chip.BattleId, 0, "shield"));
        Assert.True(session.ContinueAfterRewards(chip.BattleId));
        Assert.Equal("res://Scenes/Subnet/Subnet.tscn", session.ContinueScene);

        // Loot skipped, then loot taken.
        Win(session, "node_01", 1);
        // Skipped loot adds nothing and is not counted in the statistics.
        Assert.True(session.ResolveReward(state.ActiveRewards!.BattleId, 0, null!));
        Assert.True(session.ContinueAfterRewards(state.ActiveRewards!.BattleId));
        // node_03 with seed 1 offers the Neural Dump.
        Win(session, "node_03", 1);
        var loot = state.ActiveRewards!;
        Assert.True(session.ResolveReward(loot.BattleId, 0, "neural_dump"));
        Assert.True(session.ContinueAfterRewards(loot.BattleId));

        Assert.False(state.HasPendingRewardReview);
        // 11 starter programs plus w0rm.
        Assert.Equal(12, state.OwnedProgramIds.Count);
        Assert.Equal(["heal_small", "heal_small", "neural_dump"], state.OwnedLootIds);
        // Only taken rewards count, one program and one loot, not the skipped loot.
        Assert.Equal((1, 1), (state.Statistics.ProgramsAcquired, state.Statistics.LootAcquired));
        var saved = Saved(session);
        Assert.Contains("w0rm", saved.OwnedProgramIds);
        Assert.Equal(state.OwnedLootIds, saved.OwnedLootIds);
        Assert.Null(saved.ActiveRewards);
    }

    // A breached service opens after its review, as the newly unlocked one (ServiceView._Ready).
    private static void Unlock(GameSession session, string serverId, ServerKind kind, string scene)
    {
        // A service is refused before its server is breached.
        Assert.False(session.EnterService(serverId, kind).Success);
        Win(session, serverId);
        SkipRewards(session);
        // After the review the run marks the service as newly unlocked, and the continue scene is
        // that service's screen.
        Assert.Equal((serverId, scene), (session.State.NewlyUnlockedServiceId, session.ContinueScene));
        // After the breach the same call succeeds and makes this server the active service.
        Assert.True(session.EnterService(serverId, kind).Success);
        Assert.Equal(serverId, session.ActiveServiceServerId);
    }

    [Fact]
    public void StoreSellsAndBuysLootThenUnlockIsAcknowledged()
    {
        var session = NewRun();
        var state = session.State;
        var loot = session.Content.Loot;
        // One kit is equipped and the other is free, for the sell checks below.
        Assert.True(state.TrySetLootLoadout(["heal_small", null, null, null, null, null], session.Content).Success);
        Unlock(session, "store", ServerKind.Store, "res://Scenes/Services/Store.tscn");
        // Each store command goes through ServiceTransaction for the Store kind, which refuses it
        // unless the store is the active service.
        ServiceResult Store(Func<string, ServiceResult> command) => session.ServiceTransaction(ServerKind.Store, command);

        // Six permanent upgrades not owned, and three expendables.
        var stock = state.StoreStock;
        // Nine offers, in display slots 0 to 8.
        Assert.Equal(Enumerable.Range(0, 9), stock.Select(o => o.DisplaySlot));
        // Slots 0 to 5 hold permanent upgrades, with Always duration. Slots 6 to 8 hold
        // expendables.
        Assert.All(stock, o => Assert.Equal(o.DisplaySlot < 6, loot[o.ContentId].Duration == LootDuration.Always));
        // No item is offered twice.
        Assert.Equal(9, stock.Select(o => o.ContentId).Distinct().Count());
        Assert.Equal(stock.Select(o => o.ContentId), Saved(session).StoreStock.Select(o => o.ContentId));

        // Buying without enough Credits.
        Assert.Equal(40, state.Credits);
        var cheapest = stock.MinBy(o => loot[o.ContentId].Price)!;
        // Even the cheapest offer costs more than 40.
        Assert.Equal("Insufficient Credits.", Store(id => state.PurchaseLoot(id, cheapest.OfferId, session.Content)).Message);

        // One unequipped Repair Kit sells for half its price; the equipped one stays.
        Assert.True(Store(id => state.SellLoot(id, "heal_small", 2, session.Content)).Success);
        Assert.Equal("Unequip a copy in Loadout before selling it.", Store(id => state.SellLoot(id, "heal_small", 1, session.Content)).Message);
        // 40 from the breach plus 37 from the one sale.
        Assert.Equal(40 + 37, state.Credits);

        // Brings the balance to 1077.
        state.AddCredits(1000); // Credits of later breaches.
        // The cheapest offer and a second permanent one, so two different items are bought.
        var bought = new[] { cheapest, stock.First(o => o.DisplaySlot < 6 && o != cheapest) };
        foreach (var offer in bought)
            Assert.True(Store(id => state.PurchaseLoot(id, offer.OfferId, session.Content)).Success);
        // Each purchase charges the item's catalog price from the 1077.
        Assert.Equal(1077 - bought.Sum(o => loot[o.ContentId].Price), state.Credits);
        // Bought offers leave the stock and are not replaced, so 9 − 2 = 7.
        Assert.Equal(7, state.StoreStock.Count);
        // One unequipped-sale survivor plus the two bought items.
        Assert.Equal(3, state.OwnedLootIds.Count);
        Assert.Equal((state.Credits, 7), (Saved(session).Credits, Saved(session).StoreStock.Count));

        // BACK acknowledges the unlock, then leaves (ServiceView.ShowUnlockExplanation).
        Assert.True(state.AcknowledgeServiceUnlock("store"));
        Assert.True(session.Checkpoint());
        session.LeaveService();
        Assert.Equal("res://Scenes/Subnet/Subnet.tscn", session.ContinueScene);
        Assert.Null(Saved(session).NewlyUnlockedServiceId);
        // After LeaveService no store command is accepted.
        Assert.False(Store(id => state.SellLoot(id, "heal_small", 1, session.Content)).Success);
    }

    [Fact]
    public void CodeSmithBuysUpgradesUninstallsAndRepairs()
    {
        var session = NewRun();
        var state = session.State;
        // Integrity is lowered first, so the repair below has something to restore.
        JackOutHurt(session, "node_08");
        Unlock(session, "codesmith", ServerKind.CodeSmith, "res://Scenes/Services/CodeSmith.tscn");
        ServiceResult Smith(Func<string, ServiceResult> command) => session.ServiceTransaction(ServerKind.CodeSmith, command);
        // Six offers, fixed by rarity per slot: three Common, two Uncommon and one Rare.
        Assert.Equal([Rarity.Common, Rarity.Common, Rarity.Common, Rarity.Uncommon, Rarity.Uncommon, Rarity.Rare],
            state.CodeSmithStock.Select(o => o.IntendedRarity));
        // Enough for every purchase below. The running total is checked against the save at the
        // end.
        state.AddCredits(2000); // Credits of later breaches.
        int credits = state.Credits, integrity = state.Integrity;
        Assert.True(integrity < state.MaxIntegrity);

        // Buy: the slot gets a new offer of its rarity, none on display twice.
        var offer = state.CodeSmithStock[0];
        var program = session.Content.Programs[offer.ContentId];
        // A bought program is appended to the end of OwnedProgramIds.
        Assert.True(Smith(id => state.PurchaseProgram(id, offer.OfferId, session.Content)).Success);
        Assert.Equal(program.Id, state.OwnedProgramIds[^1]);
        // The refilled slot keeps its intended rarity.
        Assert.All(state.CodeSmithStock, o => Assert.Equal(o.IntendedRarity, session.Content.Programs[o.ContentId].Rarity));
        // The six offers on display plus the bought one are seven distinct programs, so the new
        // offer repeats neither.
        Assert.Equal(7, state.CodeSmithStock.Select(o => o.ContentId).Append(offer.ContentId).Distinct().Count());
        credits -= ServicePricing.ProgramPrice(program.Rarity);

        // Upgrade Firewall twice, for every copy; its last level goes no further.
        Assert.True(Smith(id => state.UpgradeProgram(id, "shield", 1, session.Content)).Success);
        Assert.True(Smith(id => state.UpgradeProgram(id, "shield", 2, session.Content)).Success);
        Assert.Equal("No authored next level.", Smith(id => state.UpgradeProgram(id, "shield", 3, session.Content)).Message);
        Assert.Equal(3, session.ResolveProgram("shield").Level);
        // The two upgrades cost 300 and 600.
        credits -= 300 + 600;

        // Uninstall one copy; repair the missing Integrity at full price.
        int copies = state.OwnedProgramIds.Count(id => id == "brute_force");
        // Uninstalling removes one copy only.
        Assert.True(Smith(id => state.UninstallProgram(id, "brute_force")).Success);
        Assert.Equal(copies - 1, state.OwnedProgramIds.Count(id => id == "brute_force"));
        Assert.True(Smith(id => state.RepairIntegrity(id, "heal_small", session.Content)).Success);
        // The Repair Kit service restores up to 10 Integrity, capped at MaxIntegrity.
        Assert.Equal(Math.Min(integrity + 10, state.MaxIntegrity), state.Integrity);
        // Uninstall and repair together cost the 300 + 75 taken here.
        credits -= 300 + 75;

        Assert.Equal(credits, state.Credits);
        var saved = Saved(session);
        // The upgrade level is saved per program id.
        Assert.Equal((credits, state.Integrity, 3), (saved.Credits, saved.Integrity, saved.ProgramUpgradeLevels["shield"]));
        Assert.Equal(state.OwnedProgramIds, saved.OwnedProgramIds);
        session.LeaveService();
        // After leaving, the Code Smith is no longer the active service.
        Assert.False(session.CanUseActiveService(ServerKind.CodeSmith));
    }

    [Fact]
    public void FiveMainframesTakenWinTheRun()
    {
        var session = NewRun();
        var state = session.State;
        string[] bosses = ["sysadmin", "securityarchitect", "daemonhost", "aisentinel", "recognizer"];
        // Each pass of the loop clears one subnet, until the last mainframe wins the run.
        for (int subnet = 1; subnet <= SubnetGenerator.TotalSubnets; subnet++)
        {
            // Each subnet opens at Alert 0, with the earlier ones counted as completed.
            Assert.Equal((subnet, 0, subnet - 1), (state.CurrentSubnet, state.Alert, state.CompletedSubnets));
            // Ordinary breaches until Alert opens the mainframe.
            while (state.Alert < SubnetRules.MainframeUnlockAlert)
            {
                Win(session, state.Servers.First(s => s.IsAttackable).Id);
                SkipRewards(session);
            }
            var mainframe = state.Servers.Single(s => s.Definition.Kind == ServerKind.Mainframe);
            // Each subnet's mainframe leads with its own boss, in this order.
            Assert.Equal(bosses[subnet - 1], mainframe.Definition.EnemyIds[0]);
            Win(session, mainframe.Id);
            // The last mainframe has no review, so the loop stops before the review checks.
            if (subnet == SubnetGenerator.TotalSubnets) break;

            // A Loot item and a program chip, then the next subnet at full Integrity.
            Assert.Equal([OptionalRewardKind.Loot, OptionalRewardKind.Program], state.ActiveRewards!.Choices.Select(c => c.Kind));
            SkipRewards(session);
            // Once the review is closed the run has already moved to the next subnet, with a
            // transition pending and Integrity restored to full.
            Assert.Equal((subnet + 1, true, state.MaxIntegrity), (state.CurrentSubnet, state.TransitionPending, state.Integrity));
            Assert.Equal("res://Scenes/Progression/SubnetTransition.tscn", session.ContinueScene);
            // The new subnet's server ids carry its number as a prefix.
            Assert.All(state.Servers, s => Assert.StartsWith($"s{subnet + 1}-", s.Id));
            Assert.Null(session.SelectedSubnetServerId);
            // No battle can be prepared while the transition is pending.
            Assert.Throws<InvalidOperationException>(() => session.PrepareBattle(state.Servers[0].Id, session.Content));

            // RunProgressionView's CONTINUE enters it once.
            Assert.True(session.EnterNextSubnet());
            // The transition is entered once. A second call is refused.
            Assert.False(session.EnterNextSubnet());
            Assert.Equal("res://Scenes/Subnet/Subnet.tscn", session.ContinueScene);
        }

        // The last mainframe ends the run with no review; the reveal plays once.
        Assert.Equal((RunStatus.Victory, 5), (state.Status, state.CompletedSubnets));
        Assert.False(state.HasPendingRewardReview);
        Assert.Equal("res://Scenes/Progression/Victory.tscn", session.ContinueScene);
        // The victory reveal is consumed once.
        Assert.True(session.ConsumeVictoryReveal());
        Assert.False(session.ConsumeVictoryReveal());
        Assert.Equal(RunStatus.Victory, Saved(session).Status);
        Assert.Equal("Victory", session.PlayerStats!.Runs[PlayerStatsStore.RunId(state.RunSeed)].Outcome);
        // A won run cannot be continued.
        Assert.False(session.ContinueRun());
    }

    [Fact]
    public void IntegrityZeroLosesTheRun()
    {
        var session = NewRun();
        var state = session.State;
        // With play false no program runs, and node_08's unweakened hostiles wear Integrity down
        // to 0.
        Assert.Equal(BattleOutcomeKind.Defeat, Fight(session, "node_08", play: false).Kind);
        // Once the battle is lost, jacking out is refused.
        Assert.False(session.ActiveCoordinator!.JackOut().Accepted);
        Assert.True(session.ApplyBattleOutcome());

        Assert.Equal((RunStatus.Defeated, 0, "node_08"), (state.Status, state.Integrity, state.DefeatServerId));
        // A lost breach does not mark the server as hacked.
        Assert.Equal(ServerState.Available, state.Servers.Single(s => s.Id == "node_08").State);
        Assert.False(state.HasPendingRewardReview);
        Assert.Equal("res://Scenes/Progression/Defeat.tscn", session.ContinueScene);
        Assert.Equal(RunStatus.Defeated, Saved(session).Status);
        Assert.Equal("Defeated", session.PlayerStats!.Runs[PlayerStatsStore.RunId(state.RunSeed)].Outcome);

        // A lost run goes no further; its results can still be viewed.
        Assert.False(session.ContinueRun());
        // After a defeat, drops and battles are refused.
        Assert.False(session.DropLoot("heal_small").Success);
        Assert.Throws<InvalidOperationException>(() => session.PrepareBattle("node_01", session.Content));
        // ViewResults is still accepted and keeps the defeat screen as the continue scene.
        Assert.True(session.ViewResults());
        Assert.Equal("res://Scenes/Progression/Defeat.tscn", session.ContinueScene);
    }

    // The rules the jobs rest on.

    [Fact]
    public void AlertStaysWithinItsRangeAndHackedServersStayOpen()
    {
        var session = NewRun();
        var state = session.State;
        // The rewards are left pending. SetAlert does not depend on the review.
        Win(session, "store");
        // Alert is clamped to its range: 12 becomes 10, its maximum.
        state.SetAlert(12);
        Assert.Equal(10, state.Alert);
        // At maximum Alert a hacked server stays Hacked, while an untouched ordinary server is
        // Locked.
        Assert.Equal(ServerState.Hacked, state.Servers.Single(s => s.Id == "store").State);
        Assert.Equal(ServerState.Locked, state.Servers.Single(s => s.Id == "codesmith").State);
        // −1 becomes 0, and the locked server returns to Available.
        state.SetAlert(-1);
        Assert.Equal(0, state.Alert);
        Assert.Equal(ServerState.Available, state.Servers.Single(s => s.Id == "codesmith").State);
    }

    [Fact]
    public void PermanentLootChangesMaxIntegrityOnlyWhileEquipped()
    {
        var session = NewRun();
        var state = session.State;
        // The three items are owned but equipped nowhere yet.
        foreach (var id in new[] { "ai_integrity_module", "anon", "prototype_chip" }) state.AddOwnedLoot(id);
        // Pads the given slots with nulls to LootSlotCount, and asserts the loadout is accepted.
        void Equip(params string?[] slots) => Assert.True(state.TrySetLootLoadout([.. slots, .. new string?[GameState.LootSlotCount - slots.Length]], session.Content).Success);

        // Max Integrity goes from 30 to 45 with these two equipped. Integrity itself stays at 30.
        Equip("ai_integrity_module", "anon");
        Assert.Equal((30, 45), (state.Integrity, state.MaxIntegrity));
        // anon is owned once, so two slots of it are refused.
        Assert.False(state.TrySetLootLoadout(["anon", "anon", null, null, null, null], session.Content).Success);
        // Only the prototype chip: Max falls to 25, and Integrity is cut from 30 down to it.
        Equip("prototype_chip");
        Assert.Equal((25, 25), (state.Integrity, state.MaxIntegrity));
        // Only the module: Max rises to 40, while Integrity stays at 25.
        Equip("ai_integrity_module");
        Assert.Equal((25, 40), (state.Integrity, state.MaxIntegrity));
        // Dropping the equipped module also unequips it, so Max returns to 30 and every slot is
        // empty.
        Assert.True(session.DropLoot("ai_integrity_module").Success);
        Assert.Equal((25, 30), (state.Integrity, state.MaxIntegrity));
        Assert.All(state.LootLoadout, Assert.Null);
    }

    [Fact]
    public void CodeSmithRefusalsLeaveTheRunAsItWas()
    {
        var session = NewRun();
        var state = session.State;
        Unlock(session, "codesmith", ServerKind.CodeSmith, "res://Scenes/Services/CodeSmith.tscn");
        ServiceResult Smith(Func<string, ServiceResult> command) => session.ServiceTransaction(ServerKind.CodeSmith, command);
        // The one breach left 40 Credits, short of a Firewall upgrade.
        Assert.Equal("Insufficient Credits.", Smith(id => state.UpgradeProgram(id, "shield", 1, session.Content)).Message);
        state.AddCredits(1000);
        int credits = state.Credits;
        // Firewall is at level 1, so a request from level 2 is stale.
        Assert.Equal("Upgrade preview is stale.", Smith(id => state.UpgradeProgram(id, "shield", 2, session.Content)).Message);
        // w0rm is in the content but not owned in this run.
        Assert.Equal("Program is not owned.", Smith(id => state.UpgradeProgram(id, "w0rm", 1, session.Content)).Message);
        // The run has taken no damage here.
        Assert.Equal("Integrity already full.", Smith(id => state.RepairIntegrity(id, "heal_small", session.Content)).Message);
        // powerup is refused as a repair service.
        Assert.Equal("Invalid repair service.", Smith(id => state.RepairIntegrity(id, "powerup", session.Content)).Message);
        // The Store is not the active service, so the command is refused before it runs.
        Assert.Equal("Service is no longer eligible.", session.ServiceTransaction(ServerKind.Store, id => state.SellLoot(id, "heal_small", 2, session.Content)).Message);
        // None of the refusals charged anything.
        Assert.Equal(credits, state.Credits);

        // A scalable program costs 300 a level and gains 2 damage; uninstalling stops at 5 programs.
        Assert.True(Smith(id => state.UpgradeProgram(id, "brute_force", 1, session.Content)).Success);
        Assert.True(Smith(id => state.UpgradeProgram(id, "brute_force", 2, session.Content)).Success);
        Assert.Equal((credits - 600, 3, 7), (state.Credits, session.ResolveProgram("brute_force").Level, session.ResolveProgram("brute_force").Definition.Damage));
        state.AddCredits(2000);
        while (state.OwnedProgramIds.Count > ServicePricing.MinimumPrograms) Assert.True(Smith(id => state.UninstallProgram(id, state.OwnedProgramIds[0])).Success);
        Assert.Equal("Cannot uninstall below 5 owned Programs.", Smith(id => state.UninstallProgram(id, state.OwnedProgramIds[0])).Message);
    }

    [Fact]
    public void StoreRefusesAnOwnedPermanentAndAStaleQuantity()
    {
        var session = NewRun();
        var state = session.State;
        Unlock(session, "store", ServerKind.Store, "res://Scenes/Services/Store.tscn");
        ServiceResult Store(Func<string, ServiceResult> command) => session.ServiceTransaction(ServerKind.Store, command);
        state.AddCredits(1000);
        // Slot 0 holds a permanent upgrade.
        var permanent = state.StoreStock[0];
        state.AddOwnedLoot(permanent.ContentId); // The same upgrade from a reward.
        // A permanent upgrade already owned is refused, however it was obtained.
        Assert.Equal("Permanent upgrade already owned.", Store(id => state.PurchaseLoot(id, permanent.OfferId, session.Content)).Message);
        // Two kits are owned, so a sale made when 3 were seen is refused as stale.
        Assert.Equal("Ownership changed. Select the item again.", Store(id => state.SellLoot(id, "heal_small", 3, session.Content)).Message);
        // 40 + 1000 Credits, the full stock of 9 and 3 owned items: nothing changed.
        Assert.Equal((1040, 9, 3), (state.Credits, state.StoreStock.Count, state.OwnedLootIds.Count));
    }

    [Fact]
    public void NextSubnetRestoresIntegrityAndClosesTheOldServices()
    {
        var session = NewRun();
        var state = session.State;
        // Integrity is lowered first, to see it restored by the move to the next subnet.
        JackOutHurt(session, "node_08");
        Unlock(session, "store", ServerKind.Store, "res://Scenes/Services/Store.tscn");
        session.LeaveService();
        int wounded = state.Integrity;
        long restored = state.Statistics.Events.PlayerIntegrityRestored;
        // Sets Alert straight to the unlock value so the mainframe can be breached at once.
        state.SetAlert(SubnetRules.MainframeUnlockAlert);
        Win(session, "mainframe");
        SkipRewards(session);

        // Integrity is restored to its maximum, the value before the restore is kept for the
        // transition screen, and Alert restarts at 0.
        Assert.Equal((state.MaxIntegrity, wounded, 0), (state.Integrity, state.TransitionIntegrityBefore, state.Alert));
        // The statistic grows by the amount restored, Max minus the lowered Integrity.
        Assert.Equal(restored + state.MaxIntegrity - wounded, state.Statistics.Events.PlayerIntegrityRestored);
        // The old subnet's shop stocks and its unlock notice are cleared.
        Assert.Equal((0, 0, null), (state.StoreStock.Count, state.CodeSmithStock.Count, state.NewlyUnlockedServiceId));
        // The loadout is closed until the next subnet is entered.
        Assert.False(session.CanOpenLoadout);
        Assert.True(session.EnterNextSubnet());
        // Entering clears the kept Integrity value.
        Assert.Null(state.TransitionIntegrityBefore);
        Assert.True(session.CanOpenLoadout);
    }
}
