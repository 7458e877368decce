/*
 * Loads the newest published changelog entries and renders a badge for each entry type.
 * HDChangeLog is filled by a static initializer, so the query runs once per process and later
 * database changes are not seen. Single-instance installs always get an empty list.
 */
using Jitbit.Utils;
using MapDataReader;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Web;


namespace HelpDesk.BusinessLayer
{
    public static class AppChangeLog
    {
        private static IEnumerable<ChangeLogItem> LoadChangeLog()
        {
            //was: Type=1 is fix, Type=2 enhancement, Type=3 is UX
            if (Jitbit.Utils.Instance.IsMultiInstanceApp)
            {
                using (var conn = Jitbit.Utils.DBUtils.GetNewOpenConnection())
                {
                    // Takes the ten highest ids, newest first.
                    return conn.Query<ChangeLogItem>("SELECT TOP 10 * FROM hdChangeLog WHERE IsPublished = 1 ORDER BY id desc");
                }
            }

            return Enumerable.Empty<ChangeLogItem>();
        }

        public static IEnumerable<ChangeLogItem> HDChangeLog { get; private set; } = LoadChangeLog();

        /// <summary>
        /// Type 1 maps to "fix", 2 to "enh" and 3 to "new"; any other value returns an empty
        /// string, so no badge is shown.
        /// </summary>
        public static string GetHtmlForChangeLogType(int type)
        {
            switch (type)
            {
                case 1:
                    return "<div class=\"badge tech-badge\">fix</div>";
                case 2:
                    return "<div class=\"badge cust-badge\">enh</div>";
                case 3:
                    return "<div class=\"badge new-badge\">new</div>";
            }
            return "";
        }

        [GenerateDataReaderMapper]
        public class ChangeLogItem
        {
            public int ID { get; set; }
            public int Type { get; set; }
            public bool IsImportant { get; set; }
            public string Body { get; set; }
        }
    }
}
