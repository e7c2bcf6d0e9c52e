/*
 * Five named results, Ready through Failed, with no explicit values.
 */
namespace MuLauncher
{
    public enum Outcome
    {
        Ready,
        Offline,
        Restart,
        ClientRunning,
        Failed
    }
}
