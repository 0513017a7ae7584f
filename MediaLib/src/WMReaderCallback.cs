/*
 * Receives reader and status callbacks. Each OnStatus stores the reported Status and sets the
 * AutoResetEvent given to the constructor, waking one waiting thread; OnSample discards every
 * sample.
 */
using System;
using System.Threading;
using WindowsMediaLib;

namespace MediaLib
{
	public class WMReaderCallback : IWMReaderCallback, IWMStatusCallback
	{
		private AutoResetEvent notification;
		private Status status;
		
		public WMReaderCallback(AutoResetEvent notification)
		{
			this.notification = notification;
		}

		public Status Status
		{
			get
			{
				return status;
			}
		}

		public int OnStatus(Status Status, int hr, AttrDataType dwType, byte[] pValue, IntPtr pvContext)
		{
			// The hr argument is ignored.
			status = Status;
			notification.Set();
			return 0;
		}

		public int OnSample(int dwOutputNum, long cnsSampleTime, long cnsSampleDuration, int dwFlags, INSSBuffer pSample, IntPtr pvContext)
		{
			return 0;
		}
	}
}
