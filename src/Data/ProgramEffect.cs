/*
 * Lists 17 program effect kinds with implicit values from 0 for Corrupt to 16 for RemoteExecute.
 * Reordering members changes those values.
 */
namespace CyberHacker.Data
{
    public enum ProgramEffect
    {
        Corrupt,
        Strengthen,
        IgnoreShields,
        DamageAndClone,
        Paralyse,
        Weaken,
        Vulnerable,
        BlockPrograms,
        RetainProgram,
        RecoverProgram,
        ExileProgram,
        TrojanPayload,
        Credentials,
        DeckDouble,
        StealCredits,
        Isolate,
        RemoteExecute
    }
}
