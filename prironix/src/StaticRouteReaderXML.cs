/*
 * Loads static routes from an XML file with a forward-only reader. Each URIAddress start tag
 * begins a new address, and its AddressURI, NodeID and three endpoint children fill it in. The
 * URIAddress end tag stores the address in the table under the last NodeID read. The advanced flag
 * records that ReadInnerXml has already moved the reader onto the next node, so the loops skip one
 * Read call and do not miss that node.
 */
using System;
using System.Collections;
using System.Xml;
using AnnealingStream;
using log4net;

namespace prironix
{
	internal class StaticRouteReaderXML
	{
        /// <summary>
        /// Returns a hashtable of the nodes and URIAddresses represented in the given routes file.  The hashtable contains string, NodeIdAddressBind as key value pairs.
        /// </summary>
        /// <returns>Hashtable of (string, NodeIdAddressBind)</returns>
        public static Hashtable Read(string routesFile)
        {
            Hashtable hash = new Hashtable();

            XmlTextReader read = new XmlTextReader(routesFile);
            // With no resolver the reader does not fetch external resources, such as a DTD the
            // file refers to.
            read.XmlResolver = null;

            URIAddress currentAddress = null;
            // Not reset between entries, so an entry without a NodeID is stored under the previous
            // entry's id, and Hashtable.Add then throws for the duplicate key.
            string currentNodeId = null;

            bool advanced = false;

            while (advanced || read.Read())
            {
                advanced = false;

                // Only element names are matched; text, whitespace and unlisted elements fall
                // through the switch, and the next node is read.
                switch (read.LocalName)
                {
                    case "URIAddress":
                        {
                            // A self-closing URIAddress is a start element with no end tag, so it
                            // creates an address that is never stored.
                            if (read.IsStartElement())
                            {
                                currentAddress = new URIAddress();
                            }
                            else
                            {
                                hash.Add(currentNodeId, new NodeIdAddressBind(currentAddress, new NodeId(currentNodeId)));
                            }
                        }
                        break;
                    case "AddressURI":
                        {
                            // An AddressURI or endpoint element before any URIAddress start tag
                            // finds currentAddress null and throws NullReferenceException.
                            currentAddress.AddressURI = read.ReadInnerXml();
                            advanced = true;
                        }
                        break;
                    case "NodeID":
                        {
                            currentNodeId = read.ReadInnerXml();
                            advanced = true;
                        }
                        break;
                    case "IPv4LocalEndPoint":
                        {
                            // Only the start tag does work; the endpoint's end tag later reaches
                            // this case and is ignored.
                            if (read.IsStartElement())
                            {
                                int port = 0;
                                System.Net.IPAddress add = null;

                                int i = 0;
                                     
                                // i counts Address and Port children; any other node decrements
                                // and then increments i, leaving it unchanged. The loop ends after
                                // two matches or at end of input. E.g. whitespace, Address,
                                // whitespace, Port gives i = 0, 1, 1, 2; two Address children also
                                // end it.
                                while (i < 2 && i >= 0)
                                {
                                    // When advanced is set the reader already sits on the next
                                    // node, so no Read is done.
                                    if (!advanced && !read.Read())
                                    {
                                        break;
                                    }
                                    advanced = false;

                                    if (read.LocalName == "Address")
                                    {
                                        add = System.Net.IPAddress.Parse(read.ReadInnerXml());
                                        advanced = true;
                                    }
                                    else if (read.LocalName == "Port")
                                    {
                                        port = Int32.Parse(read.ReadInnerXml());
                                        advanced = true;
                                    }
                                    else
                                    {
                                        i--;
                                    }

                                    i++;
                                }
                                // A missing Address leaves add null, and the IPEndPoint
                                // constructor throws ArgumentNullException; a missing Port leaves
                                // port at 0.
                                currentAddress.IPv4LocalEndPoint = new System.Net.IPEndPoint(add, port);
                            }

                        }
                        break;
                    case "IPv4PublicEndPoint":
                        {
                            // Same two-child scan as IPv4LocalEndPoint, filling the public
                            // endpoint.
                            if (read.IsStartElement())
                            {
                                int port = 0;
                                System.Net.IPAddress add = null;

                                int i = 0;

                                while (i < 2 && i >= 0)
                                {
                                    if (!advanced && !read.Read())
                                    {
                                        break;
                                    }
                                    advanced = false;

                                    if (read.LocalName == "Address")
                                    {
                                        add = System.Net.IPAddress.Parse(read.ReadInnerXml());
                                        advanced = true;
                                    }
                                    else if (read.LocalName == "Port")
                                    {
                                        port = Int32.Parse(read.ReadInnerXml());
                                        advanced = true;
                                    }
                                    else
                                    {
                                        i--;
                                    }

                                    i++;
                                }
                                currentAddress.IPv4PublicEndPoint = new System.Net.IPEndPoint(add, port);
                            }
                        }
                        break;
                    case "RelayIPv4EndPoint":
                        {
                            // Same two-child scan, filling the relay endpoint.
                            if (read.IsStartElement())
                            {
                                int port = 0;
                                System.Net.IPAddress add = null;

                                int i = 0;

                                while (i < 2 && i >= 0)
                                {
                                    if (!advanced && !read.Read())
                                    {
                                        break;
                                    }
                                    advanced = false;

                                    if (read.LocalName == "Address")
                                    {
                                        add = System.Net.IPAddress.Parse(read.ReadInnerXml());
                                        advanced = true;
                                    }
                                    else if (read.LocalName == "Port")
                                    {
                                        port = Int32.Parse(read.ReadInnerXml());
                                        advanced = true;
                                    }
                                    else
                                    {
                                        i--;
                                    }

                                    i++;
                                }
                                // advanced may still be true here, so the outer loop skips its
                                // Read and examines the node that follows the last child read.
                                currentAddress.RelayIPv4EndPoint = new System.Net.IPEndPoint(add, port);
                            }

                        }
                        break;
                }
            }

            return hash;
        }
	}
}
