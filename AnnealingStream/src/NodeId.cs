/*
 * Represents a 128-bit identifier on a ring that wraps at 2^128. It provides ring arithmetic,
 * ordering, digit access and conversions. Ids are made by hashing a shared counter, or from bytes,
 * hex strings, digit strings or the fast serializer. DistanceBetween, Distance, GenerateMidPoint
 * and IsCloserRight use hand-written carry and borrow loops over the words, and IsBetween treats
 * ranges as wrapping past the top. The id is also read as b-bit digits, with level 0 the most
 * significant, which GetDomainAtLevel, SetDomainAtLevel, Shift and FindCommonPrefix build on,
 * while the static b, length, M and mask are shared by every instance.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using log4net;
using System.Runtime.Serialization;
using System.Security.Permissions;
using AnnealingStream;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream {
/// <summary>
/// Class used to represent specific node identifiers
/// within the network.
/// </summary>
[Serializable]
public class NodeId:System.IComparable, IFastSerializable {
    private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	/// <summary>
	/// Digit width in bits comes from Consts.b; mask keeps the low b bits, e.g. b = 4 gives 0xF.
	/// </summary>
	private static int b = Consts.b;
	private static int length = 128;
	/// <summary>
	/// Number of 64-bit words per id: 128 / 64 = 2.
	/// </summary>
	private static int M = length / 64;
	private static uint mask = (1u << b) - 1;

	/// <summary>
	/// Bytes of an id on the wire (ToByteArray of the 128-bit id).
	/// </summary>
	public const int ByteLength = 16;

    /// <summary>
    /// One hash provider and one counter are shared by every GenerateNodeId call.
    /// </summary>
    private static SHA1CryptoServiceProvider md = new SHA1CryptoServiceProvider();
    private static ulong counter = 0;

    /// <summary>
    /// myId[0] is the least significant word and myId[M - 1] the most significant; comparisons,
    /// ToByteArray and GetMSBNodeId rely on this order. A new id starts at zero.
    /// </summary>
    ulong[] myId = new ulong[M];

    #region Serialization Method
    public NodeId(FastSerializationInfo info, StreamingContext context)
    {
        // Reads back the word array that GetObjectData wrote under the same "NodeId" name,
        // replacing the zeroed array from the field initializer.
        SerializationReader r = SerializationReader.GetReader(info, "NodeId");

        this.myId = r.ReadULongArray();
    }

    /// <summary>
    /// Writes the word array under the name "NodeId" that the deserializing constructor reads back.
    /// </summary>
    public virtual void GetObjectData(FastSerializationInfo info, StreamingContext context)
    {
        SerializationWriter w = SerializationWriter.GetWriter();
        w.Write(myId);

        w.AddToInfo(info, "NodeId");
    }
    #endregion

    /// <summary>
    /// Recomputes the static sizes from Consts.b before any instance is used.
    /// </summary>
    static NodeId() {
        Reset();
    }

    public NodeId() {
    }

    /// <summary>
    /// Takes the next counter value and writes it little-endian into the first 8 of 16 zeroed
    /// bytes. It hashes those bytes with SHA-1 and loads the first 16 bytes of the 20-byte digest.
    /// The resulting sequence of ids depends only on how many were generated before in this
    /// process.
    /// </summary>
    public static NodeId GenerateNodeId() {
        ulong cnt = counter++;

        byte[] siToHash = new byte[16];
        int pos = 0;
        while (pos < siToHash.Length) {
            siToHash[pos] = (byte) (cnt & 0xFF);
            cnt = cnt >> 8;
            ++pos;
        }

        byte[] hash;
        hash = md.ComputeHash(siToHash);

        NodeId nid = new NodeId();

        nid.SetNodeId(hash);

        return nid;
    }

    /// <summary>
    /// Finds the distance going around the ring from this NodeId to the given one.
    /// </summary>
    public NodeId DistanceBetween(NodeId n) {
        // Returns (n - this) mod 2^128, the distance going upward from this to n. min ends up
        // holding the larger value and max the smaller, and the first loop subtracts them, which
        // is the answer when n >= this.
        NodeId d = new NodeId();
        NodeId max = new NodeId();
        NodeId min = n;

        if (GreaterThanOrEqual (min)) {
            max = min;
            min = this;
        } else {
            max = this;
        }

        ulong borrow = 0;
        for (int x = 0; x < M; ++x) {
            d.myId[x] = min.myId[x] - borrow - max.myId[x];
            borrow = (min.myId[x] < borrow || ((min.myId[x] - borrow) < max.myId[x])) ? (ulong)1 : 0;
        }

        if (n.GreaterThanOrEqual(this)) return d;

        // Here this > n: ~this + 1 is 2^128 - this, and adding n gives 2^128 - this + n. Example:
        // this = 5, n = 3 gives 2^128 - 2.
        for (int x = 0; x < M; ++x) {
            d.myId[x] = ulong.MaxValue - min.myId[x];
        }
        d.Inc();

        ulong carry = 0;
        for (int x = 0; x < M; ++x) {
            // The carry is set when d + max + carry exceeds ulong.MaxValue; the second test covers
            // max = MaxValue with a carry in, where the subtraction on the left would wrap.
            ulong t = d.myId[x] + max.myId[x] + carry;
            carry = (ulong.MaxValue - max.myId[x] - carry < d.myId[x] || (max.myId[x] == ulong.MaxValue && carry != 0)) ? (ulong)1 : 0;
            d.myId[x] = t;
        }
        return d;
    }

    /// <summary>
    /// Adds half of the upward distance from this to n to this, mod 2^128. The halving shifts both
    /// words right as one 128-bit value: before word x + 1 is shifted, its low bit goes into bit 63
    /// of word x. Example: this = 2, n = 10 gives distance 8, half 4, midpoint 6.
    /// </summary>
    public NodeId GenerateMidPoint(NodeId n, NodeId me) {
        NodeId distance = DistanceBetween(n);
        int odd = (int)(distance.myId[0] & 0x01);
        for (int x = 0; x < M; ++x) {
            distance.myId[x] = distance.myId[x] >> 1;
            if (x + 1 != M)
                if ((distance.myId[x + 1] & 0x01) == 1)
                    distance.myId[x] = distance.myId[x] ^ (0x01ul << 63);
        }
        distance.Add(this);

        // The midpoint is then moved by one by these rules. An even distance with this < n adds
        // one only when me equals n, and an even one with this >= n subtracts one unless me equals
        // n. An odd distance adds one when this < n and me equals n, or when this >= n and me
        // differs from n. Example: this = 2, n = 10, me = 10 gives 7.
        if (odd == 0) {
            if (LessThan (n)) {
                if (me.Equals(n)) distance.Inc();
            } else {
                if (!me.Equals(n)) distance.Dec();
            }
        } else {
            if (LessThan(n)) {
                if (me.Equals(n)) distance.Inc();
            } else {
                if (!me.Equals(n)) distance.Inc();
            }
        }

        return distance;
    }

    /// <summary>
    /// Adds one modulo 2^128: add is 1 for word 0 only, later words take just the carry, and all
    /// ones wraps to zero.
    /// </summary>
    public void Inc() {
        ulong carry = 0;
        ulong add = 1;
        for (int x = 0; x < M; ++x) {
            ulong n = myId[x] + add + carry;
            carry = (ulong.MaxValue - add - carry < myId[x] || (add == ulong.MaxValue && carry != 0)) ? (ulong)1 : 0;
            myId[x] = n;
            add = 0;
        }
    }

    /// <summary>
    /// Subtracts one modulo 2^128 by borrowing across words; zero wraps to all ones.
    /// </summary>
    public void Dec() {
        NodeId n1 = this;
        NodeId n = new NodeId();
        n.myId[0] = (ulong)1;

        ulong borrow = 0;
        for (int x = 0; x < M; ++x) {
            ulong d = n1.myId[x] - borrow - n.myId[x];
            borrow = (n1.myId[x] < borrow || (n1.myId[x] - borrow) < n.myId[x]) ? (ulong)1 : 0;
            myId[x] = d;
        }
    }

    /// <summary>
    /// Adds n into this modulo 2^128, discarding the final carry.
    /// </summary>
    public void Add(NodeId n) {
        ulong carry = 0;
        for (int x = 0; x < M; ++x) {
            ulong t = myId[x] + n.myId[x] + carry;
            carry = (ulong.MaxValue - n.myId[x] - carry < myId[x] || (n.myId[x] == ulong.MaxValue && carry != 0)) ? (ulong)1 : 0;
            myId[x] = t;
        }
    }

    /// <summary>
    /// Subtracts n from this in place modulo 2^128, discarding the final borrow.
    /// </summary>
    public void Subtract(NodeId n) {
        NodeId n1 = this;
        NodeId n2 = n;

        ulong borrow = 0;
        for (int x = 0; x < M; ++x) {
            ulong d = n1.myId[x] - borrow - n2.myId[x];
            borrow = (n1.myId[x] < borrow || (n1.myId[x] - borrow) < n2.myId[x]) ? (ulong)1 : 0;
            myId[x] = d;
        }
    }

    private static void Reset() {
        b = Consts.b;
        length = 128;
        M = length / 64;
        mask = (1u << b) - 1;
    }

    /// <summary>
    /// Copies the words into a fresh array, so changes to the copy don't reach this id, unlike
    /// SetNodeId(NodeId).
    /// </summary>
    public NodeId Duplicate() {
        NodeId n = new NodeId();
        for (int x = 0; x < M; ++x)
            n.myId[x] = myId[x];
        return n;
    }

    /// <summary>
    /// Clears the b bits of one digit by XOR-ing the current digit back into its place. msb counts
    /// words down from the top, and index is how many bits from the top of that word the digit
    /// ends. For b = 4, level 0 gives msb 0, index 4 (top nibble of myId[1]), and level 16 gives
    /// msb 1, index 4 (top nibble of myId[0]).
    /// </summary>
    private void BlankDomain(int level) {
        ulong value = (ulong)GetDomainAtLevel(level) & mask;
        int msb = (((level + 1) * b - 1) >> 6);
        int index = (((level + 1) * b - 1) % 64) + 1;
        // index < b means the digit straddles two words: its high bits go to the bottom of the
        // higher word and its low bits to the top of the lower one. This happens only when b
        // doesn't divide 64, e.g. b = 3, level 21.
        if (index < b && index > 0) {
            myId[M - 1 - msb] ^= value << (64 - index);
            myId[M - msb] ^= value >> (index);
        } else {
            myId[M - 1 - msb] ^= value << (64 - index);
        }
    }

    /// <summary>
    /// Swaps so n2 holds the larger value and max the smaller, with IsRight recording whether this
    /// was the smaller. d1 is their difference and d2 = ~larger + smaller, one less than the gap
    /// the other way round. The result is true when this &lt; n2 and d1 &lt; d2, or this &gt;= n2
    /// and d1 &gt; d2; equal ids give false. Example: this = 1, n2 = 3 gives d1 = 2, d2 = 2^128 -
    /// 3, so true.
    /// </summary>
    public bool IsCloserRight(NodeId n2) {
        NodeId d2 = new NodeId();
        NodeId d1 = new NodeId();
        NodeId max = new NodeId();
        bool IsRight = true;

        if (GreaterThanOrEqual(n2)) {
            max = n2;
            n2 = this;
            IsRight = false;
        } else max = this;

        ulong borrow = 0;
        for (int x = 0; x < M; ++x) {
            d1.myId[x] = n2.myId[x] - borrow - max.myId[x];
            borrow = (n2.myId[x] < borrow || (n2.myId[x] - borrow) < max.myId[x]) ? (ulong)1 : 0;
        }

        for (int x = 0; x < M; ++x)
            d2.myId[x] = ulong.MaxValue - n2.myId[x];
        ulong carry = 0;
        for (int i = 0; i < M; i++) {
            ulong temp = d2.myId[i] + max.myId[i] + carry;
            carry = (ulong.MaxValue - max.myId[i] - carry < d2.myId[i] || (max.myId[i] == ulong.MaxValue && carry != 0)) ? (ulong)1 : 0;
            d2.myId[i] = temp;
        }
        return (d1 < d2 && IsRight) || (d1 > d2 && !IsRight);
    }

    /// <summary>
    /// Replaces the digit with the low b bits of v at the position BlankDomain and GetDomainAtLevel
    /// use; the old digit is cleared first because the new one is OR-ed in.
    /// </summary>
    public void SetDomainAtLevel(int level, int v) {
        BlankDomain(level);

        ulong value = (ulong)v & mask;
        int msb = (((level + 1) * b - 1) >> 6);
        int index = (((level + 1) * b - 1) % 64) + 1;
        if (index < b && index > 0) {
            myId[M - 1 - msb] |= value << (64 - index);
            myId[M - msb] |= value >> (index);
        } else {
            myId[M - 1 - msb] |= value << (64 - index);
        }
    }

	/// <summary>
	/// Most significant 64-bit word.
	/// </summary>
	internal ulong GetMSBNodeId {
		get {
			return myId[M-1];
		}
	}

	/// <summary>
	/// Builds a new id whose digit at level x - offset is this id's digit at level x. Because level
	/// 0 is the most significant digit, a positive offset moves digits toward the top, and digits
	/// pushed past either end are dropped. Vacated levels stay zero. Example: offset 1 moves level
	/// 1 to level 0 and discards level 0.
	/// </summary>
	public NodeId Shift(int offset) {
		NodeId n = new NodeId();
		int levels = length / b;
		offset = -offset;
		for (int x= 0; x < levels; x++) {
			int nlvl = x + offset;
			if (nlvl >= 0 && nlvl < levels) {
				n.SetDomainAtLevel(nlvl, this.GetDomainAtLevel(x));
			}
		}
		return n;
	}

    /// <summary>
    /// For hashtable/dictionary/set compliance
    /// </summary>
    public override int GetHashCode() {
        // XORs the low and high 32 bits of each word, so ids that are Equal get equal hashes.
        int hash = 0;
        for (int i = 0; i < M; ++i)
            hash ^= (int)myId[i] ^ (int)(myId[i] >> 32);
        return hash;
    }

    /// <summary>
    /// For hashtable/dictionary/set compliance
    /// </summary>
    public override bool Equals(Object obj) {
        if (ReferenceEquals(obj, null))
            return false;

        if (!(obj is NodeId)) {
            return false;
        }

        return Equals((NodeId)obj);
    }

    /// <summary>
    /// Compares word by word; a null argument is unequal.
    /// </summary>
    public bool Equals(NodeId n) {
        if (ReferenceEquals(n, null))
            return false;

        for (int i = 0; i < M; i++) {
            if (myId[i] != n.myId[i]) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The four comparisons scan from the most significant word down and decide on the first word
    /// that differs; the OrEqual forms return true for equal ids, the strict ones false.
    /// </summary>
    public bool GreaterThanOrEqual(NodeId compare) {
        for (int i = M - 1; i >= 0; i--) {
            if (myId[i] != compare.myId[i]) {
                return myId[i] > compare.myId[i];
            }
        }
        return true;
    }

    public bool LessThanOrEqual(NodeId compare) {
        for (int i = M - 1; i >= 0; i--) {
            if (myId[i] != compare.myId[i]) {
                return myId[i] < compare.myId[i];
            }
        }
        return true;
    }

    public bool GreaterThan(NodeId compare) {
        for (int i = M - 1; i >= 0; i--) {
            if (myId[i] != compare.myId[i]) {
                return myId[i] > compare.myId[i];
            }
        }
        return false;
    }

    public bool LessThan(NodeId compare) {
        for (int i = M - 1; i >= 0; i--) {
            if (myId[i] != compare.myId[i]) {
                return myId[i] < compare.myId[i];
            }
        }
        return false;
    }

    public static bool operator <(NodeId a, NodeId b) {
        return a.LessThan(b);
    }
    public static bool operator >(NodeId a, NodeId b) {
        return a.GreaterThan(b);
    }

    /// <summary>
    /// Two nulls are equal; a null and a non-null are unequal in either order, since Equals rejects
    /// a null argument.
    /// </summary>
    public static bool operator ==(NodeId o1, NodeId o2) {
        if (ReferenceEquals(o1, null)) {
            if (ReferenceEquals(o2, null)) return true;
            return false;
        }
        return o1.Equals(o2);
    }

    public static bool operator !=(NodeId o1, NodeId o2) {
        return !(o1 == o2);
    }

    /// <summary> Compares this Object with the specified Object for order.  Returns a
    /// negative integer, zero, or a positive integer as this Object is less
    /// than, equal to, or greater than the specified Object.
    /// </summary>
    /// <param name="compare">the Object to be compared.
    /// </param>
    /// <returns>  a negative integer, zero, or a positive integer as this Object
    /// is less than, equal to, or greater than the specified Object.
    ///
    /// </returns>
    public int CompareTo(System.Object compare) {
        // The argument is cast to NodeId, so any other type throws InvalidCastException.
        if (Equals((NodeId)compare))
            return 0;
        if (LessThanOrEqual((NodeId)compare))
            return - 1;
        return 1;
    }

    /// <summary>
    /// Tests membership in the ring interval from left to right, both ends included. When left &gt;
    /// right the interval wraps past the top, so this need only be at least left or at most right.
    /// With small values, left = 250 and right = 10 contain both 255 and 5. Equal ends match only
    /// that one id.
    /// </summary>
    public bool IsBetween(NodeId left, NodeId right) {
        if (left.Equals(right)) {
            if (this.Equals(left))
                return true;
            return false;
        }

        if (left.LessThanOrEqual(right)) {
            if (left.LessThanOrEqual(this) && this.LessThanOrEqual(right))
                return true;
            return false;
        } else {
            // wraps around
            if (left.LessThanOrEqual(this) || right.GreaterThanOrEqual(this))
                return true;
            return false;
        }
    }

    /// <summary>
    /// Returns the shorter of the two ways round the ring: d1 is the plain difference and d2 =
    /// ~larger + 1 + smaller = 2^128 - d1. On a tie d2 is returned, with the same value. Example: 3
    /// and 2^128 - 2 give d1 = 2^128 - 5 and d2 = 5, so 5.
    /// </summary>
    public NodeId Distance(NodeId n2) {
        NodeId d1 = new NodeId();
        NodeId d2 = new NodeId();
        NodeId max = new NodeId();
        if (GreaterThanOrEqual(n2)) {
            max = n2;
            n2 = this;
        } else max = this;

        ulong borrow = 0;
        for (int x = 0; x < M; ++x) {
            d1.myId[x] = n2.myId[x] - borrow - max.myId[x];
            borrow = (n2.myId[x] < borrow || (n2.myId[x] - borrow) < max.myId[x]) ? (ulong)1 : 0;
        }

        for (int x = 0; x < M; ++x)
            d2.myId[x] = ulong.MaxValue - n2.myId[x];
        d2.Inc();
        ulong carry = 0;
        for (int i = 0; i < M; i++) {
            ulong temp = d2.myId[i] + max.myId[i] + carry;
            carry = (ulong.MaxValue - max.myId[i] - carry < d2.myId[i] || (max.myId[i] == ulong.MaxValue && carry != 0)) ? (ulong)1 : 0;
            d2.myId[i] = temp;
        }
        return d1 < d2 ? d1 : d2;
    }

    /// <summary>
    /// ORs the bytes into the words with the most significant byte first in each word. Bytes 0–7
    /// fill myId[0], bytes 8–15 fill myId[1], and extra bytes are ignored. Because of the OR, the
    /// id must be zero beforehand to hold exactly these bytes.
    /// </summary>
    public void SetNodeId(byte[] n) {
        int bInd = 0;
        int mInd = 0;
        while (bInd < n.Length && mInd < M) {
            myId[mInd] |= n[bInd];
            if (bInd % 8 == 7)
                ++mInd;
            else
                myId[mInd] = myId[mInd] << 8;
            ++bInd;
        }
    }

    /// <summary>
    /// Shares nid's array instead of copying it, so later in-place changes such as Inc, Add or
    /// SetDomainAtLevel through either id show in both.
    /// </summary>
    public void SetNodeId(NodeId nid) {
        if (nid.myId.Length != M)
            throw new Exception("Array length does not equal M");
        myId = nid.myId;
    }

    /// <summary>
    /// Returns one digit, level 0 being the most significant b bits. For a straddling digit, the
    /// lower word is shifted down by b - index and the higher word's bottom bits are placed above
    /// it. That puts the whole digit in the top b bits before the final shift and mask. Example: b
    /// = 3, level 21 takes two bits from the top of myId[0] and one from the bottom of myId[1].
    /// </summary>
    public int GetDomainAtLevel(int level) {
        level ++;
        int msb = (((level * b - 1)) >> 6);
        int index = ((level * b - 1) % 64) + 1;
        ulong value = myId[M - 1 - msb];

        if (index < b && index > 0) {
            value = value >> (b - index) | ((myId[M - msb] << (64 - (b - index))));
            index = b;
        }
        return (int)((value >> (64 - index)) & mask);
    }

    /// <summary>
    /// Returns the first level whose digits differ, or length / b + 1 (33 for b = 4) when every
    /// digit matches.
    /// </summary>
    public int FindCommonPrefix(NodeId n) {
        for (int i = 0; i < length / b; ++i)
            if (n.GetDomainAtLevel(i) != GetDomainAtLevel(i))
                return i;
        return length / b + 1;
    }

    /// <summary>
    /// With b = 4 prints 32 uppercase hex digits, top word first, a form the string constructor
    /// reads back. Otherwise it joins each digit's decimal value from level 0 with no separators.
    /// </summary>
    public override String ToString() {
        String returnValue = "";
        if (Consts.b == 4) {
            for (int i = M - 1; i >= 0; --i)
                returnValue += String.Format ("{0:X16}", myId[i]);
        } else {
            for (int i = 0; i < length / b; i++)
                returnValue += GetDomainAtLevel(i);
        }
        return returnValue;
    }

    /// <summary>
    /// Writes the words top first, each little-endian as BinaryWriter does, giving ByteLength (16)
    /// bytes. ReadFromByteArr reads this layout, while SetNodeId(byte[]) expects a different one.
    /// </summary>
    public byte[] ToByteArray() {
        MemoryStream stream = new MemoryStream(length / 8);
        BinaryWriter writer = new BinaryWriter (stream);

        for (int i = M - 1; i >= 0; i--) {
            writer.Write(myId[i]);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Reads byteArr.Length / 8 words into myId from index len - 1 down to 0, matching ToByteArray;
    /// 16 bytes fill both words, 8 fill only myId[0].
    /// </summary>
    public void ReadFromByteArr(byte[] byteArr) {
        MemoryStream stream = new MemoryStream (byteArr);
        BinaryReader reader = new BinaryReader (stream);
        stream.Seek(0, SeekOrigin.Begin);

        int len = byteArr.Length/8;
        for (int i = len - 1; i >= 0; i--) {
            myId[i] = reader.ReadUInt64();
        }
    }

    /// <summary>
    /// Reads characters from the end of s, assigning them to levels from the last (least
    /// significant) upward. For b = 4, "1F" sets level 31 to 15 and level 30 to 1. Leading
    /// characters beyond the number of levels are ignored.
    /// </summary>
    public static NodeId Parse(string s) {
        NodeId n = new NodeId();

        int index = s.Length;
        int level = length / b - 1;
        while (--index >= 0 && level >= 0) {
            int value = 0;
            switch (s[index]) {
                case 'a':
                case 'A':
                    value = 10;
                    break;
                case 'b':
                case 'B':
                    value = 11;
                    break;
                case 'c':
                case 'C':
                    value = 12;
                    break;
                case 'd':
                case 'D':
                    value = 13;
                    break;
                case 'e':
                case 'E':
                    value = 14;
                    break;
                case 'f':
                case 'F':
                    value = 15;
                    break;
                // Digits 0–9 go through int.Parse; any other character is logged and counts as 0.
                // SetDomainAtLevel then keeps only the low b bits.
                default:
                    string strValue = s.Substring(index, 1);
                    try {
                        value = int.Parse(strValue);
                    } catch (Exception e) {
                        log.Error(string.Format("Error Parsing NodeId from string {0} substring was {1}", s, strValue), e);
                    }
                    break;
            }
            n.SetDomainAtLevel(level, value);
            level--;
        }
        // Levels that s doesn't reach are set to zero.
        while (level >= 0) {
            n.SetDomainAtLevel(level, 0);
            level--;
        }
        return n;
    }

    /// <summary>
    /// Parses the first 32 characters as two 16-digit hex words, the first 16 into the top word. A
    /// shorter string or a non-hex character makes it throw.
    /// </summary>
    public NodeId(string s) {
        // Only logs when b isn't 4; parsing goes ahead regardless.
        if (Consts.b != 4 && log.IsWarnEnabled) {
            log.Warn("Parameters.b == 4");
        }
        for (int i = M - 1; i >= 0; --i)
            myId[M - 1 - i] = ulong.Parse(s.Substring(i * 16, 16), System.Globalization.NumberStyles.HexNumber);
    }
    }
}
