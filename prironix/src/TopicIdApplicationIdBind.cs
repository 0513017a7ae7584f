using AnnealingStream;

namespace prironix
{
	/// <summary>
	/// Summary description for TopicIdApplicationIdBind.
	/// </summary>
	internal class TopicIdApplicationIdBind
	{
		public TopicId topic;
		public string app;
		
		public TopicIdApplicationIdBind(TopicId topic, string app)
		{
			this.topic = topic;
			this.app = app;
		}

		/// <summary>
		/// Two binds are equal only when both the topic and the app string match, so they can serve
		/// as hashtable keys in SpecialEventHelper.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(obj == null) return false;
			if(this.GetType() != obj.GetType()) return false;

			TopicIdApplicationIdBind tb = (TopicIdApplicationIdBind)obj;

			// This compares with the TopicId != operator, so equality rests on however TopicId
			// defines that operator.
			if(topic != tb.topic)
				return false;
			if(app != tb.app)
				return false;

			return true;
		}

		/// <summary>
		/// A null topic or app throws here, so a bind must not hold null if it is used as a key.
		/// </summary>
		public override int GetHashCode() { // We use XOR as it is cheap to compute.
			int hash = 0;
			hash = hash ^ topic.GetHashCode();
			hash = hash ^ app.GetHashCode();

			return hash;
		}
	}
}
