/*
 * Combat visual and sound effect keys read from JSON, with a nested map of presentations of the
 * same shape, one per action name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CyberHacker.Data;

public sealed record CombatPresentation
{
    [JsonPropertyName("execute_vfx")] public string ExecuteVfx { get; init; }

    [JsonPropertyName("impact_vfx")] public string ImpactVfx { get; init; }

    [JsonPropertyName("execute_sfx")] public string ExecuteSfx { get; init; }

    [JsonPropertyName("status_sfx")] public string StatusSfx { get; init; }

    [JsonPropertyName("impact_sfx")] public string ImpactSfx { get; init; }

    public Dictionary<string, CombatPresentation> Actions { get; init; }
}
