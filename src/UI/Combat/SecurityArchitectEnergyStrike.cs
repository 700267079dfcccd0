/*
 * Draws a timed energy-strike effect: five wireframe triangle shapes that grow and drift down from
 * source points, then a brief flash at the fifth source. Callers enable it with Configure, drive
 * it each frame with SetPose (age, screen-space sources, bounds) and reset it with Stop; every
 * call queues a redraw that _Draw renders from this shared state.
 */
using Godot;
using System;

namespace CyberHacker.UI.Combat
{
    public partial class SecurityArchitectEnergyStrike : Control
    {
        private bool _available;
        /// <summary>
        /// An age of 10 lies outside the active window, so nothing draws until SetPose supplies a
        /// real age.
        /// </summary>
        private float _age = 10f;
        private Vector2[] _sources = Array.Empty<Vector2>();
        /// <summary>
        /// Only the first source is tested against the control's local rectangle.
        /// </summary>
        public bool CanProject => _available && _sources.Length > 0 && new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
        public bool Active => CanProject && _age >= .25f && _age < 1.8f;
        public int LogicalEmissions => 5;

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            ClipContents = true;
            ZIndex = 10;
        }

        public void Configure(bool available)
        {
            _available = available;
        }
        public void SetPose(float age, Vector2[] sources, Rect2 bounds)
        {
            Position = bounds.Position;
            Size = bounds.Size;
            _sources = new Vector2[sources.Length];
            for (int i = 0; i < sources.Length; i++)
                _sources[i] = sources[i] - Position;
            _age = age;
            QueueRedraw();
        }
        public void Stop()
        {
            _age = 10f;
            QueueRedraw();
        }

        public override void _Draw()
        {
            // _Draw indexes sources 0 to 4, so callers must pass at least five.
            if (!Active) return;
            for (int i = 0; i < LogicalEmissions; i++)
            {
                // Emission i runs from age 0.3 + 0.15i for 0.75; e.g. i=2 spans ages 0.6 to 1.35.
                float local = (_age - .3f - i * .15f) / .75f;
                if (local < 0 || local > 1) continue;
                float eased = local * local;
                // Each shape drops 100 down and spreads sideways by (i-2)*12, so i=0 ends 24 left
                // and i=4 ends 24 right.
                var center = _sources[i] + new Vector2((i - 2) * 12f, 100f) * eased;
                // Alpha fades in and out, peaking at local 0.5.
                float radius = Mathf.Lerp(4f, 34f, eased), a = Mathf.Sin(local * Mathf.Pi);
                var p = new[] { center + new Vector2(-radius, -radius * .5f), center + new Vector2(radius, -radius * .5f), center + new Vector2(0, radius * .6f), center };
                for (int edge = 0; edge < 3; edge++)
                {
                    DrawLine(p[edge], p[3], new Color(.05f, .4f, 1f, a * .2f), 4f, true);
                    DrawLine(p[edge], p[3], new Color(.2f, .9f, 1f, a), 1.5f, true);
                    DrawRect(new Rect2(p[edge] - Vector2.One * 2f, Vector2.One * 4f), new Color(.7f, 1f, 1f, a), false, 1f);
                }
            }
            if (_age > 1.3f && _age < 1.52f)
            {
                // The flash lasts 0.22 and peaks at age 1.41.
                float mix = Mathf.Sin((_age - 1.3f) / .22f * Mathf.Pi);
                DrawCircle(_sources[4], 5 + mix * 6, new Color(.7f, 1, 1, mix * .75f));
            }
        }
    }
}
