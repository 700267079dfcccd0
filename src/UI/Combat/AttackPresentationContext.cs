/*
 * Immutable bundle of endpoints, flags and optional target for presenting an attack.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public readonly record struct AttackPresentationContext(
	Vector2 From,
	Vector2 To,
	bool Hostile = false,
	bool Firewall = false,
	bool Integrity = false,
	EnemyView Target = null);
