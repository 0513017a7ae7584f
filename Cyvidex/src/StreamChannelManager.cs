/*
 * Holds one lazily created manager whose node factory is configured once, in its constructor, and
 * then builds the main network node. CreatePrimaryChannel creates the node, wraps it in a
 * PlayerController kept as the primary channel, joins the node to the cloud and, when a stats log
 * was assigned beforehand, publishes the node id and physical address.
 */
using System;
using AnnealingStream;
using System.Net.Sockets;
using log4net;
using Pelbeza.StatisticsInterfaces;

namespace Cyvidex
{
    // Singleton responsible for managing the network & player initiation for the main quasazo stream
    class StreamChannelManager
    {
        static StreamChannelManager instance;
        PlayerController mainController;
        public static StreamChannelManager Instance
        {
            get
            {
                if (instance == null) instance = new StreamChannelManager();
                return instance;
            }
        }
        AnnealingStream.NodeFactory nodeFactory = new NodeFactory();
        private StreamChannelManager()
        {
            nodeFactory.Config();
        }
        /// <summary>
        /// Assigned by ApplicationStats.InitializeStats; while it is null, CreatePrimaryChannel
        /// publishes nothing.
        /// </summary>
        public static IStatisticsLog MainNodeStats
        {
            get { return mainNodeStats; }
            set { mainNodeStats = value; }
        }
        AnnealingStream.Node CreateMainNode(bool developerMode)
        {
            return nodeFactory.CreateNode(developerMode);
        }
        AnnealingStream.Node CreateMainNode(string nodeId, bool developerMode)
        {
            return nodeFactory.CreateNode(nodeId, developerMode);
        }
        /// <summary>
        /// Null until CreatePrimaryChannel has run; each later call replaces it.
        /// </summary>
        public PlayerController GetPrimaryChannel
        {
            get { return mainController; }
        }
        public PlayerController CreatePrimaryChannel(string nodeId, bool developerMode)
        {
            AnnealingStream.Node node;
            // nodeId must be non-null, since Equals is called on it; an empty string lets the
            // factory choose the id.
            if (nodeId.Equals(String.Empty))
            {
                // No node id from PID so create one
                node = CreateMainNode(developerMode);
            }
            else
            {
                // Create node with the id from the PID
                node = CreateMainNode(nodeId, developerMode);
            }
            log.Info("Main node created id " + node.NodeId);

            mainController = new PlayerController(node);
            nodeFactory.JoinCloud(node);
            if (mainNodeStats != null)
            {
                mainNodeStats.Publish("NodeId", node.NodeId.ToString());
                mainNodeStats.Publish("PhysicalAddr", node.CommsProvider.LocalPhysicalAddress.ToString());
            }
            return mainController;
        }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static IStatisticsLog mainNodeStats = null;
    }
}
