/*
 * Describes a channel as an array of stripe topic ids plus tree, CDN and pool URLs and an
 * exponent. The constructor makes one SSChannelId per stripe from the channel name and sets its
 * level-0 domain to the stripe index. Equals and GetHashCode look only at these ids.
 */
using System;

using AnnealingStream;

namespace Pelbeza.SplitStream.Provider
{
	public class SSChannelDescription
	{
		private TopicId[] stripeIds;
		private int siPtr = 0;
		
		private String treeUrl;
		private String cdnUrl;
		private String poolUrl;
		private double exponent;

		private void AddStripeId(TopicId id)
		{
			stripeIds[siPtr++] = id;
		}

		public int NumberOfStripes
		{
			get { return siPtr; }
		}

		public SSChannelId GetChannelId()
		{
			// The cast holds because the constructor stores only SSChannelId values. With zero
			// stripes, index 0 throws.
			return (SSChannelId) stripeIds[0];
		}

		public TopicId GetStripeId(int n)
		{
			return stripeIds[n];
		}

		public SSChannelDescription(SSChannelId channelId, String httpUrl, String cdnUrl, String poolUrl, int numberOfStripes, double exponent)
		{
			this.treeUrl = httpUrl;
			this.cdnUrl = cdnUrl;
			this.poolUrl = poolUrl;
			this.exponent = exponent;
			// The array is sized exactly, so after the loop siPtr, and therefore NumberOfStripes,
			// equals numberOfStripes.
			stripeIds = new TopicId[numberOfStripes];
			siPtr = 0;
			for (int x = 0; x < numberOfStripes; x++)
			{
				SSChannelId id = new SSChannelId(channelId.ChannelName);
				// Overwrites the level-0 domain of 0 set by the SSChannelId constructor, so stripe
				// 2 gets domain 2.
				id.SetDomainAtLevel( 0, x );
				AddStripeId(id);
			}
		}


		public String TreeUrl
		{
			get { return treeUrl; }
		}

		public String CDNUrl
		{
			get { return cdnUrl; }
		}

		public String PoolUrl
		{
			get { return poolUrl; }
		}

		public double Exponent
		{
			get { return exponent; }
		}

		public override bool Equals(Object obj)
		{
			if (obj == null) return false;
			if (obj.GetType() != this.GetType()) return false;
			SSChannelDescription b = (SSChannelDescription)obj;
			for (int x = 0; x < NumberOfStripes; x++)
			{
				if (!stripeIds[x].Equals(b.stripeIds[x])) return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			int r = 0;
			for (int x = 0; x < NumberOfStripes; x++)
			{
				// XOR makes the hash independent of stripe order, and zero stripes give 0.
				r ^= stripeIds[x].GetHashCode();
			}
			return r;
		}
	}
}
