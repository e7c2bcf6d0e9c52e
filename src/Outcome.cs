namespace MuLauncher
{
    public enum Outcome
    {
        /// <summary>
        /// How an update-and-launch attempt ended.
        /// </summary>
        Ready,
        Offline,
        Restart,
        ClientRunning,
        Failed
    }
}
