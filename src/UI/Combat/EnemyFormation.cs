using System.Linq;
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// Arranges supplied enemy presentation views without owning gameplay enemies.
/// Each card fills its share of the measured layer.
/// </summary>
public partial class EnemyFormation : Container
{
    private const float Gap = 8f;

    public override Vector2 _GetMinimumSize()
    {
        int n = GetChildCount();
        // Up to four enemies share one row, otherwise three per row. Five give 2 rows and a height
        // of 2*220+8 = 448. No children still reserve one 290 row.
        int c = n <= 3 ? System.Math.Max(1, n) : n == 4 ? 4 : 3;
        int r = System.Math.Max(1, (n + c - 1) / c);
        // Child minima are intentionally neutral: never infer a card height from the current Godot window mode.
        return new Vector2(0f, r * (n > 3 ? 220 : 290)
            + (r - 1) * Gap);
    }

    public override void _Notification(int what)
    {
        if (what != NotificationSortChildren)
            return;
        Control[] nodes = GetChildren().OfType<Control>().Where(child => child.Visible).ToArray();
        int c = nodes.Length <= 3 ? System.Math.Max(1, nodes.Length) : nodes.Length == 4 ? 4 : 3;
        int r = System.Math.Max(1, (nodes.Length + c - 1) / c);

        float w = System.Math.Min(360f, (Size.X - Gap * (c - 1)) / c);
        // Cards never shrink below 220 or 290, even if rows then overflow.
        float h = System.Math.Max(nodes.Length > 3 ? 220f : 290f, (Size.Y - Gap * (r - 1)) / r);
        bool compactWide = nodes.Length > 3;
        for (int i = 0; i < nodes.Length; i++)
        {
            if (nodes[i] is EnemyView enemyView)
                enemyView.SetCompact(compactWide, h);
            int row = i / c;
            // The last row is centered so a five-enemy encounter does not
            // leave its bottom card stranded on the right.
            int rowCount = System.Math.Min(c, nodes.Length - row * c);
            // Center the row, e.g. 2 cards of 300 in 1000: (1000-608)/2 = 196.
            float rowX = (Size.X - (rowCount * w + (rowCount - 1) * Gap)) / 2f;
            FitChildInRect(nodes[i], new Rect2(rowX + (i % c) * (w + Gap), row * (h + Gap), w, h));
        }
    }
}
