/*
 * Builds the player's RAM slots and animates corrupt injections into them. CreateRam creates up to
 * five slot controls, three in the stage row and two in the RAM row, and rebuilds them all when
 * capacity changes. PresentCorruptInjection finds the source control through
 * ResolveCorruptInjectionSource and builds a modified copy of the targeted program with
 * CorruptInjectionSlot. It then tweens a copy box from beside the target slot onto it, records
 * that box in _ramInterfaces and refreshes the RAM and buttons. Program id 35 follows its own path
 * in all three helpers.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyberHacker.UI.Combat;

public partial class CombatView
{
    private void CreateRam()
    {
        // Capacity is at least one, so a MaxRam of 0 still builds slot 0.
        int newCapacity = Math.Max(1, _battle.Player.MaxRam);
        // A capacity change frees every slot control and RAM interface and nulls its entry, so the
        // loop below rebuilds them all from scratch.
        if (newCapacity != _ramCapacity) for (int i = 0; i < _ramSlots.Count; i++) { _ramSlots[i]?.QueueFree(); _ramSlots[i] = null!; if (i < _ramInterfaces.Count) { _ramInterfaces[i]?.QueueFree(); _ramInterfaces[i] = null; } }
        _ramCapacity = newCapacity;
        while (_ramSlots.Count < Math.Max(5, _ramCapacity)) _ramSlots.Add(null!);
        while (_ramInterfaces.Count < 5) _ramInterfaces.Add(null);
        for (int i = 0; i < 5; i++)
        {
            // Slots beyond capacity are hidden instead of freed; with capacity 3, indexes 3 and 4
            // are hidden if they exist.
            if (i >= _ramCapacity) { if (_ramSlots[i] is { } hidden) hidden.Visible = false; continue; }
            // An existing valid slot is kept, so repeated calls with an unchanged capacity build
            // nothing new.
            if (GodotObject.IsInstanceValid(_ramSlots[i])) continue;
            _ramSlots[i] = new Control { CustomMinimumSize = new Vector2(112, 78), MouseFilter = MouseFilterEnum.Ignore };
            // The handlers capture this per-iteration copy because a C# for-loop variable is
            // shared across iterations, and capturing i would see its final value.
            int slot = i;
            _ramSlots[i].GuiInput += e => { if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left) SelectRamSlot(slot); };
            _ramSlots[i].MouseEntered += () => CreateOrShowHint(_ramSlots[slot], Internal(slot).Item is null ? "Empty Slot" : ItemText.Program(Internal(slot)));
            _ramSlots[i].MouseExited += () => _ramSlots[slot].GetNode<Control>("Hint").Visible = false;
            var frame = new TextureRect { Name = "Frame", Position = new Vector2(0, 1), Size = new Vector2(112, 78), Texture = _assets.LoadTexture("Assets/UI/RAM_slot.png"), MouseFilter = MouseFilterEnum.Stop };
            frame.GuiInput += e => { if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left) SelectRamSlot(slot); };
            _ramSlots[i].AddChild(frame);
            var label = TextLabel((Godot.Font)_assets.LoadFont("Assets/Fonts/Times_New_Roman_Bold.ttf"), 16, new StringName("PrimaryColor")); label.Position = new Vector2(22, 35); label.Size = new Vector2(70, 40); var icon = new ServerLink(_assets, () => { }, null, new Vector2(52, 44)); icon.Position = new Vector2(30, 18); icon.MouseFilter = MouseFilterEnum.Ignore; _ramSlots[i].AddChild(label); _ramSlots[i].AddChild(icon);
            // Indexes 0 to 2 go into the stage row and 3 to 4 into the RAM row.
            if (i < 3) _stageRow.AddChild(_ramSlots[i]); else _ramRow.AddChild(_ramSlots[i]);
        }
    }

    private async Task PresentCorruptInjection(CorruptInjectionBatch batch)
    {
        // The target is the player's program in the remote stage slot; with no visible source, a
        // local backlash or no target, only the buttons are refreshed.
        Control? source = ResolveCorruptInjectionSource(batch);
        ProgramView? target = _battle.Player.Programs.Ram.FirstOrDefault(p => p.Slot == _remoteStageSlot);
        if (!IsVisibleInTree(source) || IsLocalCorruptBacklash(batch) || target is null)
        {
            UpdateButtons();
            return;
        }

        // The box is a fifth of the PlayerRAM width and half its height: 800 x 200 gives 160 x
        // 100.
        Vector2 boxSize = new(_canvas!.GetNode<Control>("PlayerRAM").Size.X / 5f, _canvas.GetNode<Control>("PlayerRAM").Size.Y / 2f);
        // The old pivot offset is subtracted from the position before the pivot is zeroed, and the
        // first child is set to 4/3 of the box size.
        source!.CustomMinimumSize = source.Size = boxSize;
        source.Position -= source.PivotOffset;
        source.PivotOffset = Vector2.Zero;
        ((Control)source.GetChild(0)).Size = boxSize * 1.3333334f;
        // The injected copy carries the batch pulse as its attack for both kinds of batch.
        ProgramView inject = CorruptInjectionSlot(batch, target);
        inject.BaseAttack = batch.Pulse.ToString();
        Control targetControl = _ramSlots[_remoteStageSlot];

        _ = PlayUi(AudioEventClip.CorruptInjection);
        Vector2 earlier = Vector2.Zero;
        // Starts one step later when the target's slot already holds a selected program; always runs
        // down to -11.
        for (int delta = _selectedSlot == _remoteStageSlot && _selectedProgram is not null ? -1 : -2; delta >= -11; delta--)
            earlier = CollectorTween(earlier, Mathf.Pow(_stageRow.GetSpacing(0), delta));
        earlier = CollectorTween(earlier, _stageRow.GetSpacing(0) / 2f);
        var tween = CreateTween().SetParallel();
        tween.TweenProperty(_stageRow, ThemeProperty.Name, earlier, 0.25).SetEase(Tween.EaseType.Out);
        // The copy starts one box away toward the previous slot, clamped at 0: each axis uses the
        // sign of that slot's offset, so for slot 0 both signs are 0 and it starts on the target
        // itself.
        Vector2 injectionPosition = targetControl.Position + new Vector2(
            boxSize.X * Godot.Mathf.Sign(_ramSlots[Math.Max(0, _remoteStageSlot - 1)].Position.X - targetControl.Position.X),
            Godot.Mathf.Sign(_ramSlots[Math.Max(0, _remoteStageSlot - 1)].Position.Y - targetControl.Position.Y) * boxSize.Y * 0.95f);
        // CreateBox's result is wrapped, falling back to _ramBox when it returns null.
        Box copy = new(CreateBox(inject, false, false, null) ?? _ramBox!);
        targetControl.AddChild(copy);
        copy.Box.MouseFilter = MouseFilterEnum.Ignore; copy.Size = boxSize / 0.75f;
        copy.Box.Size = copy.Size; copy.Box.Position += copy.Box.PivotOffset; copy.Box.PivotOffset = Vector2.Zero;
        copy.Position = injectionPosition;
        copy.Scale = new Vector2(0.65f, 0.65f);
        copy.PivotOffset = copy.Size / 2f;
        // The copy is stored as this slot's interface straight away but stays hidden until the
        // tween finishes.
        _ramInterfaces[_remoteStageSlot] = copy;
        copy.Visible = false;
        tween.TweenProperty(copy, Node2D.PropertyName.Position.ToString(), targetControl.Position, 0.5).SetEase(Tween.EaseType.Out);
        // The end scale is copy height over source height: with the copy at boxSize / 0.75 and the
        // source at boxSize, a 100 px box tweens to 133.33 / 100 = 4/3.
        tween.TweenProperty(copy, Node2D.PropertyName.Scale.ToString(), Vector2.One * copy.Size.Y / source.Size.Y, 0.5).SetEase(Tween.EaseType.Out);
        await ToSignal(tween, Tween.SignalName.Finished);
        copy.Visible = true;
        AudioManager.Instance?.Stop(AudioEventClip.CorruptInjection);
        UpdateRam();
        UpdateButtons();
    }

    /// <summary>
    /// Lookup order: the staged enemy-play card for program 35, then the selected box if it is the
    /// source instance, then the source enemy's RAM boxes, then the player's RAM interfaces. Null
    /// means no match.
    /// </summary>
    private Control? ResolveCorruptInjectionSource(CorruptInjectionBatch batch)
    {
        if (batch.ProgramId == 35 && _battle.EnemyPlay is { } ambush && _enemyPlayCards.TryGetValue("staged", out var card))
        {
            // The staged card is refreshed with the enemy's current program view and made visible
            // before it is returned as the source.
            card.ApplyProgramView(ambush.Program.View(new ProgramId(_battle.EnemyPlay.Program.Id), batch.SourceSlot, 0, 0));
            card.Visible = true;
            return card;
        }
        if (batch.SourceInstanceId == _selectedInstance && IsInstanceValid(_selectedBox)) return _selectedBox!;
        if (batch.Source == PlayerOrServer.Server && _enemyViews.TryGetValue(batch.SourceInstanceId, out var enemy))
        {
            // The match needs an adversary box whose stored view has the batch's instance id and
            // slot as its position; failing that, the enemy's last adversary box is used.
            var match = enemy.Ram.FirstOrDefault(box => box.Kind == "adversary" && ((ProgramView)box.Box.GetMeta(BoxInstanceKey)).InstanceId == batch.SourceInstanceId && ((ProgramView)box.Box.GetMeta(BoxInstanceKey)).InstancePosition == (uint)batch.SourceSlot)?.View;
            return match is not null ? match : enemy.Ram.LastOrDefault(box => box.Kind == "adversary")?.View;
        }
        // Player boxes must have a positive Instance and the batch's source slot.
        return _ramInterfaces.FirstOrDefault(box => box is not null && ((ProgramView)box.Box.GetMeta(BoxInstanceKey)).Instance > 0 && ((ProgramView)box.Box.GetMeta(BoxInstanceKey)).Slot == batch.SourceSlot)?.View;
    }

    /// <summary>
    /// A backlash is any batch other than program 35 whose source is the player's own side.
    /// </summary>
    private bool IsLocalCorruptBacklash(CorruptInjectionBatch batch) => batch.ProgramId != 35 && batch.Source == _battle.Player.PlayerOrServer;

    private ProgramView CorruptInjectionSlot(CorruptInjectionBatch batch, ProgramView target)
    {
        // The with-expression returns a copy, so the player's program view itself is not changed.
        if (batch.ProgramId == 35) return target with { InstanceId = -20, Instance = 22, BaseAttack = batch.Pulse.ToString() };
        // Other batches get a negative id from the source slot: slot 2 gives -10 - 2 = -12 for
        // both InstanceId and Instance.
        int instance = -10 - batch.SourceSlot;
        return target with { InstanceId = instance, Instance = instance };
    }
}
