/*
 * Holds one snapshot of update progress, as raised by Updater.Changed. type is always "state", and
 * pct stays -1 when no percentage is known.
 */
namespace MuLauncher
{
    public sealed class UpdateState
    {
        public string type { get { return "state"; } }
        public string phase { get; set; }
        public string title { get; set; }
        public string detail { get; set; }
        public string foot { get; set; }
        public double pct { get; set; } = -1;
        public bool canPlay { get; set; }
        public bool busy { get; set; }
        public string action { get; set; }
    }
}
