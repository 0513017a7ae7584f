/*
 * Collects written bytes into blocks of packetSize times priority bytes. Each full block is passed
 * to a native VMCodec handle, split into stripesCount packets of packetSize bytes, and announced
 * through the owning SplitStreamPacketizer. The stripes arrays are reused for every block, so a
 * sink's data is overwritten when the next block completes.
 */
using System;
using log4net;
using System.Reflection;

namespace Pelbeza.SplitStream.ChannelCodec
{
public class PriorityPacketizer:IDisposable
{
	private int packetsReceived = 0;

	private SplitStreamPacketizer parent;
	private int packetSize;
	private int stripesCount;
	private int stripesSize;
	private int payloadSize;

	private int[] pktIndex;
	private int vmcHandle;
	
	public int received = 0;

	public byte[] buffer;
	public object[] stripes;

	public int priority;
	
	private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	
	public PriorityPacketizer(SplitStreamPacketizer parent, int priority, int stripesCount, int packetSize)
	{
		this.packetSize			= packetSize;
		this.stripesCount		= stripesCount;
		this.priority			= priority;
		// Number of source bytes per block; with packetSize 100 and priority 3, a block holds 300
		// bytes.
		this.payloadSize		= this.packetSize	* this.priority;
		this.stripesSize		= this.packetSize	* this.stripesCount;

		this.parent				= parent;

		stripes					= new object[this.stripesCount];
		buffer					= new byte[		this.stripesSize];
		pktIndex				= new int[this.stripesCount];

		for (int i = 0; i < stripesCount; i++)
		{
			stripes[i] = new byte[packetSize];
		}
		this.vmcHandle			= VMCodec.vm_new(priority, this.stripesCount);

		log.Debug("New PriorityPacketizer created. priority: " + priority);
	}

	public void Write(byte[] data, int size)
	{
		int buffIndex = 0;
		int remaining=size;

		while(remaining > 0)
		{
			int chunck = remaining;
			// Caps the copy at the room left in the current block, so a Write of 450 bytes at
			// payloadSize 300 emits one block and leaves received at 150.
			if( received + chunck > payloadSize)
			{
				chunck = payloadSize - received;
			}

			Array.Copy(data, buffIndex, buffer, received, chunck);

			buffIndex += chunck;
			received += chunck;
			remaining = size - buffIndex;

			if(received ==  payloadSize)
			{
				packetsReceived++;
				Packetize();
				parent.NotifyObservers(this);
				received = 0;
			}
		}
	}

	public void Packetize()
	{
		Array.Clear(pktIndex, 0, pktIndex.Length);
		VMCodec.vm_encode_single_block(vmcHandle, buffer, pktIndex, packetSize );
		       
		int offset = 0;
		for (int i = 0; i < this.stripesCount; i++)
		{
			Array.Copy(buffer, offset, (byte[]) stripes[i], 0, packetSize);
			offset += packetSize;
		}
	}

	public void Dispose()
	{
		// Releases the native encoder handle, after which Packetize must not run on this instance.
		VMCodec.vm_free(vmcHandle);
	}
}
}
