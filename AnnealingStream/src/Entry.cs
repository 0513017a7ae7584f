/*
 * Pairs a time with a list of topics that starts out holding the one supplied topic.
 */
using System.Collections;

namespace AnnealingStream {
	/// <summary>
	/// Description of Entry.
	/// </summary>
	class Entry {
		public long time;
		public ArrayList topic;
		public Entry(long time, Topic topic) {
			this.time = time;
			this.topic = new ArrayList();
			this.topic.Add(topic);
		}
	}
}
