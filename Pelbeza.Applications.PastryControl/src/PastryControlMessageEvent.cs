namespace Pelbeza.Applications.PastryControl
{
    using AnnealingStream;
    using Pelbeza.Sys.FastSerializer;
    using System.Runtime.Serialization;
    using log4net;
    using System.Reflection;

    /// <summary>
    /// Event that PastryControl class deals with.
    /// </summary>
    [System.Serializable]
    public class PastryControlMessageEvent : Event, IFastSerializable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The contents of the message.
        /// </summary>
        private PastryControlMessage message;

        /// <summary>
        /// The message.
        /// </summary>
        public PastryControlMessage Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
            }
        }

        /// <summary>
        /// Empty contructor.
        /// </summary>
        public PastryControlMessageEvent() : base()
        {
        }

        /// <summary>
        /// Required constructor for fast serializable object.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        public PastryControlMessageEvent(FastSerializationInfo info, StreamingContext context) : base(info, context)
        {
            // The section name must match the one GetObjectData uses in AddToInfo. The base
            // constructor has already read the base fields, so only the message is read here.
            SerializationReader reader = SerializationReader.GetReader(
                (FastSerializationInfo)info, "PastryControlMessageEvent");

            message = (PastryControlMessage)reader.ReadObject(typeof(PastryControlMessage));
        }

        /// <summary>
        /// Required Function to serialize a fast serializable object.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        public override void GetObjectData(FastSerializationInfo info, StreamingContext context)
        {
            // Base fields are written before the message, in the order the deserializing
            // constructor reads them back.
            base.GetObjectData(info, context);

            SerializationWriter writer = SerializationWriter.GetWriter();
            writer.WriteObject((object)message);

            writer.AddToInfo((FastSerializationInfo)info, "PastryControlMessageEvent");
        }

        /// <summary>
        /// Delivers the event to the control protocol, which dispatches the command.
        /// </summary>
        /// <param name="app">The application receiving the event.</param>
        /// <param name="node">The node the event is delivered on.</param>
        public override void Deliver(Application app, Node node)
        {
            // A null app gives null and goes to the error log. An app of another type throws at
            // this cast instead.
            PastryControl protocol = (PastryControl)app;
            if (protocol != null)
            {
                // Handlers run, and may forward the message, before it is logged.
                protocol.dispatchCommand(this, node);
                log.Debug(message);
            }
            else
            {
                if (log.IsErrorEnabled) log.Error("Unable to deliver message - protocol is null");
            }
        }

        /// <summary>
        /// Called when the event passes a node on its way to the destination.
        /// </summary>
        /// <param name="app">The application receiving the event.</param>
        /// <param name="node">The node the event passes.</param>
        /// <param name="next">The next hop.</param>
        /// <returns>The next hop to forward the event to.</returns>
        public override NodeIdAddressBind Enroute(Application app, Node node, NodeIdAddressBind next)
        {
            // Returns what enrouteCommand gives back, which is always the next hop it was passed,
            // so routing is never changed here.
            PastryControl protocol = (PastryControl)app;
            return protocol.enrouteCommand(this, node, next);
        }
    }
}
