using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Jitbit.Utils
{
    public class FullTextUtils
    {
        private static HashSet<StopWord> StopWords { get; set; }

        /// <summary>
        /// Loads the server's full-text stop words once per process; if the connection or query
        /// fails the set stays empty, so no words are filtered out.
        /// </summary>
        static FullTextUtils()
        {
            try
            {
                using var conn = DBUtils.GetNewOpenConnection();
                StopWords = new HashSet<StopWord>(
                    DBUtils.Query<StopWord>(
                        conn,
                        "select stopword, language_id as Lcid from sys.fulltext_system_stopwords"));
            }
            catch //in case we are not installed yet
            {
                StopWords = new HashSet<StopWord>();
            }
        }

        /// <summary>
        ///     Convert user query to a format suitable for "contains" SQL queries - replace script-kiddie stuff, remove stopwords
        /// </summary>
        public static string? ToFtsQuery(string query, int lcid = 1033)
        {
            if (string.IsNullOrEmpty(query))
                return "\"\"";

            query = query.Trim();
            // Doubled quotes are collapsed first so the "already quoted" check below sees a single
            // pair.
            query = query.Replace("\"\"", "\"");

            if (Regex.IsMatch(query, "^\"[^\"]+\"$"))
                return query; //if the text is already in quotes - just return, don't parse

            //if ends with * and contains no spaces - just return
            if (query.EndsWith('*') && !query.Contains(" "))
                return "\"" + query + "\"";


            // Tokens are either a quoted phrase kept with its quotes or a run of word characters,
            // so punctuation and operators typed by the user never reach the query.
            string[] tokens = Regex.Matches(query, @"[\""].+?[\""]|[\w]+")
                .Cast<Match>()
                .Select(m => m.Value).ToArray();

            if (tokens == null || !tokens.Any())
                return "\"\"";

            // Lookup is case-insensitive and per language, so "The" matches a stored "the" only
            // under the same lcid; duplicate tokens are dropped as well.
            tokens = tokens.Where(t => !string.IsNullOrEmpty(t) && !StopWords.Contains(new StopWord(){Stopword = t, Lcid = lcid})).Distinct().ToArray();

            if (!tokens.Any())
                //if all we have are stopwords or noise words or something - we need to return 
                return query.Contains('"') ? "\"\"" : "\"" + query + "\"";


            //if too many words - just make a PHRASE search
            if (tokens.Count() > 6)
                return "\"" + query.Replace("\"", "") + "\"";

            // A single unquoted term is searched in all its inflected forms rather than as the exact word.
            if (tokens.Length == 1)
                    return tokens[0].StartsWith('"') ? tokens[0] : "FORMSOF(INFLECTIONAL, \"" + tokens[0] + "\")";

            //concatenate with NEAR
            return tokens.Aggregate((x, y) => x + " NEAR " + y);
        }

        private class StopWord
        {
            public string Stopword { get; set; }
            public int Lcid { get; set; }

            public override int GetHashCode()
            {
                // Hashes the lower-insensitive word joined with the lcid, in line with Equals, so
                // equal stop words land in the same bucket.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(Stopword + Lcid.ToString());
            }

            public override bool Equals(object obj)
            {
                return obj is StopWord stopword && string.Equals(stopword.Stopword, Stopword, StringComparison.OrdinalIgnoreCase) && stopword.Lcid == Lcid;
            }
        }
    }
}
