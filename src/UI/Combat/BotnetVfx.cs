/*
 * Draws a timed botnet attack effect onto a given Control from the current effect age in seconds.
 * Six nodes sit on a ring around the target, each linked to the next by an L-shaped red trace, and
 * fire five volleys of amber shots at jittered points near the target. Everything is derived from
 * age and canvas size, so no state carries over between calls.
 */
using Godot;

namespace CyberHacker.UI.Combat
{
	public static class BotnetVfx
	{
		public const float Arrival = 1.1f;
		public const float Duration = 1.5f;

		private static readonly Vector2[] Endpoints =
		[
			new Vector2(-1.0f, -0.30f), new Vector2(-0.72f, -1.0f),
			new Vector2(0.15f, -1.18f), new Vector2(0.95f, -0.72f),
			new Vector2(1.12f, 0.28f), new Vector2(-0.85f, 0.72f)
		];
		private static readonly float[] Waves = [0.30f, 0.55f, 0.75f, 0.90f, 1.00f];
		private static readonly Color Red = new("df4932"), Amber = new("dc8b45");

		public static void Draw(Control canvas, Vector2 target, Vector2 artwork, float age)
		{
			// Scales sizes with canvas height against 1080; a 720-pixel canvas gives about 0.67,
			// held within 0.55–1.4.
			float scale = Mathf.Clamp(canvas.Size.Y / 1080.0f, 0.55f, 1.4f);
			Vector2 spread = artwork * 0.5f + new Vector2(108.0f, 78.0f) * scale;
			// Stretches each unit offset across half the artwork plus a margin, then clamps it
			// inside an inset of the canvas so sprites stay on screen.
			Vector2 Node(int index) => (target + Endpoints[index] * spread).Clamp(
				new Vector2(24.0f, 30.0f) * scale, canvas.Size - new Vector2(24.0f, 30.0f) * scale);
			// Stays 1 until age 1.3 and falls to 0 at Duration; age 1.4 gives 0.5.
			float fade = Mathf.Clamp((Duration - age) / 0.2f, 0.0f, 1.0f);
			for (int i = 0; i < Endpoints.Length; i++)
			{
				Vector2 source = Node(i), next = Node((i + 1) % Endpoints.Length);
				// Each node appears 0.025 s after the previous one and ramps in over 0.14 s.
				float reveal = Mathf.Clamp((age - i * 0.025f) / 0.14f, 0.0f, 1.0f);
				float flicker = age > 1.3f ? (Mathf.Sin(age * 115.0f + i * 7.0f) > 0.0f ? 1.0f : 0.25f) : 1.0f;
				float laser = reveal * fade * flicker;
				// A sine hump from Arrival to 1.3, peaking at age 1.2, brightens the traces while
				// volleys land.
				float impact = age >= Arrival && age < 1.3f ? Mathf.Sin((age - Arrival) / 0.2f * Mathf.Pi) : 0.0f;
				Vector2 turn = new(next.X, source.Y);
				canvas.DrawLine(source, turn, new Color(Red, reveal * fade * (0.12f + impact * 0.35f)), scale, true);
				canvas.DrawLine(turn, next, new Color(Red, reveal * fade * (0.12f + impact * 0.35f)), scale, true);
				var sprite = new Rect2(source - new Vector2(13.0f, 10.0f) * scale, new Vector2(26.0f, 20.0f) * scale);
				canvas.DrawRect(sprite, new Color(0.045f, 0.025f, 0.02f, laser * 0.9f));
				canvas.DrawRect(sprite, new Color(Red, laser * 0.85f), false, scale);
				canvas.DrawRect(new Rect2(source - new Vector2(8.0f, 5.0f) * scale, new Vector2(16.0f, 8.0f) * scale),
					new Color(Amber, laser * 0.65f), false, scale);
				for (int leg = -1; leg <= 1; leg++)
				{
					Vector2 pad = source + new Vector2(leg * 7.0f, 10.0f) * scale;
					canvas.DrawLine(pad, pad + new Vector2(0.0f, 5.0f) * scale, new Color(Red, laser), scale);
				}
				canvas.DrawRect(new Rect2(source + new Vector2(5.0f, 5.0f) * scale, new Vector2(3.0f, 2.0f) * scale),
					new Color(Amber, laser));
				for (int wave = 0; wave < Waves.Length; wave++)
				{
					// Nodes are offset by 0 to 0.036 s depending on i % 3, except in the last
					// volley, which leaves together at 1.0 and lands on Arrival after the 0.10 s
					// flight.
					float start = Waves[wave] + (wave == Waves.Length - 1 ? 0.0f : (i % 3) * 0.018f);
					float travel = (age - start) / 0.10f;
					// Modulo jitter keeps each hit within ±17 by ±21 of the target; i = 2, wave =
					// 1 gives (16, -19) before scaling.
					Vector2 hitPoint = target + new Vector2((i * 13 + wave * 7) % 35 - 17,
						(i * 17 + wave * 11) % 43 - 21) * scale;
					if (travel is >= 0.0f and < 1.0f)
					{
						Vector2 heading = (hitPoint - source).Normalized();
						Vector2 head = source.Lerp(hitPoint, travel);
						canvas.DrawLine(head - heading * 9.0f * scale, head, new Color(Amber, 0.85f), 2.0f * scale, true);
						canvas.DrawRect(new Rect2(head + heading.Orthogonal() * 4.0f * scale,
							new Vector2(3.0f, 2.0f) * scale), new Color(Red, 0.7f));
					}
					// The hit flash begins when the shot arrives and fades over 0.085 s.
					float impactWave = (age - start - 0.10f) / 0.085f;
					if (impactWave is >= 0.0f and < 1.0f)
						canvas.DrawRect(new Rect2(hitPoint + new Vector2(-7.0f, -2.0f) * scale,
							new Vector2(14.0f + wave * 2.0f, 3.0f) * scale), new Color(Red, (1.0f - impactWave) * 0.65f));
				}
				if (age >= 1.3f)
					for (int particle = 0; particle < 3; particle++)
					{
						// Three motes spaced along the first trace segment rise at 20 pixels per
						// second times scale.
						Vector2 aura = source.Lerp(turn, (particle + 1) / 4.0f) + new Vector2(particle * 5.0f, -20.0f * (age - 1.3f)) * scale;
						canvas.DrawRect(new Rect2(aura, new Vector2(4.0f, 2.0f) * scale), new Color(Amber, fade * 0.5f));
					}
			}
			if (age >= Arrival && age < 1.3f)
			{
				float corruption = 1.0f - (age - Arrival) / 0.2f;
				for (int band = 0; band < 7; band++)
				{
					// Widths cycle through 35, 53 and 71 percent of the artwork width; bands sit a
					// tenth of its height apart, centred on band 3.
					float width = artwork.X * (0.35f + (band % 3) * 0.18f);
					Vector2 position = target + new Vector2(-width / 2.0f + Mathf.Sin(band * 13.0f) * 8.0f * scale,
						(band - 3) * artwork.Y * 0.1f);
					canvas.DrawRect(new Rect2(position, new Vector2(width, 3.0f * scale)),
						new Color(band % 2 == 0 ? Red : Amber, corruption * 0.65f));
				}
			}
		}
	}
}
