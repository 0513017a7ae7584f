/*
 * Keeps named counters and maxima for one statistic, identified by a type and an id, in a
 * Hashtable keyed by field name, and renders them as XML. Callers update entries through
 * Increment, Decrement and Maximum. Each of these creates a missing key and otherwise changes only
 * a value whose boxed type matches the overload. ToXml hands the record to XmlSerializer, which
 * calls WriteXml to emit the type and id attributes and one item element per entry. Fields
 * registered with resettingField are removed together by Reset, so a caller can write the record
 * out and then clear those fields.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using log4net;

namespace Pelbeza.Services.Statistics
{
    /// <summary>
    /// Serializable key-value statistics record 
    /// </summary>
	[XmlRoot("statistics")]
    public class StatisticsRecord : Hashtable, IXmlSerializable 
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Empty namespace passed to every attribute and element write, so the output carries no
        /// XML namespace.
        /// </summary>
        private const string NS = "";

        /// <summary>
        /// Written as the type attribute of the root element; it stays null unless set by the
        /// two-argument constructor or the property.
        /// </summary>
        private string statisticType;
        private string statisticId;

        // list of the fields that will be reset after this record is written to memory, DB etc.
        private ArrayList resettingFields = new ArrayList();

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build this type; type and id
        /// stay null here.
        /// </summary>
        public StatisticsRecord()
        {
        }

        /// <summary>
        /// constructor with Tyoe and Id
        /// </summary>
        /// <param name="type">String statistics type</param>
        /// <param name="id">String statistics id</param>
        public StatisticsRecord(string type, string id)
        {
            statisticType = type;
            statisticId = id;

            log.DebugFormat("new StatisticsRecord has been created ({0}:{1})", type, id);
            
        }

        public string StatisticType
        {
            get { return statisticType;  }
            set { statisticType = value; }
        }

        public string StatisticId
        {
            get { return statisticId; }
            set { statisticId = value; }
        }

		/// <summary>
		/// Increments the values.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="incrementBy"></param>
		public void Increment(string key, int incrementBy) 
		{
			// An existing entry changes only if it holds a boxed int, so Increment(k, 2) on a
			// stored uint 5 does nothing.
			if (ContainsKey(key)) 
			{
				if (this[key] is int) 
				{
					int value = (int)this[key];
					this[key] = value + incrementBy;
				}
			}
			else 
			{
                log.DebugFormat("{0} created by increment", key);
				// A missing key starts at the increment itself, so Increment(k, 4) on an empty
				// record stores 4, and a second call makes it 8.
				this[key] = incrementBy;
			}
		}
        /// <summary>
        /// Increments the values.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="incrementBy"></param>
        public void Increment(string key, uint incrementBy)
        {
            if (ContainsKey(key))
            {
                // Mirrors the int overload: only a stored uint is updated, and an int entry under
                // the same key is left alone.
                if (this[key] is uint)
                {
                    uint value = (uint)this[key];

                    this[key] = value + incrementBy;
                }
            }
            else
            {
                log.DebugFormat("{0} created by increment", key);
                this[key] = incrementBy;
            }
        }
        /// <summary>
        /// Increments the value by 1.
        /// </summary>
        /// <param name="key"></param>
        public void Increment(string key)
        {
            // The literal 1 is an int, so this picks the int overload and leaves uint entries
            // unchanged.
            Increment(key, 1);
        }

        public void Decrement(string key, int decrementBy)
        {
            if (ContainsKey(key))
            {
                if (this[key] is int)
                {
                    int value = (int)this[key];

                    this[key] = value - decrementBy;
                }
            }
            else
            {
                log.DebugFormat("{0} created by decrement", key);
                // A missing key starts at the negated amount, so Decrement(k, 3) on an empty
                // record stores -3.
                this[key] = -decrementBy;
            }
        }

        public void Decrement(string key, uint decrementBy)
        {
            if (ContainsKey(key))
            {
                if (this[key] is uint)
                {
                    uint value = (uint)this[key];

                    // Clamps at zero instead of going below it: a stored 3 decremented by 5
                    // becomes 0, and decremented by 2 becomes 1.
                    if (decrementBy > value)
                    {
                        this[key] = (uint)0;
                    }
                    else
                    {
                        this[key] = value - decrementBy;
                    }
                }
            }
            else
            {
                log.DebugFormat("{0} created by decrement", key);
                // A missing key starts at 0 rather than a negative value, matching the clamp
                // above.
                this[key] = (uint)0;
            }
        }
        public void Decrement(string key)
        {
            // Like Increment(key), this resolves to the int overload, so uint entries are not
            // touched.
            Decrement(key, 1);
        }

        public void Maximum(string key, int newMaximum)
        {
            if (ContainsKey(key))
            {
                if (this[key] is int)
                {
                    int oldMaximum = (int)this[key];
                    // Stores the new value only when it is strictly larger: a stored 7 with 9
                    // becomes 9, and with 5 stays 7. Non-int entries are never replaced.
                    if (oldMaximum < newMaximum)
                    {
                        this[key] = newMaximum;
                    }
                }
            }
            else
            {
                log.DebugFormat("{0} created by maximum", key);
                this[key] = newMaximum;
            }
        }

        private string UTF8ByteArrayToString(byte[] characters) 
        {
            UTF8Encoding encoding = new UTF8Encoding(); 
            string StatisticsMassage = encoding.GetString(characters);
            
            return StatisticsMassage; 
        }

        public string ToXml() 
        {
			StatisticsRecord item = this;

			try 
            {
                string xmlOutput = null;
				System.IO.MemoryStream memoryStream= new System.IO.MemoryStream();
				// Because the class implements IXmlSerializable, the serializer calls WriteXml for
				// the content and takes the root name statistics from the XmlRoot attribute.
				XmlSerializer serializer = new XmlSerializer(item.GetType());
				XmlTextWriter xmlTextWriter = new XmlTextWriter((Stream) memoryStream, System.Text.Encoding.UTF8);
				xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
				serializer.Serialize(xmlTextWriter, item);
				memoryStream = (MemoryStream) xmlTextWriter.BaseStream;
				// ToArray copies the whole stream contents regardless of its current position, and
				// the bytes are then decoded as UTF-8.
				xmlOutput = UTF8ByteArrayToString(memoryStream.ToArray());
                return xmlOutput;
			}
            catch (Exception e) 
            {
                // Any failure is logged and turned into a null return, so callers must check for
                // null.
                log.Error(e);
				return null;
			}
		}

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void ReadXml(XmlReader reader)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void WriteXml(XmlWriter writer)
        {
            // Attributes have to be written before any child element starts, so type and id go
            // onto the root first.
            writer.WriteAttributeString("type", NS, statisticType);
            writer.WriteAttributeString("id", NS, statisticId);

            // Hashtable keeps no fixed order, so the item elements can appear in any order.
            foreach (object key in this.Keys)
            {
                writer.WriteStartElement("item", NS);
                
                object value = this[key];

                // Each entry becomes an item element whose name attribute is the key and whose
                // text is the value's ToString, so a counter hits at 14 yields name hits with text
                // 14.
                writer.WriteAttributeString("name", NS, key.ToString());
                writer.WriteString(value.ToString());
                
                writer.WriteEndElement();
            }
        }

        #endregion

        /// <summary>
        /// adds a (statistics) field to the list of fields that are to be resetted after this record is processed
        /// (e.g. written to memory or database).
        /// </summary>
        /// <param name="p">field to be added</param>
        public void resettingField(string p)
        {
            // Duplicate names are ignored, so each field appears once in the list.
            if (!resettingFields.Contains(p))
            {
                resettingFields.Add(p);
            }
        }

        /// <summary>
        /// reset the (statistics) fields that are defined in the resettingFields
        /// </summary>
        public void Reset()
        {
            foreach (string field in resettingFields)
            {
                // Only the listed keys are removed and other entries keep their values. The list
                // itself is kept, so every later Reset clears the same fields, and an Increment
                // afterwards starts the key again from its increment.
                Remove(field);
            }
        }
    }
}
