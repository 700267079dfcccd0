/*
 * Three server states; Available is 0 and so is the default.
 */
namespace CyberHacker.Game
{
    public enum ServerState
    {
        Available,
        Hacked,
        Locked
    }
}
