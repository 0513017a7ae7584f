/*
 * Keeps the id, start time and duration from a row of program data, along with the channel it
 * belongs to, so that the full program can be loaded later. The Item property runs a query on that
 * channel's Db for the Program row matching the channel id and program id. It builds a ProgramItem
 * from the first row found, or returns null when none matches.
 */
using System;
using System.Data;

namespace Cyvidex
{
	public class PartialProgramItem
	{
		private ProgramChannel channel;
		private string programId;
		private DateTime startTime;
		private long duration;

		public string ProgramId { get { return programId; } }
		public DateTime StartTime { get { return startTime; } }
		public long Duration { get { return duration; } }
		
		public PartialProgramItem(ProgramChannel Channel, DataRow Row)
		{
			channel = Channel;
			programId = (string)Row["programId"];
			// A null start date becomes DateTime.MinValue. A null duration becomes 0.
			startTime = (DateTime)(Row["startDate"] != DBNull.Value ? Row["startDate"] : DateTime.MinValue);
			duration = (long)(Row["Duration"] != DBNull.Value ? Row["Duration"] : 0L);
		}
		public ProgramItem Item 
		{
			get 
			{
				DateTime currentTime = Pelbeza.Sys.Net.NTPClockSingleton.Instance.Clock.UTC;
				
                // Get the stored program with this id on the channel:
                string sql = String.Format("SELECT * FROM Program WHERE channelId='{0}' and programId='{1}'", 
					EscapeSql(channel.ChannelId), EscapeSql(programId));
                DataSet ds = channel.Db.ExecuteDataSet(sql);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    DataRow row = ds.Tables[0].Rows[0];
                    return new ProgramItem(row);
                }
                else
                {
                    return null;
                }
			}
		}

		/// <summary>
		/// Doubles each single quote so that the value stays inside its quoted SQL literal; for
		/// example, a'b becomes a''b. A null value is returned as null.
		/// </summary>
		private static string EscapeSql(string value)
		{
			return value == null ? value : value.Replace("'", "''");
		}
	}
}
