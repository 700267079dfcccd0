/*
 * Three run outcomes; Active is 0 and so is the default.
 */
namespace CyberHacker.Persistence
{
    public enum RunStatus
    {
        Active,
        Defeated,
        Victory
    }
}
