/*
 * Wraps a date-time string in the literal delimiters that the engine named by ISqlStorage.DBEngine
 * expects.
 */
namespace Pelbeza.Storage
{
    public class SQLConversionHelper
    {
        /// <summary>
        /// generate a database understandable date time string
        /// </summary>
        public static string DateTimeString(ISqlStorage db, string strDateTime)
        {
            // Names match regardless of case, so engine "sqlite" with input "T" yields "'T'" and
            // "MSJetDB" yields "#T#", while any other engine gets the input back unchanged.
            if (string.Compare(db.DBEngine, "MSJetDB", true) == 0)
            {
                return "#" + strDateTime + "#";
            }
            else if (string.Compare(db.DBEngine, "SQLite", true) == 0)
            {
                return "'" + strDateTime + "'";
            }

            return strDateTime;
        }
    }
}
