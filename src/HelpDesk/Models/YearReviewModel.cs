/*
 * Keeps a static int-keyed map of GeneralStats, filled once when the type is first used.
 */
using System.Collections.Generic;

namespace HelpDesk.Models
{
    public static partial class YearReviewModel
    {
        #region >>>> F I E L D S

        private static Dictionary<int, GeneralStats> _statsForInstances;

        #endregion

        #region >>>> C O N S T R U C T O R S

        static YearReviewModel()
        {
            // Runs once, before any static member is accessed.
            InitGeneralStatsForInstances();
        }

        #endregion
    }
}
