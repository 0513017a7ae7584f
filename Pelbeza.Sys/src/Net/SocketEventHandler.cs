/*
 * Base class for socket event callbacks: it pairs a Socket with a bitmask of interest flags and
 * exposes virtual hooks that subclasses override, each returning false by default; Dispose closes
 * the held socket if one is set.
 */
using System;
using System.Net.Sockets;

namespace Pelbeza.Sys.Net
{
	public class SocketEventHandler : IDisposable
	{
		/// <summary>
		/// READ and ACCEPT share bit 1, and WRITE and CONNECT share bit 2, so a mask value cannot
		/// tell them apart; combine flags with bitwise OR.
		/// </summary>
		public const int HANDLE_NONE = 0;
		public const int HANDLE_READ = 1;
		public const int HANDLE_ACCEPT = 1;
		public const int HANDLE_WRITE = 2;
		public const int HANDLE_CONNECT = 2;
		public const int HANDLE_ERROR = 4;
		
		private int handlerType;
		private Socket socketHandle;
		
		public int HandlerType
		{
			get
			{
				return handlerType;
			}
			set
			{
				handlerType = value;
			}
		}
		
		public Socket Handle
		{
			get
			{
				return socketHandle;
			}
			set
			{
				socketHandle = value;
			}
		}
		
		public virtual bool HandleInput(object obj)
		{
			return false;
		}
		
		public virtual bool HandleOutput(object obj)
		{
			return false;
		}
		
		public virtual bool HandleClose(object obj)
		{
			return false;
		}
		
		public virtual bool HandleError(object obj)
		{
			return false;
		}
		
		public virtual bool HandleTimeout(object obj)
		{
			return false;
		}
		
		public virtual bool HandleException(Exception e)
		{
			return false;
		}
		
		/// <summary>
		/// Only closes the socket and leaves the reference set, so a second Dispose calls Close
		/// again.
		/// </summary>
		public void Dispose()
		{
			if (socketHandle != null)
				socketHandle.Close();
		}
	}
}
