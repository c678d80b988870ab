using System.Linq;

namespace SDVController
{
    /// <summary>
    /// A set of constants.
    /// </summary>
    static class Constants
    {
        /// <summary>
        /// Returned from SDV.exe wrapper, and passed to the SDV.exe KILL*.cmd. Means that SDV was not already trying to kill processes.
        /// </summary>
        public static int KILL_NOTHING = 1;

        /// <summary>
        /// Returned from SDV.exe wrapper, and passed to the SDV.exe KILL*.cmd. Means that SDV was killing, but the kill was an error.
        /// </summary>
        public static int KILL_ERROR = 2;

        /// <summary>
        /// Returned from SDV.exe wrapper, and passed to the SDV.exe KILL*.cmd. Means that SDV was killed successfully.
        /// </summary>
        public static int KILL_SUCCESS = 0;

        /// <summary>
        /// The minimum timeout to use for SDV. 1 minute.
        /// </summary>
        public static int SDV_MINIMUM_TIMEOUT = 1;

        /// <summary>
        /// The maximum timeout to use for SDV. 24 hours.
        /// </summary>
        public static int SDV_MAXIMUM_TIMEOUT = 1440;

        /// <summary>
        /// The minimum amount of memory SDV can apply to a single rule. 100MB
        /// </summary>
        public static int SDV_MINIMUM_SPACEOUT = 100;

        /// <summary>
        /// The maximum amount of memory SDV can apply to a single rule. 2500MB.
        /// </summary>
        public static int SDV_MAXIMUM_SPACEOUT = 2500;

        /// <summary>
        /// The maximum progress bar value.
        /// </summary>
        public static int PROGRESS_BAR_MAX = 100;

        /// <summary>
        /// The minimum progress bar value, which starts with no progress.
        /// </summary>
        public static int PROGRESS_BAR_MIN = 0;

        /// <summary>
        /// How long the balloon tips stay on screen.
        /// </summary>
        public static int BALLOON_TIMEOUT = 3000;
    }
}
