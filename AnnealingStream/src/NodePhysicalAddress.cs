using System;

namespace AnnealingStream
{
    /// <summary>
    /// This is the interface for the physical node address. Actual representation
    /// is up to the designer.
    /// </summary>
    [Serializable]
    public abstract class NodePhysicalAddress
    {
        /// <summary>
        /// Node sets this to false when it binds the address.
        /// </summary>
        public abstract bool Failed
        { get; set; }

        /// <summary>
        /// Defaults are ability 0 with the setter ignored, no prefix match and never local.
        /// Subclasses override what they need.
        /// </summary>
        public virtual long Ability
        {
            get { return 0L; }
            set { }
        }

        public virtual bool PrefixMatches(Object obj)
        {
            return false;
        }

        /// <summary>
        /// Used to figure out whether a connection to the address on port 80 may fail
        /// because of a local firewall bug.
        /// </summary>
        public virtual bool IsLocal(NodeIdAddressBind other)
        {
            return false;
        }
    }
}
