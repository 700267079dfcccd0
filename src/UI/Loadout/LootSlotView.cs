/*
 * A loot slot tile that builds its frame, artwork, name label, hidden position label and info
 * button in code, and is then filled by Configure. Configure records the loot, the combat flag and
 * usability, then calls SetInteraction(true), which sets the frame tint and the cursor from that
 * state. A left click, Space or Enter runs Activate, which emits UseRequested in combat and
 * Selected outside it, both carrying the slot index. Configure writes to the child nodes, so it
 * needs _Ready to have run first.
 */
using System;
using Godot;
using CyberHacker.Data;
using CyberHacker.UI.Combat;
using CyberHacker.UI.Services;

namespace CyberHacker.UI.Loadout;

public partial class LootSlotView : Control
{
	[Signal]
	public delegate void UseRequestedEventHandler(int slot);

	[Signal]
	public delegate void SelectedEventHandler(int slot);

	public int Slot { get; private set; }
	public string LootId { get; private set; }
	public ProgramInfoButton Info { get; private set; }
	public bool IsPassive { get; private set; }
	public bool CanActivate => _enabled && _usable;

	/// <summary>
	/// Turns the frame texture to grayscale luminance and multiplies it by the color passed on from
	/// the vertex stage, so the frame shows in the tint chosen in SetInteraction rather than in its
	/// own colors.
	/// </summary>
	private static readonly Shader TintShader = new() { Code = "shader_type canvas_item; varying vec4 state_tint; void vertex() { state_tint = COLOR; } void fragment() { vec4 tex = texture(TEXTURE, UV); float light = dot(tex.rgb, vec3(0.2126, 0.7152, 0.0722)); COLOR = vec4(vec3(light), tex.a) * state_tint; }" };
	private TextureRect _art;
	private Label _name;
	private Label _position;
	private bool _combat;
	private bool _usable;
	private bool _enabled;
	private TextureRect _frame;

	public override void _Ready()
	{
		CustomMinimumSize = new Vector2(98, 94);
		FocusMode = Control.FocusModeEnum.All;
		MouseDefaultCursorShape = Control.CursorShape.PointingHand;

		var frame = new TextureRect { Name = "SlotFrame", Texture = GD.Load<Texture2D>("res://Assets/Images/loadout/loot_slot.png"), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = Control.MouseFilterEnum.Ignore };
		AddChild(frame);
		frame.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		_frame = frame;

		_art = new TextureRect { Name = "Artwork", ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = Control.MouseFilterEnum.Ignore };
		// Anchors are fractions of the slot. The artwork spans from 20% to 80% of the width, and
		// with zero offsets it fills that box exactly.
		Place(_art, 0.2f, 0.16f, 0.8f, 0.66f);

		_name = new Label { Name = "ItemName", HorizontalAlignment = HorizontalAlignment.Center, ClipText = true, AutowrapMode = TextServer.AutowrapMode.WordSmart, MaxLinesVisible = 2, TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming, MouseFilter = Control.MouseFilterEnum.Ignore };
		_name.AddThemeFontSizeOverride("font_size", 10);
		_name.AddThemeConstantOverride("line_spacing", 0);
		Place(_name, 0.1f, 0.65f, 0.9f, 0.94f);

		_position = new Label { Name = "Position", HorizontalAlignment = HorizontalAlignment.Right, MouseFilter = Control.MouseFilterEnum.Ignore };
		_position.AddThemeFontSizeOverride("font_size", 10);
		Place(_position, 0.72f, 0.1f, 0.88f, 0.23f);
		Info = new ProgramInfoButton { Name = "Info", Card = this, HudHierarchy = true, CustomMinimumSize = new Vector2(18, 18) };
		// Equal left and right anchors give a zero-size anchor box at about 11% across, so the
		// explicit 18x18 Size is what gives the button its area.
		Place(Info, 0.11f, 0.13f, 0.11f, 0.13f);
		Info.Size = new Vector2(18, 18);
		_position.Hide();
	}

	private void Place(Control child, float left, float top, float right, float bottom)
	{
		AddChild(child);
		child.AnchorLeft = left; child.AnchorTop = top; child.AnchorRight = right; child.AnchorBottom = bottom;
	}

	public void Configure(int slot, LootItem loot, bool combat, bool usable = true)
	{
		Slot = slot;
		LootId = loot?.Id;
		_combat = combat;
		// Passive loot, with a duration of Always, is never usable, and an empty slot isn't
		// either.
		_usable = loot is not null && loot.Duration != LootDuration.Always && usable;
		IsPassive = loot?.Duration == LootDuration.Always;
		_frame.Material = combat ? new ShaderMaterial { Shader = TintShader } : null;
		// The label is one-based, so slot 0 shows "1".
		_position.Text = (slot + 1).ToString();
		_name.Text = loot?.Name ?? "EMPTY";
		_art.Texture = loot == null ? null : CombatArtwork.Definition("Loot", loot.Id);
		CombatArtwork.ApplyArtworkFilter(_art);
		Info.Visible = loot is not null;
		Info.Details = loot is null ? "" : $"{loot.Name}\n{loot.Rarity.ToString().ToUpperInvariant()} / {PlayerText.Duration(loot.Duration)}\n{ServiceItemText.LootEffects(loot)}\n{loot.Description}" + (loot.Benefits?.Damage is not null ? "\n" + PlayerText.FixedLootDamage : "");
		// Replaces the general details text entirely for this one item.
		if (loot?.Id == "packet_burst") Info.Details = $"{loot.Name}\n{loot.Benefits?.Damage} DAMAGE • ALL ENEMIES\nFixed damage, absorbed by Firewall.";
		// Every Configure call enables interaction again, whatever state the slot had before.
		SetInteraction(true);
	}

	public void SetInteraction(bool enabled)
	{
		_enabled = enabled;
		// Frame tint by precedence: an empty slot is dim teal-grey, any slot outside combat is
		// white, usable loot is amber when enabled and brown when disabled, passive loot is teal,
		// and anything else is grey. Values above 1 brighten the frame.
		_frame.Modulate = LootId is null ? new Color(0.30f, 0.42f, 0.44f) : !_combat ? Colors.White : _usable ? enabled ? new Color(1.3f, 0.72f, 0.24f) : new Color(0.46f, 0.35f, 0.23f) : IsPassive ? new Color(0.40f, 0.68f, 0.70f) : new Color(0.3f, 0.42f, 0.44f);
		MouseDefaultCursorShape = enabled && (!_combat || _usable) ? Control.CursorShape.PointingHand : Control.CursorShape.Arrow;
	}

	public void SetSelected(bool selected) => Modulate = selected ? new Color(1.15f, 1.25f, 1.25f) : Colors.White;

	private void Activate()
	{
		// Outside combat only the enabled flag is checked, so an empty slot can still emit
		// Selected.
		if (!_enabled || (_combat && !_usable)) return;
		EmitSignal(_combat ? SignalName.UseRequested : SignalName.Selected, Slot);
	}

	public override void _GuiInput(InputEvent input)
	{
		// Key repeats are ignored, and AcceptEvent stops the input from reaching other controls.
		if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } || input is InputEventKey { Keycode: Key.Space or Key.Enter, Pressed: true, Echo: false })
		{
			Activate();
			AcceptEvent();
		}
	}
}
