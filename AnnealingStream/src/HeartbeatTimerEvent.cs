/*
 * A self-rescheduling timer event that, when delivered to a StripeJunction, sends HeartbeatEvents
 * to child and parent peers whose link has been idle for at least Consts.LinkHeartBeatTimeout.
 * DoChildren and DoParents each group the active topics by peer in a Hashtable of Entry values
 * (earliest last-send time plus topics). They send to peers that require a heartbeat and are due,
 * and return the soonest next due time, or long.MaxValue. Deliver takes the minimum of the two and
 * schedules a fresh timer for it, or clears Topics.runningHeartbeatTimer when nothing is pending.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream {
	[Serializable()]
	class HeartbeatTimerEvent : Event, IFastSerializable  {
		/// <summary>
		/// Deserialization constructor: a reader is obtained under the "HeartbeatTimerEvent" key
		/// but nothing is read, matching GetObjectData, which writes no fields of its own.
		/// </summary>
		public  HeartbeatTimerEvent(FastSerializationInfo info, StreamingContext context) : base(info, context){
			SerializationReader reader = SerializationReader.GetReader (info, "HeartbeatTimerEvent");
		}

		/// <summary>
		/// Writes the base Event state first, then adds an empty section under the same key the
		/// deserialization constructor asks for.
		/// </summary>
		public  override void GetObjectData(FastSerializationInfo info, StreamingContext context) {
			base.GetObjectData (info, context);

			SerializationWriter writer = SerializationWriter.GetWriter ();
			writer.AddToInfo (info, "HeartbeatTimerEvent");
		}

		public HeartbeatTimerEvent () {

		}
	
		/// <summary>
		/// Example: if children are next due at now+3 and parents at now+5, the new timer is
		/// delayed by 3.
		/// </summary>
		public override void Deliver(Application app, Node state){
			StripeJunction stripeJunction = (StripeJunction) app;
			long nextChildTimer, nextParentTimer;
			HeartbeatTimerEvent heartBeatTimerEvent;

			nextChildTimer = DoChildren (stripeJunction, state); 
			nextParentTimer = DoParents (stripeJunction, state); 

			if (nextParentTimer < nextChildTimer) {
				nextChildTimer = nextParentTimer;
			}

			// Both helpers found nothing due, for instance because no peer requires a heartbeat;
			// while any topic remains, the timer still fires again one timeout later.
			if ((nextChildTimer == long.MaxValue) && (stripeJunction.Topics.Count > 0)) {
				nextChildTimer = state.TimeNow + Consts.LinkHeartBeatTimeout;
			}

			// InternalEventDelay takes a relative delay, so the absolute due time is turned back
			// into an offset from TimeNow.
			if (nextChildTimer != long.MaxValue) {
				heartBeatTimerEvent = new HeartbeatTimerEvent ();
				state.InternalEventDelay (heartBeatTimerEvent, nextChildTimer - state.TimeNow, app);
			}	else {
				// No further timer is scheduled, and the flag records that none is pending.
				stripeJunction.Topics.runningHeartbeatTimer = false;
			}
		}

		/// <summary>
		/// A child listed under several active topics, as full or potential child, gets a single
		/// Entry holding the earliest TimeLastSentMessage across them.
		/// </summary>
		private long DoChildren (StripeJunction stripeJunction, Node state) {
			Hashtable heartBeatChildren = new Hashtable();
			bool runningHeartbeatTimer = false;

			foreach (TopicId topicId in stripeJunction.Topics.GetKeys) {
				Topic tempTopic = stripeJunction.Topics.GetTopic (topicId);

				// Inactive topics are skipped entirely; any active topic sets
				// runningHeartbeatTimer even when it has no children.
				if (tempTopic.IsActive) {
					runningHeartbeatTimer = true;

					foreach (NodeIdAddressBind child in tempTopic.FullChildren) {
						if (!heartBeatChildren.Contains (child)) {
							heartBeatChildren.Add (child, new Entry (tempTopic.TimeLastSentMessage (child), tempTopic));
						}	else {
							// The stored time only moves earlier, and a topic is appended to the
							// entry only when it lowers that time.
							if (((Entry) heartBeatChildren [child]).time > tempTopic.TimeLastSentMessage (child)) {
								((Entry) heartBeatChildren [child]).time = tempTopic.TimeLastSentMessage (child);
								((Entry) heartBeatChildren [child]).topic.Add (tempTopic);
							}
						}
					}

					foreach (NodeIdAddressBind child in tempTopic.PotentialChildren) {
						if (!heartBeatChildren.Contains (child)) {
							heartBeatChildren.Add (child, new Entry (tempTopic.TimeLastSentMessage (child), tempTopic));
						}	else {
							if (((Entry) heartBeatChildren [child]).time > tempTopic.TimeLastSentMessage (child)) {
								((Entry) heartBeatChildren [child]).time = tempTopic.TimeLastSentMessage (child);
								((Entry) heartBeatChildren [child]).topic.Add (tempTopic);
							}
						}
					}
				}
			}

			ArrayList clearSendHeartbeat = new ArrayList ();
			long nextFireTime = long.MaxValue;

			foreach (NodeIdAddressBind child in heartBeatChildren.Keys) {
				// Children that do not require a heartbeat are neither sent to nor counted toward
				// the next fire time.
				if (child.RequiresHeartbeat) {
					// Example: last sent at 100 with a timeout of 30 gives a due time of 130; at
					// TimeNow 140 it is due, a heartbeat is queued and the next due time becomes
					// 170.
					long nextSendForChild = ((Entry) heartBeatChildren [child]).time + Consts.LinkHeartBeatTimeout;

					if (nextSendForChild <= state.TimeNow) {
						clearSendHeartbeat.Add (child);
						nextSendForChild = state.TimeNow + Consts.LinkHeartBeatTimeout;

						// Marks each topic in the entry as having just sent to this child, so the
						// next round measures idleness from now.
						foreach (Topic tempTopic in ((Entry) heartBeatChildren [child]).topic) {
							tempTopic.TimeSentMessageToChild (child, stripeJunction);
						}
					}	

					if (nextSendForChild < nextFireTime) {
						nextFireTime = nextSendForChild;
					}				
				}
			}

			// Each collected child gets exactly one HeartbeatEvent, however many topics it shares
			// with this node.
			foreach	(NodeIdAddressBind clearChild in clearSendHeartbeat) {
				HeartbeatEvent heartBeatEvent = new HeartbeatEvent ();
			
				state.SendEventNode (clearChild, heartBeatEvent, stripeJunction);
			}

			// Active topics exist but no child needed a heartbeat, so a time one timeout ahead is
			// returned to keep the timer alive.
			if (runningHeartbeatTimer && (nextFireTime == long.MaxValue)) {
				nextFireTime = state.TimeNow + Consts.LinkHeartBeatTimeout;
			}			

			return nextFireTime;
		}

		/// <summary>
		/// Groups the same way as DoChildren, but the peers are each active topic's CurrentParent
		/// and PotentialPeerParent, timed by HeartBeatToCurrentPeerParent and
		/// HeartBeatToPotentialPeerParent; there is no fallback, so it can return long.MaxValue.
		/// </summary>
		private long DoParents (StripeJunction stripeJunction, Node state) {
			Hashtable heartBeatParents = new Hashtable ();

			foreach (TopicId topicId in stripeJunction.Topics.GetKeys) {
				Topic tempTopic = stripeJunction.Topics.GetTopic (topicId);

				if (tempTopic.IsActive) {
					// A topic without a current or potential parent adds no entry for that slot.
					if (tempTopic.CurrentParent != null) {
						if (!heartBeatParents.Contains (tempTopic.CurrentParent)) {
							heartBeatParents.Add (tempTopic.CurrentParent, new Entry (tempTopic.HeartBeatToCurrentPeerParent, tempTopic));
						}	else {
							if (((Entry) heartBeatParents [tempTopic.CurrentParent]).time > tempTopic.HeartBeatToCurrentPeerParent) {
								((Entry) heartBeatParents [tempTopic.CurrentParent]).time = tempTopic.HeartBeatToCurrentPeerParent;
								((Entry) heartBeatParents [tempTopic.CurrentParent]).topic.Add (tempTopic);
							}
						}
					}
					
					if (tempTopic.PotentialPeerParent != null) {
						if (!heartBeatParents.Contains (tempTopic.PotentialPeerParent)) {
							heartBeatParents.Add (tempTopic.PotentialPeerParent, new Entry (tempTopic.HeartBeatToPotentialPeerParent, tempTopic));
						}	else {
							if (((Entry) heartBeatParents [tempTopic.PotentialPeerParent]).time > tempTopic.HeartBeatToPotentialPeerParent) {
								((Entry) heartBeatParents [tempTopic.PotentialPeerParent]).time = tempTopic.HeartBeatToPotentialPeerParent;
								((Entry) heartBeatParents [tempTopic.PotentialPeerParent]).topic.Add (tempTopic);
							}
						}
					}
				}
			}

			Hashtable sendHeartbeatHash = new Hashtable ();
			long nextFireTime = long.MaxValue;

			foreach (NodeIdAddressBind parent in heartBeatParents.Keys) {
				if (parent.RequiresHeartbeat) {
					long nextSendForParent = ((Entry) heartBeatParents [parent]).time + Consts.LinkHeartBeatTimeout;

					if (nextSendForParent <= state.TimeNow) {
						sendHeartbeatHash.Add (parent, heartBeatParents [parent]);
						nextSendForParent = state.TimeNow + Consts.LinkHeartBeatTimeout;

						// Both heartbeat timestamps of each listed topic are reset to now, even
						// when only one of its two parents was the due peer.
						foreach (Topic tempTopic in ((Entry) heartBeatParents [parent]).topic) {
							tempTopic.HeartBeatToCurrentPeerParent = state.TimeNow;
							tempTopic.HeartBeatToPotentialPeerParent = state.TimeNow;
						}
					}	

					if (nextSendForParent < nextFireTime) {
						nextFireTime = nextSendForParent;
					}				
				}
			}

			// One HeartbeatEvent goes to each due parent.
			foreach (NodeIdAddressBind clientParent in sendHeartbeatHash.Keys) {
				HeartbeatEvent heartBeatEvent = new HeartbeatEvent ();
				state.SendEventNode (clientParent, heartBeatEvent, stripeJunction);
			}
					
			return nextFireTime;
		}
	}
}
