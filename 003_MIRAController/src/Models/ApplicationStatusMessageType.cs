/*
 * Two status message kinds: Transient (0) and UnRecoverable (1).
 */
namespace MIRAController.Models
{
    public enum ApplicationStatusMessageType
    {
        Transient = 0,
        UnRecoverable = 1
    }
}
