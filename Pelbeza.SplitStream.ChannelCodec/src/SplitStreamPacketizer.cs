/*
 * Routes written bytes to one PriorityPacketizer per priority, each created on first use, and
 * passes each finished block of stripes to the registered sinks. Before returning a packetizer, it
 * drains any partial block held by other priorities into that packetizer. When the priority
 * changes, pending bytes therefore move forward instead of staying in the old packetizer.
 */
using System.Collections;
using log4net;
using System.Reflection;


namespace Pelbeza.SplitStream.ChannelCodec
{
public class SplitStreamPacketizer
{
	private int packetSize;
	private int stripesCount;
	private byte[] stripes;

	private int bufferSize;
	private byte[] buffer;	
	PriorityPacketizer[] priorityPacketizer;
	public int frame_number = 0;

	private ArrayList observers = new ArrayList();

	private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	
	public SplitStreamPacketizer( int stripesCount, int packetSize)
	{
		this.stripesCount = stripesCount;
		this.packetSize = packetSize;
		bufferSize = stripesCount * packetSize;
		
		buffer = new byte[bufferSize];
		stripes = new byte[bufferSize];
		
		// Indexed by priority, which runs from 1 to stripesCount.
		this.priorityPacketizer = new PriorityPacketizer[stripesCount + 1];		
	}

	public PriorityPacketizer GetPriorityPacketizer(int priority)
	{
		PriorityPacketizer packetizer = priorityPacketizer[priority];
		if(packetizer == null)
		{
			packetizer = new PriorityPacketizer(this, priority, stripesCount, packetSize);
			priorityPacketizer[priority] = packetizer;
		}
		
		// Data still outstanding in other priorities is moved to the current priority.
		
		bool moreThenOne = false;
		
		// Scans every slot, slot 0 included; each drained packetizer has its received count set to
		// zero so its bytes are not moved a second time.
		for(int i = 0; i <= stripesCount; i++)
		{
			PriorityPacketizer waste = priorityPacketizer[i];
			if(waste != null)
			{
				if((waste.received != 0) &&  ( waste != packetizer ))
				{
					if(moreThenOne)
						log.Debug("Warning: More than one none zero received bytes values have been found!");
					
					moreThenOne= true;
					// The moved bytes can complete a block here, which notifies observers before
					// the caller's own data is written.
					packetizer.Write(waste.buffer, waste.received);
					waste.received = 0;
				}
			}
		}
		return packetizer;
	}

	public void Write(byte[] data, int size)
	{
		GetPriorityPacketizer(Parameters.defaultPriority).Write(data, size);
	}

	public void Write(byte[] data, int size, int priority)
	{
		GetPriorityPacketizer(priority).Write(data, size);
	}

	public void NotifyObservers(PriorityPacketizer packetizer)
	{
		foreach(ISplitStreamPacketizerSink detector in observers)
		{
			detector.OnStripesAvailable(packetizer.stripes, packetizer.priority);
		}
	}

	public void AddObserver(ISplitStreamPacketizerSink observer)
	{
		// Removing the observer first keeps it from being registered twice.
		observers.Remove(observer);
		observers.Add(observer);
	}

	public void RemoveObserver(ISplitStreamPacketizerSink observer)
	{
		observers.Remove(observer);
	}
}

}
