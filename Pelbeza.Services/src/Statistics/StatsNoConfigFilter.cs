using Pelbeza.StatisticsInterfaces;

namespace Pelbeza.Services.Statistics
{
	/// <summary>
	/// Summary description for StatsNoConfigFilter.
	/// </summary>
	public class StatsNoConfigFilter : IStatsFilter
	{
		/// <summary>
		/// Filter that drops every value and has no storage; the Storage getter returns null and
		/// the setter ignores what it is given.
		/// </summary>
		public StatsNoConfigFilter()
		{
		}

		#region IStatsFilter Members

		public void Process(string valueName, int value)
		{
			//do nothing
		}

		public void Process(string valueName, string value)
		{
			//do nothing
		}

		public void Process(string valueName, object value)
		{
			//do nothing
		}

		public Pelbeza.StatisticsInterfaces.IStatsStorage Storage
		{
			get
			{
				return null;
			}
			set
			{
			}
		}

		#endregion
	}
}
