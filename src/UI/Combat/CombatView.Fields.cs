/*
 * Holds the combat view's shared state: scenes loaded once for rewards, enemies, programs and loot
 * slots, enemy and status views keyed by index or id, program definitions keyed by string, and
 * selection and staging indexes where -1 means none. Small helpers read loot entries from the
 * session content.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI.Rewards;
using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyberHacker.UI.Combat;

public partial class CombatView : Control
{
    private static readonly PackedScene RewardsScene = GD.Load<PackedScene>("res://Scenes/Rewards/BattleRewards.tscn");
    private static readonly PackedScene EnemyScene = GD.Load<PackedScene>("res://Scenes/Combat/EnemyView.tscn");
    private static readonly PackedScene ProgramScene = GD.Load<PackedScene>("res://Scenes/Combat/ProgramView.tscn");
    private static readonly PackedScene LootScene = GD.Load<PackedScene>("res://Scenes/Loadout/LootSlot.tscn");
    private static readonly Guid InstalledStrength = new("11111111-0000-0000-0000-000000000001");
    private static readonly Guid InstalledBypass = new("11111111-0000-0000-0000-000000000002");
    /// <summary>
    /// Inspector range runs from 0 to 1 in steps of 0.01, with a default of 0.12.
    /// </summary>
    [Export(PropertyHint.Range, "0,1,0.01")] public double EventSeconds { get; set; } = 0.12;

    private bool _showDebugFeedback = true;
    private int _ramCapacity = 5;
    private RamProgram[] _visibleRam = Array.Empty<RamProgram>();
    private readonly Dictionary<int, EnemyView> _enemies = new();
    private readonly Dictionary<Guid, StatusView> _statuses = new(); private readonly Dictionary<string, GameProgram> _definitions = new();
    /// <summary>
    /// -1 means no slot is selected.
    /// </summary>
    private int _selectedSlot = -1;
    private string _permanentText = "", _resourcesText = "";
    private int _remoteStageSlot = -1;
    private readonly HashSet<int> _collapsing = new();
    private readonly HashSet<TaskCompletionSource> _presentationDelays = new();
    /// <summary>
    /// A strengthen status counts as active unless it is phase-ticked, on its last turn (Turns
    /// &lt;= 1) and the shown phase is PlayerTurn; Turns 1 during PlayerTurn gives false, Turns 2
    /// gives true.
    /// </summary>
    private bool IsActiveStrengthen(StatusView s)
        => s.Type is "Strengthen" or "Strengthened"
            && !(s.Expiry == BattleEffectExpiry.PhaseTicks && s.Turns <= 1 && _displayPhase == BattlePhase.PlayerTurn);
    private bool IsPermanentLoot(string id) => _session.Content.Loot[id].Duration == LootDuration.Always;
    private LootItem FindLoot(string id) => _session.Content.Loot[id];
}
