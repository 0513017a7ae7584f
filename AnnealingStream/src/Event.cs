using System;
using System.Runtime.Serialization;

using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream
{
	/// <summary>
	/// An Event is the basic unit of communication between nodes.
	/// All events have a delivery semantics. For example a message
	/// event may use unreliable delivery since the protocol tolerates
	/// some lose. However, a neighbour connection event may use a reliable
	/// delivery mode.
	/// 
	/// Designers are encouraged to define new events types. Events are part
	/// of the protocol and are defined in the protocol package.
	/// </summary>
	[Serializable()]
	abstract public class Event : ICloneable, IFastSerializable
	{
		public NodeIdAddressBind Source;
		private string applicationId;
		
		public string ApplicationId
		{
			// Never returns null; an unset id reads as an empty string.
			get {return (applicationId == null ? "" : applicationId );}
			set {  applicationId = value; }
		}
		/// <summary>
		/// GetObjectData does not write this field, so a deserialized event always has Qos 0.
		/// </summary>
		[NonSerialized]
			public int Qos = 0;
		private string eventId;

		abstract public void Deliver(Application app, Node node);

		/// <summary>
		/// Reads fields in the order GetObjectData writes them: Source, application id, event id.
		/// Subclasses read their own section only after this base constructor.
		/// </summary>
		public Event(FastSerializationInfo info, StreamingContext context)
		{
			SerializationReader rdr = SerializationReader.GetReader(info, "Event");
			Source = (NodeIdAddressBind)rdr.ReadObject(typeof(NodeIdAddressBind));
			applicationId = rdr.ReadString();
			eventId = rdr.ReadString();
		}
		public virtual void GetObjectData(FastSerializationInfo info, StreamingContext context)
		{
			SerializationWriter wtr = SerializationWriter.GetWriter();
			wtr.WriteObject(Source);
			wtr.Write(applicationId);
			wtr.Write(eventId);
			wtr.AddToInfo(info, "Event");
		}

		internal bool HasId { get{ return eventId != null;} }

		public string Id { get { return eventId; } set { eventId = value; } }

		/// <summary>
		/// This is the event processing hook. A new method is defined here and
		/// will be used to allow the application to alter the ability
		/// of nodes around the protocol process. It may make sense to put this
		/// elsewhere to alow a protocol designer to tweak the process.
		/// </summary>				
		virtual public NodeIdAddressBind Enroute(Application app, Node node, NodeIdAddressBind next) {return next;}
		
		public Event(){}

		/// <summary>
		/// Shallow copy, so the clone shares Source and every other reference field with the
		/// original.
		/// </summary>
		virtual public object Clone()
		{
			return this.MemberwiseClone();
		}

	}
}
