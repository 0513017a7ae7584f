/*
 * Keeps one process-wide registry of StatisticsRecord objects keyed by "type:id", creating each
 * record the first time it is asked for. Instance is built lazily with double-checked locking on
 * syncRoot, and the volatile field lets other threads see the finished object. GetStatisticsRecord
 * holds the table's lock while it looks up or inserts, so concurrent callers asking for the same
 * pair get the same record. HasStatisticsRecord and RecordsThatMatch only read the table.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;

namespace Pelbeza.Services.Statistics
{
    public sealed class StatisticsRecordManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private StatisticsRecordManager() { }

        public static StatisticsRecordManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new StatisticsRecordManager();
                        }
                    }
                }

                return instance;
            }
        }
        
        public StatisticsRecord GetStatisticsRecord(string statisticsType, string statisticsId)
        {
            // For example, ("cyvidex", "main") becomes the key "cyvidex:main".
            string lookupKey = statisticsType + ":" + statisticsId;

            lock (recordsThatExist.SyncRoot)
            {
                if (recordsThatExist.ContainsKey(lookupKey))
                {
                    return ((StatisticsRecord)recordsThatExist[lookupKey]);
                }
                else
                {
                    // A missing pair is created and stored before it is returned, so every later
                    // call with the same pair gets this same object.
                    StatisticsRecord sr = new StatisticsRecord(statisticsType, statisticsId);
                    recordsThatExist[lookupKey] = sr;
                    log.DebugFormat("Returning new StatisticsRecord ({0})", lookupKey);
                    return sr;
                }
            }
                
        }

        public bool HasStatisticsRecord(string statisticsType, string statisticsId)
        {
            // Checks for the key without creating a record, unlike GetStatisticsRecord.
            return recordsThatExist.ContainsKey(statisticsType + ":" + statisticsId);
        }

        /// <summary>
        /// The pattern is an unanchored regex tested against each "type:id" key, e.g. "^cyvidex:"
        /// returns every record of type cyvidex; an invalid pattern throws ArgumentException.
        /// </summary>
        public ArrayList RecordsThatMatch(string pattern)
        {
            ArrayList rs = new ArrayList();

            Regex r = new Regex(pattern);
            foreach (DictionaryEntry de in recordsThatExist)
            {
                log.DebugFormat("Checking {0} against pattern {1}", de.Key.ToString(), pattern);
                if (r.IsMatch(de.Key.ToString()))
                {
                    log.Debug("Match found");
                    rs.Add(de.Value);
                }
            }

            // The list is empty when nothing matches, and its order follows the Hashtable's
            // enumeration order, which is unspecified.
            return rs;                
        }

        private static volatile StatisticsRecordManager instance;
        private static object syncRoot = new Object();

        private Hashtable recordsThatExist = new Hashtable();

    
    }
}
