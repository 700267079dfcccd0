/*
 * Holds a character's mutable stats and inventories, and fills in integrity and power from the
 * other inputs when they are not given.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using System.Collections.Generic;
using System.Linq;

namespace CyberHacker.Game;

public class Character(string _name, int _ram, int _firewall, BattleStyle _playerStyle, IReadOnlyDictionary<Rarity, int>? _statuses = null, int? _integrity = null, int? _power = null, IEnumerable<int>? _ownedComponents = null, IEnumerable<int>? _ownedLoot = null, int _experience = 0, IEnumerable<int>? _storageProgramIds = null, IEnumerable<int>? _storageItemIds = null)
{
    /// <summary>
    /// With _ram 3, _firewall 4 and no overrides, Integrity is 4 * 5 = 20 and Power is (3 + 1) * 2
    /// = 8; only null falls back, so an explicit 0 is kept.
    /// </summary>
    public string Name = _name; public int Firewall = _firewall, Integrity = _integrity ?? _firewall * 5, Power = _power ?? (_ram + 1) * 2, Ram = _ram, Experience = _experience;
    public BattleStyle PlayerStyle = _playerStyle;
    /// <summary>
    /// ToDictionary and ToList build new collections, so edits here never change the caller's
    /// sequences; a null argument gives an empty collection.
    /// </summary>
    public Dictionary<Rarity, int> Statuses = _statuses?.ToDictionary(s => s.Key, s => s.Value) ?? [];
    public List<int> OwnedComponents = _ownedComponents?.ToList() ?? [], OwnedLoot = _ownedLoot?.ToList() ?? [], StorageProgramIds = _storageProgramIds?.ToList() ?? [], StorageItemIds = _storageItemIds?.ToList() ?? [];
}
