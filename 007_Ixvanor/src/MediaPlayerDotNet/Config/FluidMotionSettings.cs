/*
 * Three fluid motion switches that all start true. The constructor runs CheckRuntime and
 * InitializeSettings first, so these true values replace anything InitializeSettings gave them.
 */
namespace MediaPlayerDotNet.Config
{
    public partial class FluidMotionSettings
    {
        private bool active;
        private bool onlyWhenRateLessThanHalfDisplay;
        private bool exceptMultiples;

        public bool Active
        {
            get { return active; }
            set { active = value; }
        }

        public bool OnlyWhenRateLessThanHalfDisplay
        {
            get { return onlyWhenRateLessThanHalfDisplay; }
            set { onlyWhenRateLessThanHalfDisplay = value; }
        }

        public bool ExceptMultiples
        {
            get { return exceptMultiples; }
            set { exceptMultiples = value; }
        }

        public FluidMotionSettings()
        {
            CheckRuntime();
            InitializeSettings(this);
            // Assigning all three here means a new instance starts fully enabled, not at the bool
            // default of false.
            Active = true;
            OnlyWhenRateLessThanHalfDisplay = true;
            ExceptMultiples = true;
        }

        internal static void CheckRuntime()
        {
            g.bc.don();
        }
    }
}
