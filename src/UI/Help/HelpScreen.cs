/*
 * Builds the Godot controls the Help browser shares and fills a help topic with the hostiles the
 * player has met. HelpVisuals makes labels, pictures, skinned panels and columns with fixed
 * styling, so every page looks alike. HostileReference.Build takes the encountered ids from the
 * player profile, keeps only the adversaries in the battle content whose ids appear there, and
 * returns a copy of the topic with new sections.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Persistence;
using CyberHacker.UI.Combat;
using Godot;

namespace CyberHacker.UI.Help;

/// <summary>Production presentation and semantic assets for the Help browser.</summary>
internal static class HelpVisuals
{
    public const string Root = "res://Assets/Images/Help/";
    public static readonly Color Cyan = new("86e4ee"), Amber = new("f1ba72");

    /// <summary>
    /// Makes a label that ignores the mouse so clicks reach the controls under it. It word-wraps
    /// unless wrap is false.
    /// </summary>
    public static Label Text(string text, int size = 20, bool wrap = true)
    {
        var l = new Godot.Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        l.AutowrapMode = wrap ? TextServer.AutowrapMode.WordSmart :
            TextServer.AutowrapMode.Off;
        l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", new("dfedf1")); return l;
    }

    /// <summary>
    /// IgnoreSize lets CustomMinimumSize set the picture's size whatever the texture's pixel size
    /// is, and the image keeps its aspect ratio, centred. The program filter is applied to every
    /// picture.
    /// </summary>
    public static TextureRect Picture(string path, Vector2 size)
    {
        var r = new TextureRect
        {
            Texture = GD.Load<Texture2D>(path), CustomMinimumSize = size,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore, FocusMode = Control.FocusModeEnum.None };
        CombatArtwork.ApplyProgramFilter(r); return r;
    }

    /// <summary>
    /// Draws the asset as a nine-slice background. The margin argument is only a lower bound:
    /// margin 20 on "header" gives 52 left, 32 right and 20 top and bottom, while margin 60 gives
    /// 60 on every side.
    /// </summary>
    public static PanelContainer Panel(string asset, int margin = 20)
    {
        var p = new PanelContainer();
        p.AddThemeStyleboxOverride("panel", new StyleBoxTexture
        {
            Texture = GD.Load<Texture2D>(Root + asset + ".png"),
            TextureMarginLeft = 32, TextureMarginRight = 32, TextureMarginTop = 24, TextureMarginBottom = 24,
            ContentMarginLeft = Math.Max(asset == "header" ? 52 : 40, margin),
            ContentMarginRight = Math.Max(32, margin), ContentMarginTop = margin, ContentMarginBottom = margin
        }); return p;
    }

    public static VBoxContainer Column(int separation = 12)
    { var v = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; v.AddThemeConstantOverride("separation", separation); return v; }
}

/// <summary>Runtime known-hostile synthesis. Additions need no .tscn change.</summary>
public static class HostileReference
{
    /// <summary>
    /// Builds the sections in this order: a summary, one section per known adversary sorted by
    /// name, an untitled line about unidentified hostiles, then a storage warning if there is one.
    /// Known ids with no matching adversary in the content are left out.
    /// </summary>
    public static HelpTopic Build(HelpTopic topic, BattleContent content, PlayerProfileStore profile)
    {
        // The set makes each per-adversary lookup cheap and merges duplicate ids.
        var known = profile.EncounteredHostileIds.ToHashSet();
        var sections = new List<HelpSection> { new("HOSTILES IDENTIFIED", new[] {
            known.Count == 0 ? "No hostile signatures identified. Enter Combat to identify the systems you encounter."
            : "Hostile signatures encountered across your Runs." }) };
        foreach (var h in content.Adversaries.Values.Where(a => known.Contains(a.Id)).OrderBy(a => a.Name))
        {
            var lines = new List<string> { h.Type.ToString(), MechanicsDescription(h),
                $"Base Integrity: {h.Health} • Starting Firewall: {h.Shields}",
                "Encounter conditions can modify combat values. Read live Intent during Combat." };
            if (h.ShieldRefresh) lines.Add("Firewall refreshes during enemy turns.");
            if (h.Taunt == true) lines.Add("Taunt: draws targeted attacks while active.");
            // The illustration path comes from the artwork mapping under the key "Enemies/" plus
            // the id.
            sections.Add(new(h.Name, lines.ToArray(), Illustration: $"res://Assets/Images/{CombatArtwork.Mappings[$"Enemies/{h.Id}"]}.png"));
        }
        // This line is added every time, even when every adversary is known.
        sections.Add(new("", new[] { "Additional hostile signatures remain unidentified." }));
        // A non-empty Diagnostic means the profile store had trouble saving or loading.
        if (profile.Diagnostic.Length > 0) sections.Add(new("PROFILE STORAGE", new[] {
            "Hostile discoveries could not be saved or loaded. Check profile file access; Combat remains available." }));
        return topic with { Sections = sections.ToArray() };
    }

    static string MechanicsDescription(Adversary hostile) => hostile.Description;
}
