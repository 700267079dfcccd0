using System;

namespace CyberHacker.Data
{
    /// <summary>
    /// Roles are bit flags that combine, so Healer | Spawner is 5.
    /// </summary>
    [Flags]
    public enum EncounterRole
    {
        None = 0,
        Healer = 1,
        Taunt = 2,
        Spawner = 4,
        Countermeasure = 8
    }
}
