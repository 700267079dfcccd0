/*
 * Sets up a combat or test session and plays its opening. StartCombat and StartTest both reset the
 * view, load the text language and call InitializeHack, then adjust the kill message.
 * InitializeHack creates a fresh BattleService, loads the server cover in the background, picks
 * intro audio from the mode and the server's rarity, and shows the opening message. In defend mode
 * it replaces the opponent with a repulsor and slides the panels into the defend layout. The local
 * battle starts only when there is no remote.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI.Services;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyberHacker.UI.Combat;

public partial class CombatView
{
    public async Task StartCombat(Server server, CombatMode mode, string? returnMessage = null, int? restoreVulnerabilities = null)
    {
        Reset();
        await _assets!.LoadTextLanguage();
        await InitializeHack(server, mode, delegate { });
        // This runs after initialization, so a return message replaces whatever kill message text
        // was there.
        if (returnMessage is not null) KillMessage.Text = returnMessage;
        if (restoreVulnerabilities is int restored)
        {
            // The chat line appears only when at least one vulnerability was actually restored.
            int granted = _battle.RestoreExitVulnerabilities(restored);
            if (granted > 0) Chat($"Cyber Hacker confirmed {PlayerText.Noun(granted, "vulnerability", "vulnerabilities")} recovered under the exit agreement; result stubs show the new charges.", "success");
        }
    }

    public async Task StartTest(Server target, LovelaceChallenge challenge, Func<Task> onVictory)
    {
        Reset();
        await _assets!.LoadTextLanguage();
        // The callback is stored before initialization so it is in place for the whole hack.
        _evaluationCallback = onVictory;
        await InitializeHack(target, CombatMode.AttackEnemyServer, delegate { });
        KillMessage.Text = "This client is ready: use Evaluate to account for the hack's effects, repeat tested protections, and submit the complete route.";
    }

    private async Task InitializeHack(Server server, CombatMode mode, Action remote)
    {
        // The battle starts from empty statuses and programs, and a null session passes null for
        // both player and client.
        _battle = new BattleService(
            Controller.Session?.Player?.AsPlayer(),
            CyberHacker.Game.GameCatalog.Permanent(),
            server,
            mode,
            new Dictionary<Rarity, int>(),
            Controller.Session?.Client,
            Array.Empty<GameProgram>()
        );
        // The cover loads without being awaited, so the intro below is not delayed by it.
        _ = SyncCurrentServerCoverAsync();

        // The view stays busy until the whole intro has played.
        _busy = true;
        AudioEventClip introductorySound;
        AudioEvent introductoryTrack;
        // Defending always uses the initialization cues; an attack on a rare server uses the rare
        // cues, and any other attack uses the normal start sound.
        if (mode == CombatMode.DefendEnemyServer)
        {
            introductorySound = AudioEventClip.Initialization;
            introductoryTrack = AudioEvent.HackInitration;
        }
        else if (server.Rarity == Rarity.Rare)
        {
            introductorySound = AudioEventClip.StartRare;
            introductoryTrack = AudioEvent.RareMissionHack;
        }
        else
        {
            introductorySound = AudioEventClip.StartNormal;
            introductoryTrack = AudioEvent.HackInitration;
        }
        _ = PlayUi(introductorySound);
        AudioManager.Instance!.Play(introductoryTrack);
        await PlayLovelaceMessage(CommandLine.StartText(_battle.Player, server, mode));
        if (mode == CombatMode.DefendEnemyServer)
        {
            // The default opponent view and its nodes are removed before the repulsor opponent
            // takes their place.
            _enemyViews.Remove(0);
            if (IsInstanceValid(_opponentSprite)) _opponentSprite.QueueFree();
            if (IsInstanceValid(_opponentHealth)) _opponentHealth.QueueFree();
            if (IsInstanceValid(_opponentActions)) _opponentActions.QueueFree();
            if (IsInstanceValid(_repulsorBox)) _repulsorBox.QueueFree();
            Node2D repulsor = CyberHacker.UI.Combat.Enemy.CreateRepulsor(_assets!);
            _canvas!.GetNode<Node>("View").AddChild(repulsor);
            // A ZIndex of -1 draws the repulsor behind its siblings.
            repulsor.ZIndex = -1;
            CreateOpponent(_battle.Player.Server, repulsor.GetNode<Control>("Opponent"), CyberHacker.Game.GameCatalog.ServerRepulsor(), false);
            // The views are copied now so the introduction below names the adversaries present at
            // setup.
            List<EnemyView> initialViews = [.. _enemyViews.Values];
            var tween = CreateTween();
            // The View slide is the first step. If a machine-code view is present the opponent
            // slide is a second step, and the Parallel steps after it run alongside it; otherwise
            // they run alongside the View slide.
            tween.TweenProperty(_canvas.GetNode<Control>("View"), "position", new Vector2(_canvas.GetNode<Control>("OpponentPanel").Position.X, _canvas.GetNode<Control>("View").Position.Y), 1.1).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Quart);
            if (repulsor.GetNode<Control>("Opponent").GetNode("Code") is MachineCodeView)
                tween.TweenProperty(repulsor.GetNode<Control>("Opponent"), "position", new Vector2(repulsor.GetNode<Control>("Opponent").Position.X - Size.X / 4, repulsor.GetNode<Control>("Opponent").Position.Y), 1.1).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Quart);
            // The cover frame slides off to the left by its own width while the overlay grows to
            // the view's height.
            tween.Parallel().TweenProperty(_opponentCoverFrame, "position", new Vector2(-_opponentCoverFrame.Size.X, _opponentCoverFrame.Position.Y), 0.8);
            tween.Parallel().TweenProperty(_opponentCoverOverlay, "size", new Vector2(_opponentCoverOverlay.Size.X, Size.Y), 0.8);
            tween.Parallel().TweenProperty(_globalEffects, "position", new Vector2(_globalEffects.Position.X, _globalEffects.Position.Y - Size.Y * 0.065f), 0.8);
            tween.Parallel().TweenProperty(_canvas.GetNode<Control>("PlayerPanel"), "position", new Vector2(_canvas.GetNode<Control>("PlayerPanel").Position.X, _canvas.GetNode<Control>("PlayerPanel").Position.Y - Size.Y * 0.127f), 0.8);
            // The chat panel moves just below the bottom edge, out of view, in 0.65 s.
            tween.Parallel().TweenProperty(_canvas.GetNode<Control>("ChatPanel"), "position", new Vector2(_canvas.GetNode<Control>("ChatPanel").Position.X, Size.Y + 1), 0.65);
            await ToSignal(tween, Tween.SignalName.Finished);
            await PlayLovelaceMessage(CommandLine.IntroduceAdversaries(initialViews.Select(v => v.Data.Enemy.Name), "placed an active adversary", "placed active adversaries"));
        }
        // With a remote battle the local battle is not started here.
        if (_battle.Remote is null) _battle.StartBattle();
        UpdateButtons();
        // The kill message is shown only for a local battle that is not a defence.
        KillMessage.Visible = _battle.Remote is null && mode != CombatMode.DefendEnemyServer;
        _busy = false;
    }
}
