using System.Collections;

namespace AnnealingStream.ParentFindingStrategy
{
    /// <summary>
    /// This delegate will be fired when a parent has been
    /// found, and will pass up a node who should be used as the
    /// possible parent.  There may not be one available, so possiblParent
    /// may be null.
    /// 
    /// This is a single shot delegate and will be automatically removed
    /// after execution.
    /// </summary>
    /// <param name="node"></param>
    /// <param name="topic"></param>
    /// <param name="possiblParent"></param>
    public delegate void ParentFoundHandler(Node node, TopicId topic, NodeIdAddressBind possibleParent);

    
    /// <summary>
	/// The parent finding strategy can be used to search for a parent within the netwwork.  When a
    /// parent is found a callback will be raised so other operations may continue.
    /// 
    /// Ideally the callback - at least for the time being will be called after the event method
    /// returns. 
	/// </summary>
	public interface IParentFinderStrategy
	{
        /// <summary>
        /// Find a parent now.  Usually you would find a parent and raise an event in the
        /// next event quantum or the next millisecond (depending on the implementation).
        /// However we need a method to override this and return immediately, essential
        /// for testing.
        /// </summary>
        /// <param name="node">The local node we're running on</param>
        /// <param name="topic">The topic we want to find a parent for.</param>
        /// <param name="additionalBlockList">Extra nodes that should be put into the block list
        /// in addition to those our blocker was configured with.  You may supply nulls if you want us
        /// just to use our blocklist</param>
        /// <returns></returns>
        NodeIdAddressBind FindParentNow(Node node, TopicId topic, ArrayList additionalBlockList);

        /// <summary>
        /// Find a new parent in the node in which we're registered.  When they are found
        /// a ParentFound event should be raised.  If the node is passed that we're not registered
        /// to find parents for, the event shouldn't be fired.
        /// 
        /// Ideally the event ParentFounds should be called outside the scope of the function 
        /// call.
        /// </summary>
        /// <param name="node">The node we're operating on.</param>
        /// <param name="topic">The topic in which to find a parent.</param>
        /// <param name="additionalBlockList">Extra nodes that should be put into the block list
        /// in addition to those our blocker was configured with.  You may supply nulls if you want us
        /// just to use our blocklist</param>
        void FindParent(Node node, TopicId topic, ArrayList additionalBlockList);

        /// <summary>
        /// Abort searching for a parent in the node given as a parameter and in the
        /// topic given.  This call must be guaranteed to work for any parameter,
        /// even having no effect for nodes and topics that are not running.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="topic"></param>
        void AbortFindParent(Node node, TopicId topic);

        /// <summary>
        /// The callback that is to be used to respond about parents being found
        /// asyncronously.
        /// </summary>
        event ParentFoundHandler FoundParent;
    }
}
