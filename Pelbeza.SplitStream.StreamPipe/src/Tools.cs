/*
 * Moves assembled stream data to places where other code can consume it. FileStreamSink receives
 * packets from either of two assembler interfaces. It keeps only packets whose leading bytes it
 * recognizes and appends their payloads to a file, and a channel change writes a newly built
 * header into the same file. PushUCOMIStream is a bounded in-memory COM stream: Write splits
 * pushed bytes into pooled buffers and signals a reader, and Read blocks until enough bytes are
 * queued, first skipping any forward Seek recorded since the last read. Dispose wakes a blocked
 * reader so that it can return.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Xml;

using Pelbeza.SplitStream.Interfaces;
using Pelbeza.SplitStream.ChannelCodec;

namespace Pelbeza.SplitStream.StreamPipe
{
	#region FileStreamSink

	/// <summary>
	/// Sends output from the <see cref="ISplitStreamAssemblerSink"/> to the file. 
	/// </summary>
	public class FileStreamSink : Pelbeza.SplitStream.ChannelCodec.ISplitStreamAssemblerSink, Pelbeza.SplitStream.LayeredPacketizer.Client.ISplitStreamAssemblerSink, IDisposable
	{
		/// <summary>
		/// Opened in the constructor and closed by Dispose; each handler writes to it in call
		/// order, so the file holds data in arrival order.
		/// </summary>
		FileStream fs;

		public FileStreamSink (string fileName)
		{
			// FileMode.Create truncates an existing file of that name, so each sink starts from an
			// empty file.
			fs = new FileStream (fileName, FileMode.Create, FileAccess.Write);
		}

		#region ISplitStreamAssemblerSink Members

		public void OnPacketCompleted(SplitStreamAssembler source, PacketBuffer packetBuffer, bool checkStream) {}

		public void OnPacketReady(SplitStreamAssembler source, PacketBuffer packetBuffer, bool checkStream)
		{
			// Stripe indexes below priority are written in index order; stripes at or above
			// priority are not read.
			for (int i = 0; i < packetBuffer.priority; i++)
			{
				byte[] buffer = packetBuffer.GetStripePacket (i);

				// Packets starting with 0x82 are copied whole, and packets starting with '$' then
				// 'D' contribute only the payload that ParseChunk extracts. Any other packet is
				// dropped. The second byte is read only after the first byte matched '$'.
				if (buffer[0] == 0x82) 
				{
					fs.Write (buffer, 0, buffer.Length); 
				}
                else if (buffer[0]=='$' && buffer[1]=='D' ) 
                {
                    MediaLib.ChunkInfo ci = MediaLib.ChunkInfo.ParseChunk(buffer);

                    // A chunk with no data writes nothing.
                    if( ci.data != null)
					    fs.Write (ci.data, 0, ci.data.Length); 
                }

			}
		}

        #endregion

        #region ISplitStreamAssemblerSink Members

        public void OnPacketCompleted(Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler source, Pelbeza.SplitStream.LayeredPacketizer.PacketBuffer packetBuffer, bool checkStream)
        {}

        /// <summary>
        /// Applies the same filtering as the stripe-based handler, but to a single buffer.
        /// </summary>
        public void OnPacketReady(Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler source, byte[] buffer, bool checkStream)
        {
            if (buffer[0] == 0x82)
            {
                fs.Write(buffer, 0, buffer.Length);
            }
            else if (buffer[0] == '$' && buffer[1] == 'D')
            {
                MediaLib.ChunkInfo ci = MediaLib.ChunkInfo.ParseChunk(buffer);

                if (ci.data != null)
                    fs.Write(ci.data, 0, ci.data.Length);
            }
        }
        #endregion


        #region ISplitStreamAssemblerSink Members


        public void OnChannelChanged(string newMediaProfile)
        {
            MemoryStream mgs = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(mgs);


            XmlDocument xd = new XmlDocument();
            // LoadXml throws on malformed input before anything is written to the file.
            xd.LoadXml(newMediaProfile);
            System.Xml.XmlNodeList profile = xd.GetElementsByTagName("profile");

            // When the input has no profile element, a built-in profile replaces the whole
            // document, so any Metadata, packetSize or codecInfo in the input is ignored.
            if (profile.Count == 0)
            {
                xd.LoadXml(
               @"<mediaProfile>
        <profile version=""589824"" storageformat=""1"" name="""" description=""""> <streamconfig majortype=""{73647561-0000-0010-8000-00AA00389B71}"" streamnumber=""1"" streamname=""audio 1"" inputname=""0"" bitrate=""32048"" bufferwindow=""1579"" reliabletransport=""0"" decodercomplexity="""" rfc1766langid=""en-us"" > <wmmediatype subtype=""{00000161-0000-0010-8000-00AA00389B71}""  bfixedsizesamples=""1"" btemporalcompression=""0"" lsamplesize=""744""> <waveformatex wFormatTag=""353"" nChannels=""1"" nSamplesPerSec=""44100"" nAvgBytesPerSec=""4006"" nBlockAlign=""744"" wBitsPerSample=""16"" codecdata=""008800000F0000000000""/> </wmmediatype></streamconfig><streamconfig majortype=""{73646976-0000-0010-8000-00AA00389B71}"" streamnumber=""2"" streamname=""video 2"" inputname=""1"" bitrate=""340000"" bufferwindow=""3000"" reliabletransport=""0"" decodercomplexity="""" rfc1766langid=""en-us"" > <videomediaprops maxkeyframespacing=""0"" quality=""0""/> <wmmediatype subtype=""{31435657-0000-0010-8000-00AA00389B71}""  bfixedsizesamples=""0"" btemporalcompression=""1"" lsamplesize=""0""> <videoinfoheader dwbitrate=""340000"" dwbiterrorrate=""0"" avgtimeperframe=""400000""> <rcsource left=""0"" top=""0"" right=""512"" bottom=""288""/> <rctarget left=""0"" top=""0"" right=""512"" bottom=""288""/> <bitmapinfoheader biwidth=""512"" biheight=""288"" biplanes=""1"" bibitcount=""24"" bicompression=""WVC1"" bisizeimage=""0"" bixpelspermeter=""0"" biypelspermeter=""0"" biclrused=""0"" biclrimportant=""0"" codecdata=""250000010FCB8A0FF08F88800000010E1AE43FC23C40"" /> </videoinfoheader></wmmediatype><dataunitextension extensionsystemid=""{1B1EE554-F9EA-4BC8-821A-376B74E4C4B8}""  extensiondatasize=""2"" extensionsysteminfo=""""/> <dataunitextension extensionsystemid=""{C6BD9450-867F-4907-83A3-C77921B733AD}""  extensiondatasize=""2"" extensionsysteminfo=""""/> </streamconfig></profile> </mediaProfile>");
                profile = xd.GetElementsByTagName("profile");
            }


            

            System.Xml.XmlNodeList metadata = xd.GetElementsByTagName("Metadata");
            System.Xml.XmlNodeList packetsize = xd.GetElementsByTagName("packetSize");
            System.Xml.XmlNodeList codecInfo = xd.GetElementsByTagName("codecInfo");

            string metadataxml = string.Empty, codecInfoxml = string.Empty;
            // Used when there is no packetSize element. Otherwise int.Parse reads its inner text
            // and throws if the text is not a plain integer.
            int packetsizevalue = 1300;
            if (metadata.Count > 0) metadataxml = metadata[0].OuterXml;
            if (packetsize.Count > 0) packetsizevalue = int.Parse(packetsize[0].InnerXml);
            if (codecInfo.Count > 0) codecInfoxml = codecInfo[0].OuterXml;
            // Only the first element of each tag is used; missing Metadata or codecInfo are passed
            // as empty strings.
            byte[] asfHeader = MediaLib.WMAsf.XmlToHeader(profile[0].OuterXml, metadataxml, codecInfoxml, packetsizevalue);

            byte[] changedProfile = null;
            // The patched header, not asfHeader itself, is what gets written to the file.
            MediaLib.AsfHeaderPatcher.PatchVideoStreamInfo(profile[0].OuterXml, asfHeader, out changedProfile);

            fs.Write(changedProfile, 0, changedProfile.Length);
            bw.Close();
        }

        public void OnError(object sender, string message)
        {
        }

        #endregion

        /// <summary>
        /// After this, further handler calls fail because FileStream.Write throws on a closed
        /// stream.
        /// </summary>
        public void Dispose()
        {
            fs.Close();
        }
    }
        #endregion

    #region Constants
    public class StreamConsts
    {

        /// <summary>
        /// Origin codes that PushUCOMIStream.Seek compares against dwOrigin.
        /// </summary>
        public const int STREAM_SEEK_SET       = 0;
        public const int STREAM_SEEK_CUR       = 1;
        public const int STREAM_SEEK_END       = 2;
    
        public StreamConsts ()
        {}
    }
    #endregion

    public class E_Pending_Exception : Exception
    {
        public E_Pending_Exception() { }
    }

    /// <summary>
    /// this class provides a UCOMI stream that can store incoming data on demand
    /// and is thread safe buffer but not infinite queue. New data overrides old one
    /// <example>
    /// Create pair: Head-Tail Thread: Singletone-Head Singletone-Tail
    /// construct SplitStreamAssembler with the Head (size doesn't matter)
    /// construct ASFReader with the Tail (size is important, preferrably 1)
    /// call assmb.RenewConnection, in which you can specify threshold (number of buffered packets to satart reading),
    /// number of packets to read at once, and thread to do all reading
    /// call ASFReader.SelectOutputStreams to specify which stream to enable and which to disable
    /// loop:
    /// ASFReader.Next
    /// assemb.WaitForPackets
    /// </example>
    /// </summary>
	[ComVisible(true)]
	public class PushUCOMIStream : UCOMIStream, IDisposable
	{
		/// <summary>
		/// Set by Write and Dispose to wake a reader blocked on an empty queue; the reader resets
		/// it after waking.
		/// </summary>
		ManualResetEvent readEvnt;
		ManualResetEvent writeEvnt;
		/// <summary>
		/// Holds ByteBuffer items in write order, and each one is returned to bufferPool once fully
		/// consumed. This class locks on the queue object for every access.
		/// </summary>
		public Queue queue;
		/// <summary>
		/// currentPtr is the stream offset of the next unread byte. seekPtr is the offset requested
		/// by Seek, and the gap between them is discarded at the next Read.
		/// </summary>
		int currentPtr = 0, seekPtr = 0;
		/// <summary>
		/// Maximum number of queued buffers; at this limit Write drops the oldest buffer.
		/// </summary>
		private int queueLimit;
		bool isDisposed = false;

		private int maxSize;

		private ByteBufferPool bufferPool;

        /// <summary>
        /// Leaves absolute seeks unbounded.
        /// </summary>
        public PushUCOMIStream(ByteBufferPool bufferPool, int size) : this(bufferPool, size, Int32.MaxValue)
        {
        }

        /// <summary>
        /// Construct pushable UCOMI stream
        /// </summary>
        /// <param name="bufferPool">Byte buffer pool</param>
        /// <param name="size">Number of buffers kept in the queue</param>
        /// <param name="maxSize">Largest position that can be sought to</param>
        public PushUCOMIStream(ByteBufferPool bufferPool, int size, int maxSize)
        {
            queueLimit = size;
            this.bufferPool = bufferPool;
            queue = new Queue();
            readEvnt = new ManualResetEvent(false);
            writeEvnt = new ManualResetEvent(false);
            this.maxSize = maxSize;
        }

		/// <summary>
		/// Returns every queued buffer to the pool and rewinds both offsets, so the next byte
		/// written counts as offset zero.
		/// </summary>
		public void Clear() 
		{
			lock(queue) 
			{
				while(queue.Count > 0)
					bufferPool.PutBuffer((ByteBuffer)(queue.Dequeue()));
				seekPtr = 0; currentPtr = 0;
			}
		}
		#region UCOMIStream interface implementation

		public void Clone(out UCOMIStream ppstm)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public void Commit(int grfCommitFlags)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		public void CopyTo(System.Runtime.InteropServices.UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		public void LockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		public void Read(byte[] pv, int cb, IntPtr pcbRead)
		{
            if (isDisposed) throw new ObjectDisposedException("disposed");

			byte[] buffer = pv;
            // A zero-byte read reports 0 and returns without blocking or consuming data.
            if (cb == 0 && pcbRead != IntPtr.Zero)
            {
                Marshal.StructureToPtr(cb, pcbRead, false);
                return;
            }

            // skip is how far Seek moved past the last byte read.
            int readed = 0, skip = seekPtr - currentPtr, read = 0;
			ByteBuffer peek = null;

			// Discards skip bytes before copying. Example: currentPtr 1000, seekPtr 1500, queued
			// buffers of 300 and 400 bytes. The 300-byte buffer is dropped (skip becomes 200),
			// then the second buffer's position advances 200 and its length falls to 200.
			while(skip > 0 && !isDisposed)
			{
				bool isEmpty = false;
				lock(queue) 
				{
					if(queue.Count == 0) 
						isEmpty = true; 

				}
				if(isEmpty) 
				{
					// Write sets the event after enqueueing, and Dispose sets it too, after which
					// the loop condition ends the loop.
					readEvnt.WaitOne();
					readEvnt.Reset();
				} 
				else
				{
					lock(queue)
					{
						peek = (ByteBuffer)queue.Peek();
						// The last buffer touched is only trimmed, not dequeued, so its remainder
						// feeds the copy loop below.
						if (skip - peek.length <= 0)
						{
							peek.position += skip;
							peek.length -= skip;
							readed += skip;
							currentPtr += readed;
							break;
						}
						readed += peek.length;
						skip -= peek.length;
						bufferPool.PutBuffer((ByteBuffer)(queue.Dequeue()));
					}
				}
			}

			read = cb;
			readed = 0;
            // Blocks until cb bytes are copied or the stream is disposed. Example: cb 1200 with
            // queued buffers of 1000 and 500 bytes copies 1000 and recycles that buffer. It then
            // copies 200 from the next buffer, leaving it at length 300.
            while(read > 0 && !isDisposed)
			{
				bool isEmpty = false;
				lock(queue) 
				{
					if(queue.Count == 0) 
						isEmpty = true; 

				}
				if(isEmpty) 
				{
					readEvnt.WaitOne();
					readEvnt.Reset();
				} 
				else
				{
					lock(queue)
					{
						peek = (ByteBuffer)queue.Peek();
						if (read - peek.length <= 0)
						{
							Array.Copy (peek.buffer, peek.position, buffer, readed, read);
							peek.position += read;
							peek.length -= read;
							readed += read;
							break;
						}
						Array.Copy(peek.buffer, peek.position, buffer, readed, peek.length);
						readed += peek.length;
						read -= peek.length;
						bufferPool.PutBuffer((ByteBuffer)(queue.Dequeue()));
					}
				} // else

			} // while

			currentPtr += readed;
			// After a read, the seek target matches the new position, so no skip is pending.
			seekPtr = currentPtr;

			// If the stream was disposed during the wait, the reported count can be less than cb.
			if(pcbRead != IntPtr.Zero)
			{
				int val = readed;
				Marshal.StructureToPtr(val, pcbRead, false);
			}

			Console.WriteLine("Read: "+readed);

		} // Read
		public void Revert()
		{
			throw new Exception("The method or operation is not implemented.");
		}
		/// <summary>
		/// Only forward movement is accepted. The target is recorded in seekPtr, and the bytes are
		/// skipped later by the next Read.
		/// </summary>
		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			Console.WriteLine("Seek "+dlibMove+" from "+dwOrigin);
			long pos = 0;
			switch(dwOrigin)
			{
				case StreamConsts.STREAM_SEEK_SET:
					// Absolute targets must lie between currentPtr and maxSize inclusive.
					if(dlibMove < currentPtr)
						throw new COMException("Wrong position. Cannot move backwards", unchecked((int)0x80070057));
					if(dlibMove > maxSize)
						throw new COMException("Out of range",  unchecked((int)0x80070057));
					seekPtr = (int)dlibMove;
					pos = dlibMove;
					break;
				case StreamConsts.STREAM_SEEK_CUR:
					// Relative moves start from seekPtr, so consecutive seeks add up; maxSize is
					// not checked on this path.
					if(dlibMove < 0)
						throw new COMException("Wrong position. Cannot move backwards",  unchecked((int)0x80070057));
					pos = seekPtr + dlibMove;
					seekPtr = (int)pos;
					break;
				// End-relative seeks fail on every call.
				case StreamConsts.STREAM_SEEK_END:
					throw new COMException("Wrong position. Cannot move backwards", unchecked((int)0x80070057));
			}
			Console.WriteLine("Seek "+pos+" from "+dwOrigin);
			// The new position is written as a 64-bit value.
			if(plibNewPosition != IntPtr.Zero)
				Marshal.StructureToPtr(pos, plibNewPosition, false);
		} // Seek
		public void SetSize(long libNewSize)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		/// <summary>
		/// Reports a size of -1 and zero times. Flag 0 supplies a fixed name, and flag 1 leaves the
		/// name null.
		/// </summary>
		public void Stat(out STATSTG pstatstg, int grfStatFlag)
		{
			pstatstg = new STATSTG();
			if(grfStatFlag == 0)
				pstatstg.pwcsName = "Name";
			if(grfStatFlag == 1)
				pstatstg.pwcsName = null;
			pstatstg.type = 2;
			pstatstg.cbSize = -1;
			FILETIME ft = new FILETIME();
			ft.dwHighDateTime = 0; ft.dwLowDateTime = 0;
			pstatstg.mtime = ft;
			ft = new FILETIME(); 
			ft.dwHighDateTime = 0; ft.dwLowDateTime = 0;
			pstatstg.ctime = ft;
			pstatstg.grfMode = 0;
			pstatstg.grfLocksSupported = 0;
			pstatstg.clsid = Guid.Empty;
			pstatstg.grfStateBits = 0;
			pstatstg.reserved = 0;
		}
		public void UnlockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		/// <summary>
		/// COM entry point: delegates to the managed overload, then reports the byte count if the
		/// caller supplied a pointer.
		/// </summary>
		public void Write(byte[] pv, int cb, IntPtr pcbWritten)
		{
			int written = 0;
			Write(pv, cb, ref written);
			if(pcbWritten != IntPtr.Zero) 
				Marshal.StructureToPtr(written, pcbWritten, false);
		}

		#endregion

		/// <summary>
		/// Splits pv across pool buffers. Example: cb 3000 with 1300-byte pool buffers enqueues
		/// 1300, 1300 and 400 bytes. When queueLimit buffers are already queued, the oldest is
		/// returned to the pool first, so Write never waits for the reader and unread data is
		/// dropped instead.
		/// </summary>
		public void Write(byte[] pv, int cb, ref int pcbWritten)
		{
			// Non-positive counts write nothing and do not wake the reader.
			if(cb <= 0) 
			{ 
				pcbWritten = 0; 
				return; 
			}
			int written = cb;

			int dumped= 0; 
			ByteBuffer buf;
			while(written > 0)
			{
				lock(bufferPool)
				{
					buf = bufferPool.GetBuffer();
				}
				int n = Math.Min(written, buf.buffer.Length);
				Array.Copy (pv, dumped, buf.buffer, 0, n);
				buf.length = n;
				lock(queue)
				{
					if(queue.Count >= queueLimit)
					{
						bufferPool.PutBuffer((ByteBuffer)(queue.Dequeue()));
						Trace.WriteLine("ASF Buffer overflow");
					}
					queue.Enqueue(buf);
				}
				dumped += n;
				written -= n;
			}
			pcbWritten = dumped;
			// One signal per call, sent after all chunks are queued.
			readEvnt.Set();
		}

		/// <summary>
		/// wake up waiting thread to signal exit from DShow graph stopping
		/// </summary>
		#region IDisposable Members

		public void Dispose()
		{
			// Only the first call acts. It flags the stream so that Read throws or leaves its
			// loops, then wakes a reader blocked in WaitOne.
			if(!isDisposed)
			{
				isDisposed = true;
				if(readEvnt != null)
				{
					readEvnt.Set();
				}
			}
		}

		#endregion
	}
}
