/*
 * Renders one help topic into this container and replaces whatever it showed before.
 * DisplayReference hands the whole body to a HelpReferenceView. Display builds a panel, a scroll
 * area that cannot scroll sideways, a centered reading column and one block per section. Both
 * methods leave BodyScroll pointing at the scroll area that now holds the body, so outside code
 * can scroll either kind of article the same way.
 */
using System;
using Godot;
using CyberHacker.Combat;

namespace CyberHacker.UI.Help;

public partial class HelpArticle : VBoxContainer
{
    public ScrollContainer BodyScroll { get; private set; } = null!;
    public HelpTopic Topic { get; private set; } = null!;

    /// <summary>
    /// Uses the same clearing step as Display, so switching between the two modes never leaves the
    /// other mode's nodes behind.
    /// </summary>
    public void DisplayReference(HelpTopic topic, BattleContent content)
    {
        Topic = topic;
        // RemoveChild detaches each old node at once, so it stops taking layout space before the
        // new body is added. QueueFree then deletes it at the end of the frame rather than
        // immediately.
        foreach (var child in GetChildren())
        {
            RemoveChild(child);
            child.QueueFree();
        }

        SizeFlagsVertical = SizeFlags.ExpandFill;
        var view = new HelpReferenceView();
        AddChild(view);
        view.Display(topic, content);
        // In this mode no ScrollContainer is created here, so BodyScroll is pointed at the scroll
        // area the view owns.
        BodyScroll = view.CollectionScroll;
    }

    public void Display(HelpTopic topic)
    {
        Topic = topic;
        foreach (var child in GetChildren())
        {
            RemoveChild(child);
            child.QueueFree();
        }

        SizeFlagsVertical = SizeFlags.ExpandFill;
        var panel = HelpVisuals.Panel("content_panel", 28);
        panel.SizeFlagsVertical = SizeFlags.ExpandFill;
        AddChild(panel);
        BodyScroll = new ScrollContainer
        {
            Name = "BodyScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            FollowFocus = true,
        };
        panel.AddChild(BodyScroll);
        var readingMargin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        BodyScroll.AddChild(readingMargin);
        // Copied to a local so the resize handler keeps referring to the container made in this
        // call, even after a later Display or DisplayReference replaces BodyScroll.
        var scroll = BodyScroll;
        scroll.Resized += () =>
        {
            // Keeps the text column at most 900 pixels wide by splitting the extra width equally
            // between the two sides. A 1300-pixel scroll area gives 400 / 2 = 200 on each side. At
            // 800 the negative result is clamped to 0. The int cast happens before halving, so a
            // width of 901 gives 1 / 2 = 0.
            int margin = Math.Max(0, (int)(scroll.Size.X - 900.0f) / 2);
            readingMargin.AddThemeConstantOverride("margin_left", margin);
            readingMargin.AddThemeConstantOverride("margin_right", margin);
        };
        var sections = HelpVisuals.Column(22);
        sections.Name = "Sections";
        readingMargin.AddChild(sections);

        // Available is false exactly when the topic has no sections, so such a topic shows only
        // this placeholder and the section loop is skipped.
        if (!topic.Available)
        {
            sections.AddChild(HelpVisuals.Text("CONTENT PENDING", 26, true));
            sections.AddChild(HelpVisuals.Text("This topic is not available yet. The three Getting Started articles are ready to read.", 20, true));
            return;
        }
        foreach (var section in topic.Sections)
        {
            var box = HelpVisuals.Column(12);
            sections.AddChild(box);
            var heading = HelpVisuals.Text(section.Heading, 24, true);
            heading.Modulate = HelpVisuals.Cyan;
            box.AddChild(heading);
            // Ignore keeps the separator from taking mouse events.
            box.AddChild(new HSeparator { MouseFilter = MouseFilterEnum.Ignore });
            foreach (string paragraph in section.Paragraphs)
                box.AddChild(HelpVisuals.Text(paragraph, 20, true));
            // Bullets, Callout, Flow and Illustration are optional record fields, and each null
            // check skips its block. A section built with only paragraphs therefore renders just
            // its heading, separator and text.
            if (section.Bullets is not null)
                foreach (string bullet in section.Bullets)
                    box.AddChild(HelpVisuals.Text("•  " + bullet, 20, true));
            if (section.Callout is not null)
            {
                var rulePanel = new PanelContainer { Name = "CriticalRule" };
                box.AddChild(rulePanel);
                rulePanel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
                {
                    BgColor = new Color("191d22"),
                    BorderColor = HelpVisuals.Amber,
                    BorderWidthLeft = 3,
                    ContentMarginLeft = 18,
                    ContentMarginRight = 18,
                    ContentMarginTop = 12,
                    ContentMarginBottom = 12,
                });
                var callout = HelpVisuals.Text(section.Callout, 20, true);
                callout.Modulate = HelpVisuals.Amber;
                rulePanel.AddChild(callout);
            }
            if (section.Flow is not null)
            {
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 8);
                box.AddChild(row);
                for (int i = 0; i < section.Flow.Length; i++)
                {
                    // Arrows go only between tiles, so a five-entry flow such as 01 to 05 yields
                    // five tiles and four arrows.
                    if (i > 0)
                    {
                        var arrow = HelpVisuals.Text("→", 20);
                        arrow.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
                        row.AddChild(arrow);
                    }
                    var tile = HelpVisuals.Panel("topic_tile", 12);
                    tile.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                    row.AddChild(tile);
                    var label = HelpVisuals.Text(section.Flow[i], 17);
                    label.HorizontalAlignment = HorizontalAlignment.Center;
                    tile.AddChild(label);
                }
            }
            if (section.Illustration is not null)
                box.AddChild(HelpVisuals.Picture(section.Illustration, new Vector2(0, 160)));
        }
    }
}
