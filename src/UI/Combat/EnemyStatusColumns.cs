/*
 * Groups enemy statuses by type, scope and enemy, and shows up to six groups as badges in two
 * columns of three, with a label counting groups that did not fit. Display reuses existing badges,
 * creating or freeing only the difference, then lays them out. Layout also reruns on every resize
 * so the right column follows the width.
 */
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Combat;
using Godot;

namespace CyberHacker.UI.Combat;

public partial class EnemyStatusColumns : Control
{
    private readonly List<StatusBadge> _badges = new();
    private Label _overflow;
    public int HiddenStatusCount { get; private set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _overflow = new Label { Name = "StatusOverflow", MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _overflow.AddThemeFontSizeOverride("font_size", 9);
        AddChild(_overflow);
        Resized += LayoutBadges;
    }

    public void Display(IEnumerable<StatusView> statuses, BattlePhase phase)
    {
        // GroupBy keeps first-appearance order, so groups past the sixth are the ones hidden; for
        // example, eight groups give six badges and two hidden.
        var groups = statuses.GroupBy(s => (s.Type, s.Scope, s.EnemyId)).Select(g => g.ToArray()).ToArray();
        HiddenStatusCount = System.Math.Max(0, groups.Length - 6);
        int visible = System.Math.Min(6, groups.Length);
        // Trimming from the end keeps the surviving badges at their indexes.
        while (_badges.Count > visible)
        {
            var badge = _badges[^1]; _badges.RemoveAt(_badges.Count - 1); RemoveChild(badge); badge.QueueFree();
        }
        for (int index = 0; index < visible; index++)
        {
            // This is true only when there are fewer badges than visible groups, so one badge is
            // created for each missing slot.
            if (index == _badges.Count)
            {
                var badge = new StatusBadge { ShowInfo = false, MouseFilter = MouseFilterEnum.Ignore };
                AddChild(badge);
                _badges.Add(badge);
            }
            _badges[index].DisplayGroup(groups[index], phase);
            _badges[index].CustomMinimumSize = new Vector2(42, 30);
            _badges[index].Size = new Vector2(42, 30);
        }
        _overflow.Text = $"+{HiddenStatusCount} INFO";
        _overflow.Visible = HiddenStatusCount > 0;
        Visible = visible > 0;
        LayoutBadges();
    }

    private void LayoutBadges()
    {
        for (int index = 0; index < _badges.Count; index++)
        {
            // Indices 0 to 2 sit at the left edge and 3 to 5 sit 42 pixels in from the right, with
            // rows 32 apart; index 4 lands at row 1, y = 32.
            _badges[index].Position = new Vector2(index < 3 ? 0 : System.Math.Max(0, Size.X - 42), index % 3 * 32);
            _badges[index].AlignColumn(index >= 3);
        }
        _overflow.Position = new Vector2(System.Math.Max(0, Size.X / 2f - 22), 0);
    }
}
