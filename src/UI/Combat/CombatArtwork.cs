using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CyberHacker.Data;
using Godot;

namespace CyberHacker.UI.Combat;

public static class CombatArtwork
{
    /// <summary>
    /// Used for Unspecified, for any environment missing from EnvironmentBackgrounds, and as the
    /// fallback when the chosen background file cannot be loaded.
    /// </summary>
    public const string DefaultBackground = "Combat/combat_background";
    public const string CorruptDataArtwork = "Programs/corrupt_data";
    /// <summary>
    /// Every texture whose path is in ActiveProgramPaths gets this filter, whichever Apply method
    /// handles it.
    /// </summary>
    public const CanvasItem.TextureFilterEnum ProgramTextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
    public static IReadOnlyDictionary<ServerEnvironment, string> EnvironmentBackgrounds { get; } = new ReadOnlyDictionary<ServerEnvironment, string>(new Dictionary<ServerEnvironment, string>
    {
       { ServerEnvironment.Unspecified, DefaultBackground }, { ServerEnvironment.Corporate, "Combat/combat_corporate_01" }, { ServerEnvironment.Industrial, "Combat/combat_industrial_01" }, { ServerEnvironment.Research, "Combat/combat_research_01" }, { ServerEnvironment.Darknet, "Combat/combat_darknet_01" }
    });
    /// <summary>
    /// An environment value with no entry, such as a cast integer, falls back to DefaultBackground
    /// rather than throwing.
    /// </summary>
    public static string BackgroundPath(ServerEnvironment environment) => EnvironmentBackgrounds.TryGetValue(environment, out var path) ? path : DefaultBackground;
    /// <summary>
    /// If the environment's file does not exist, Load returns null and the default is tried; if
    /// both are missing the result is null.
    /// </summary>
    public static Texture2D Background(ServerEnvironment environment = ServerEnvironment.Unspecified) => Load(BackgroundPath(environment)) ?? Load(DefaultBackground);
    /// <summary>
    /// Values of EnvironmentBackgrounds in the dictionary's enumeration order; DefaultBackground
    /// appears once, since only Unspecified maps to it.
    /// </summary>
    public static IReadOnlyList<string> Backgrounds { get; } = System.Array.AsReadOnly(EnvironmentBackgrounds.Values.ToArray());
    public static IReadOnlyDictionary<string, string> Mappings { get; } = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        { "Programs/shellshock", "Programs/shellshock" },
        { "Programs/deadlock", "Programs/deadlock" },
        { "Programs/exploit_injection", "Programs/code_injection" },
        { "Programs/packet_filter", "Programs/packet_filter" },
        { "Programs/null_pointer", "Programs/null_pointer" },
        { "Programs/overcommit", "Programs/overcommit" },
        { "Programs/ghost_process", "Programs/ghost_process" },
        { "Programs/remote_execution", "Programs/remote_execution" },
        { "Programs/brute_force", "Programs/brute_force" },
        { "Enemies/watchdog", "Enemies/watchdog" },
        { "Enemies/blackice", "Enemies/black_ice" },
        { "Enemies/firewall", "Enemies/active_firewall" },
        { "Enemies/ice", "Enemies/ice" },
        { "Enemies/antivirus", "Enemies/antivirus" },
        { "Enemies/securitybot", "Enemies/security_bot" },
        { "Enemies/intrusiondetectionsystem", "Enemies/ids" },
        { "Enemies/encryptionalgorithm", "Enemies/encryption_algorithm" },
        { "Enemies/portscanner", "Enemies/port_scanner" },
        { "Enemies/loginprompt", "Enemies/login_prompt" },
        { "Enemies/ratelimiter", "Enemies/rate_limiter" },
        { "Enemies/captchasystem", "Enemies/captcha" },
        { "Enemies/ips", "Enemies/ips" },
        { "Enemies/loadbalancer", "Enemies/load_balancer" },
        { "Enemies/honeypot", "Enemies/honey_pot" },
        { "Enemies/acl", "Enemies/acl" },
        { "Enemies/securitylogger", "Enemies/security_logger" },
        { "Enemies/soc", "Enemies/soc" },
        { "Enemies/behavioralai", "Enemies/beavioural_ai" },
        { "Enemies/networksegmentation", "Enemies/network_segmentation" },
        { "Enemies/incidentresponse", "Enemies/incident_response" },
        { "Enemies/threatintel", "Enemies/threat_intel" },
        { "Enemies/redteam", "Enemies/red_team" },
        { "Enemies/zerotrust", "Enemies/zero_trust" },
        { "Enemies/cso", "Enemies/cso" },
        { "Enemies/securityarchitect", "Enemies/security_architect" },
        { "Enemies/cyberdefense", "Enemies/cyber_defense" },
        { "Enemies/aisentinel", "Enemies/ai_sentinel" },
        { "Enemies/sysadmin", "Enemies/sysadmin" },
        { "Enemies/daemonhost", "Enemies/daemonhost" },
        { "Enemies/recognizer", "Enemies/recognizer" },
        { "Programs/codebreaker", "Programs/code_breaker" },
        { "Programs/trojan", "Programs/trojan" },
        { "Programs/shield", "Programs/firewall" },
        { "Programs/rootkit", "Programs/rootkit" },
        { "Programs/ddos", "Programs/ddos" },
        { "Programs/w0rm", "Programs/worm" },
        { "Programs/phishingattack", "Programs/phishing_attack" },
        { "Programs/spoof", "Programs/spoof" },
        { "Programs/exploit", "Programs/exploit" },
        { "Programs/firewallbreaker", "Programs/firewall_breaker" },
        { "Programs/virus", "Programs/virus" },
        { "Programs/backdoor", "Programs/backdoor" },
        { "Programs/botnet", "Programs/botnet" },
        { "Programs/force_reboot", "Programs/force_reboot" },
        { "Programs/overclock", "Programs/overclocker" },
        { "Programs/killerclone", "Programs/killer_clone" },
        { "Programs/memory_lock", "Programs/memory_lock" },
        { "Programs/data_recovery", "Programs/data_recovery" },
        { "Programs/garbage_collector", "Programs/garbage_collector" },
        { "Loot/program_common", "Loot/program_chip_common" },
        { "Loot/program_uncommon", "Loot/program_chip_uncommon" },
        { "Loot/program_rare", "Loot/program_chip_rare" },
        { "Loot/ai_integrity_module", "Loot/ai_integrity_module" },
        { "Loot/prototype_chip", "Loot/prototype_chip" },
        { "Loot/firewall", "Loot/auto_firewall" },
        { "Loot/quantum_processor", "Loot/quantum_core" },
        { "Loot/heal_small", "Loot/minor_repair_kit" },
        { "Loot/heal_medium", "Loot/standard_repair_kit" },
        { "Loot/heal_large", "Loot/major_repair_kit" },
        { "Loot/powerup", "Loot/power_up" },
        { "Loot/neural_dump", "Loot/neural_dump" },
        { "Loot/zero_day_cache", "Loot/zero_day_cache" },
        { "Loot/packet_burst", "Loot/packet_burst" },
        { "Loot/system_flush", "Loot/system_flush" },
        { "Loot/ghost_protocol", "Loot/ghost_protocol" },
        { "Loot/adrenaline_chip", "Loot/adrenaline_chip" },
        { "Loot/exploit_pack", "Loot/exploit_pack" },
        { "Loot/overclocked_ram", "Loot/overclocked_ram" },
        { "Loot/fragmented_memory", "Loot/fragmented_memory" },
        { "Loot/dark_mode_protocol", "Loot/dark_mode_protocol" },
        { "Loot/parasitic_code", "Loot/parasitic_code" },
        { "Loot/aggressive_kernel", "Loot/agressive_kernel" },
        { "Loot/quantum_tunneler", "Loot/quantum_tunneler" },
        { "Loot/stripped_firewall", "Loot/stripped_firewall" },
        { "Loot/volatile_core", "Loot/volatile_core" },
        { "Loot/aiinvent", "Loot/ai_invention_module" },
        { "Loot/analyze", "Loot/threat_analyzer" },
        { "Loot/anon", "Loot/anonymity_protocol" },
        { "Loot/backdoor", "Loot/backdoor_exploit" },
        { "Loot/backup", "Loot/emergency_backup" },
        { "Loot/buddy", "Loot/companion_protocol" },
        { "Loot/fake_id", "Loot/fake_identity" },
        { "Loot/key", "Loot/master_decryption_key" },
        { "Loot/lockdown", "Loot/system_lockdown" },
        { "Loot/logic_bomb", "Loot/logic_bomb" },
        { "Loot/onionrouter", "Loot/onion_router" },
        { "Loot/raiseshields", "Loot/raise_shields" },
        { "Loot/secure", "Loot/secure_channel" },
        { "Loot/speedup", "Loot/overclock_burst" },
        { "Loot/virus", "Loot/viral_payload" }
    });
    /// <summary>
    /// Keeps the category and reduces the id with Key, so a caller's "Enemies/Black_Ice" becomes
    /// "Enemies/blackice" and finds the Enemies/black_ice image. Each key must contain a slash, and
    /// two keys in one category that normalize alike make ToDictionary throw during type
    /// initialization.
    /// </summary>
    static readonly Dictionary<string, string> NormalizedIds = Mappings.ToDictionary(p => p.Key.Split('/')[0] + "/" + Key(p.Key.Split('/')[1]), p => p.Value, System.StringComparer.Ordinal);
    /// <summary>
    /// Cropped AtlasTextures keyed by relative path; only successful loads are stored.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Illustrations = new();
    static readonly Dictionary<string, Texture2D> Cache = new();
    public static readonly HashSet<string> LootMipmapOptOuts = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Full resource paths of every loot image in Mappings, in the form Texture.ResourcePath
    /// reports.
    /// </summary>
    static readonly HashSet<string> ActiveLootPaths = Mappings
       .Where(p => p.Key.StartsWith("Loot/", System.StringComparison.Ordinal))
       .Select(p => "res://Assets/Images/" + p.Value + ".png")
       .ToHashSet(System.StringComparer.Ordinal);
    /// <summary>
    /// Remembers each loot texture's mipmap check so GetImage runs once per path.
    /// </summary>
    static readonly Dictionary<string, bool> LootMipmaps = new();
    /// <summary>
    /// Program images from Mappings plus the corrupt-data image, which Program can return without a
    /// Mappings entry.
    /// </summary>
    static readonly HashSet<string> ActiveProgramPaths = Mappings
       .Where(p => p.Key.StartsWith("Programs/", System.StringComparison.Ordinal))
       .Select(p => "res://Assets/Images/" + p.Value + ".png")
       .Append("res://Assets/Images/" + CorruptDataArtwork + ".png")
       .ToHashSet(System.StringComparer.Ordinal);

    /// <summary>
    /// Leaves non-loot textures with their current filter and sends loot ones to
    /// ApplyArtworkFilter.
    /// </summary>
    public static void ApplyLootMipmapFilter(TextureRect artwork)
    {
        // Illustration hands out AtlasTextures, and only the wrapped atlas carries the file's
        // resource path.
        var texture = artwork.Texture is AtlasTexture atlas ? atlas.Atlas : artwork.Texture;
        if (texture is not null && ActiveLootPaths.Contains(texture.ResourcePath))
            ApplyArtworkFilter(artwork);
    }

    static bool IsProgramTexture(Texture2D texture) =>
        texture is not null && ActiveProgramPaths.Contains(texture.ResourcePath);

    /// <summary>
    /// Sets ProgramTextureFilter for program art and leaves any other texture's filter unchanged.
    /// </summary>
    public static void ApplyProgramFilter(TextureRect artwork)
    {
        var texture = artwork.Texture is AtlasTexture atlas ? atlas.Atlas : artwork.Texture;
        if (IsProgramTexture(texture))
            artwork.TextureFilter = ProgramTextureFilter;
    }

    /// <summary>
    /// Program art gets ProgramTextureFilter, loot art gets a filter based on its mipmaps and the
    /// opt-out set, and any other texture inherits from its parent.
    /// </summary>
    public static void ApplyArtworkFilter(TextureRect artwork)
    {
        var texture = artwork.Texture is AtlasTexture resourceAtlas ? resourceAtlas.Atlas : artwork.Texture;
        if (IsProgramTexture(texture))
        {
            ApplyProgramFilter(artwork);
            return;
        }
        // Stays false for non-loot textures; for loot already checked, TryGetValue fills it from
        // LootMipmaps.
        var hasMipmaps = false;
        var loot = texture is not null && ActiveLootPaths.Contains(texture.ResourcePath);
        if (loot && texture is not null && !LootMipmaps.TryGetValue(texture.ResourcePath, out hasMipmaps))
        {
            // Image analysis is necessary to distinguish native mipmaps from imported linear art.
            using var image = texture.GetImage();
            hasMipmaps = image.HasMipmaps();
            LootMipmaps[texture.ResourcePath] = hasMipmaps;
        }
        // The opt-out set wins over mipmaps; texture cannot be null here because loot already
        // required it. For example, a loot image without mipmaps and not opted out gets Linear,
        // and a non-loot texture gets ParentNode.
        artwork.TextureFilter = loot && LootMipmapOptOuts.Contains(texture!.ResourcePath) ? CanvasItem.TextureFilterEnum.Linear
            : hasMipmaps ? CanvasItem.TextureFilterEnum.LinearWithMipmaps
            : loot || IsProgramTexture(texture) ? CanvasItem.TextureFilterEnum.Linear
            : CanvasItem.TextureFilterEnum.ParentNode;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "Black_Ice" and "blackice" both become
    /// "blackice".
    /// </summary>
    static string Key(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    /// <summary>
    /// Returns null when the id is in neither table or its image file is missing; otherwise it
    /// returns the shared cached atlas for that path.
    /// </summary>
    public static Texture2D Definition(string category, string id)
    {
        if (!Mappings.TryGetValue(category + "/" + id, out var relative) && !NormalizedIds.TryGetValue(category + "/" + Key(id), out relative)) return null;
        return Illustration(relative);
    }

    static Texture2D Illustration(string key)
    {
        // A failed load is not stored here, so later calls go through Load again, which returns
        // its cached null.
        if (Illustrations.TryGetValue(key, out var cached)) return cached;
        var source = Load(key);
        if (source is null) return null;

        using var image = source.GetImage();
        // GetUsedRect is the bounding box of non-transparent pixels, so transparent borders in the
        // file are cropped away.
        var bounds = image.GetUsedRect();
        // FilterClip keeps filtering from sampling pixels outside the cropped region.
        return Illustrations[key] = new AtlasTexture { Atlas = source, Region = bounds, FilterClip = true };
    }
    public static Texture2D Program(GameProgram program)
    {
        // Temporary corrupt programs all share the corrupt-data image, whatever follows the
        // prefix.
        if (program.IsTemporary && program.Effect == ProgramEffect.Corrupt && program.Id.StartsWith("corrupt_tmp_", System.StringComparison.Ordinal))
            return Illustration(CorruptDataArtwork);
        // A temporary copy such as "trojan_tmp_3" resolves to "trojan". The index > 0 test leaves
        // ids that start with "_tmp_" whole, and non-temporary ids are never cut.
        var index = program.Id.IndexOf("_tmp_", System.StringComparison.Ordinal);
        var id = program.IsTemporary && index > 0 ? program.Id[..index] : program.Id;
        return Definition("Programs", id);
    }
    public static Texture2D Load(string relative)
    {
        var path = "res://Assets/Images/" + relative + ".png";
        // A missing file caches null, so later calls return null without checking ResourceLoader
        // again.
        return Cache.TryGetValue(path, out var texture) ? texture : Cache[path] = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
    }
    /// <summary>
    /// Uses the first word before a space or newline, uppercased, so "Firewall\n+3" loads
    /// intent_defend and "Attack 5" loads intent_attack. An empty or unrecognised word loads
    /// intent_special.
    /// </summary>
    public static Texture2D Intent(string action) => Load("Combat/Intents/intent_" + action.Split(' ', '\n')[0].ToUpperInvariant() switch
    {
        "ATTACK" => "attack",
        "SHIELD" or "FIREWALL" => "defend",
        "HEAL" or "REPAIR" => "heal",
        "SPAWN" => "spawn",
        _ => "special"
    });
    /// <summary>
    /// Sets Ignore on every descendant Control but not on root itself. A non-Control child is
    /// skipped along with its whole subtree, and internal children are not visited.
    /// </summary>
    public static void IgnoreChildren(Control root)
    {
        foreach (var child in root.GetChildren(false).OfType<Control>())
        {
            child.MouseFilter = Control.MouseFilterEnum.Ignore;
            IgnoreChildren(child);
        }
    }
}
