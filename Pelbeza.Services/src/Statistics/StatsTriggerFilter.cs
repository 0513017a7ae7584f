using System;

namespace Pelbeza.Services.Statistics
{
	/// <summary>
	/// Summary description for StatsTriggerFilter.
	/// </summary>
	public class StatsTriggerFilter : StatsSimpleUpdater
	{
		#region StatsSimpleUpdater Members

		/// <summary>
		/// Every overload throws, so this filter cannot process any value.
		/// </summary>
		public override void Process(string valueName, int value)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override void Process(string valueName, string value)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override void Process(string valueName, object value)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion
	}
}
