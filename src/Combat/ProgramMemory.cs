/*
 * Holds RAM as a list of slots for program copies, each copy with an instance id unique within
 * this memory. Removing a copy nulls its slot, and later adds reuse the lowest empty slot. The
 * string view (enumeration, Count and the indexer) skips empty slots and yields program ids in
 * slot order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CyberHacker.Combat;

public sealed record RamProgram(int InstanceId, string ProgramId)
{
    public bool Retained { get; init; }
}

public sealed class ProgramMemory : IReadOnlyList<string>
{
    private readonly List<RamProgram?> _slots = [];
    private int _nextId = 1;

    public IReadOnlyList<RamProgram?> Slots => _slots.AsReadOnly();
    public int Count => _slots.Count(p => p is not null);
    /// <summary>
    /// The index counts only occupied slots, so it can differ from the slot position; each access
    /// walks the slots.
    /// </summary>
    public string this[int index] => this.Skip(index).First();

    public RamProgram Add(string id)
    {
        // The increment is checked before any state changes, so an exhausted counter throws
        // without adding; CanAllocate reports whether another add can succeed.
        var next = checked(_nextId + 1);
        var copy = new RamProgram(_nextId, id);
        _nextId = next;
        var empty = _slots.FindIndex(p => p is null);
        if (empty < 0)
            _slots.Add(copy);
        else
            _slots[empty] = copy;
        // Raised after the slot is filled, with the same copy that is returned.
        CopyAdded?.Invoke(copy);
        return copy;
    }

    internal event Action<RamProgram>? CopyAdded;
    internal bool CanAllocate => _nextId < int.MaxValue;

    public bool SetRetained(int instanceId, bool retained = true)
    {
        var index = _slots.FindIndex(p => p?.InstanceId == instanceId);
        if (index < 0) return false;
        // Records are immutable, so the slot gets a modified copy; references held elsewhere keep
        // the old Retained value.
        _slots[index] = _slots[index] with { Retained = retained };
        return true;
    }

    public void ClearRetention()
    {
        for (var i = 0; i < _slots.Count; i++)
            if (_slots[i] is { Retained: true } p) _slots[i] = p with { Retained = false };
    }

    public void AddRange(IEnumerable<string> ids)
    {
        foreach (var id in ids) Add(id);
    }

    /// <summary>
    /// Empties the slots but not the id counter, so new copies never reuse an earlier instance id.
    /// </summary>
    public void Clear() => _slots.Clear();
    public bool Contains(string id) => _slots.Any(p => p?.ProgramId == id);
    public RamProgram? Find(int instanceId) => _slots.FirstOrDefault(p => p?.InstanceId == instanceId);
    public bool RemoveInstance(int instanceId)
    {
        var index = _slots.FindIndex(p => p?.InstanceId == instanceId);
        if (index < 0) return false;
        _slots[index] = null;
        return true;
    }

    public void RemoveAll(Predicate<string> predicate)
    {
        for (var i = 0; i < _slots.Count; i++)
            if (_slots[i] is { } p && predicate(p.ProgramId))
                _slots[i] = null;
    }

    public IEnumerator<string> GetEnumerator() =>
        _slots.Where(p => p is not null).Select(p => p!.ProgramId).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed record TrashProgramCopy(Guid Handle, string ProgramId);
