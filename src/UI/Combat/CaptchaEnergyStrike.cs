/*
 * Overlay control that draws a six-character code which streams from a source point, scrambles and
 * shatters over about 1.15 seconds. The owner calls Configure, then SetPose each frame with age,
 * source and bounds, and Stop to hide it; every derived value comes from the stored age.
 */
using Godot;

namespace CyberHacker.UI.Combat
{
	public partial class CaptchaEnergyStrike : Control
	{
		private bool _available;
		/// <summary>
		/// Any age past 1.15 keeps the strike inactive; Stop uses the same value.
		/// </summary>
		private float _age = 10.0f;
		private Vector2 _source;
		private Font _font;
		public int Seed { get; set; } = 1337;
		private const string Initial = "aK7pQ2";
		private const string Alphabet = "aBcDeFgHjKmNpQrStUvWxYz23456789";

		public bool CanProject => _available && new Rect2(Vector2.Zero, Size).HasPoint(_source);
		public bool Active => CanProject && _age is >= 0.05f and < 1.15f;
		/// <summary>
		/// 0 until age 0.25, reaching 1 at 0.95; its squared uses make the drop and growth ease in.
		/// </summary>
		public float Depth => Mathf.Clamp((_age - 0.25f) / 0.7f, 0.0f, 1.0f);
		public Vector2 Centre => _source + new Vector2(0.0f, 130.0f) * Depth * Depth;
		public float Length => Mathf.Lerp(54.0f, 150.0f, Depth * Depth);
		/// <summary>
		/// Advances every 0.12 s after 0.25; age 0.5 gives tick 3.
		/// </summary>
		public int MutationTick => _age <= 0.25f ? 0 : (int)((_age - 0.25f) / 0.12f) + 1;
		public string Code
		{
			get
			{
				var characters = new char[6];
				for (int slot = 0; slot < 6; slot++)
				{
					int tick = MutationTick;
					// The multiple-of-3 test runs first, so tick 6 scrambles instead of
					// lowercasing; long arithmetic and the uint cast keep the index non-negative
					// for any Seed.
					characters[slot] = tick == 0 ? Initial[slot]
						: tick % 3 == 0 ? Alphabet[(int)((slot * 73L + tick * 29 + (uint)Seed) % Alphabet.Length)]
						: tick % 2 == 0 ? char.ToLowerInvariant(Initial[slot]) : char.ToUpperInvariant(Initial[slot]);
				}
				return new string(characters);
			}
		}
		/// <summary>
		/// Both branches permute 0–5, so no two characters share a slot; tick 1 sends index 0 to 0
		/// and index 5 to 1.
		/// </summary>
		public int Slot(int index) => MutationTick == 0 ? index : MutationTick % 2 == 0
			? (index + MutationTick) % 6 : (5 - index + MutationTick) % 6;
		public override void _Ready()
		{
			MouseFilter = MouseFilterEnum.Ignore;
			ClipContents = true;
			ZIndex = 10;
			_font = ThemeDB.FallbackFont;
		}
		public void Configure(bool available) => _available = available;
		public void SetPose(float age, Vector2 source, Rect2 bounds)
		{
			_age = age;
			Position = bounds.Position;
			Size = bounds.Size;
			// Kept relative to the new Position because drawing uses local coordinates.
			_source = source - Position;
			QueueRedraw();
		}
		public void Stop()
		{
			_age = 10.0f;
			QueueRedraw();
		}
		public override void _Draw()
		{
			if (!Active) return;
			float alpha = Mathf.SmoothStep(0.05f, 0.12f, _age) * (1.0f - Mathf.SmoothStep(0.95f, 1.15f, _age));
			int fontSize = (int)Mathf.Lerp(14.0f, 34.0f, Depth * Depth);
			float step = Length / 6.0f;
			string code = Code;
			float stream = _age > 0.25f ? Mathf.SmoothStep(0.25f, 0.5f, _age) : 0.0f;
			for (int i = 0; i < 6; i++)
			{
				float shatter = Mathf.Clamp((_age - 0.95f) / 0.2f, 0.0f, 1.0f);
				Vector2 position = Centre + new Vector2(
					(Slot(i) - 2.5f) * step + Mathf.Sin(_age * 15.0f + i * 1.7f) * step * 0.42f * stream,
					Mathf.Sin(_age * 12.0f + i * 1.4f) * 12.0f * stream) +
					new Vector2((i - 2.5f) * shatter * 20.0f, -shatter * (i % 2 == 0 ? 20 : -20));
				float rotation = stream * Mathf.Sin(_age * 7.0f + i) * 0.35f;
				DrawSetTransform(position, rotation);
				// Centres the glyph horizontally and lowers the baseline by 0.35 of the size so it
				// sits roughly centred on position.
				Vector2 local = new(-_font.GetStringSize(code[i].ToString(), fontSize: fontSize).X / 2.0f, fontSize * 0.35f);
				DrawStringOutline(_font, local, code[i].ToString(), fontSize: fontSize, size: 2,
					modulate: new Color(0.015f, 0.3f, 0.7f, alpha * 0.75f));
				DrawString(_font, local, code[i].ToString(), fontSize: fontSize,
					modulate: new Color(0.7f, 0.95f, 1.0f, alpha));
				// Resets the transform so the slivers below use unrotated local coordinates.
				DrawSetTransform(Vector2.Zero);
				if (shatter > 0.0f)
					for (int sliver = 0; sliver < 3; sliver++)
						DrawRect(new Rect2(position + new Vector2((sliver - 1) * 12 + (i - 2.5f) * shatter * 10.0f,
							shatter * (sliver - 1) * 20.0f), new Vector2(2 + sliver, 2)), new Color(0.2f, 0.75f, 1.0f, alpha * 0.6f));
			}
		}
	}
}
