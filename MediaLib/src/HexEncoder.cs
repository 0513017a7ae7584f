///////////////////////////////////////////////////////////////////////
// HexEncoder.cs
// 
// Quick and dirty hex decoder / encoder
///////////////////////////////////////////////////////////////////////

using System.Text;

namespace MediaLib
{
    /// <summary>
    /// Converts between byte arrays and hex text, as used for codec data in XML profiles.
    /// </summary>
    public class HexEncoder
    {
        /// <summary>
        /// Writes the first length bytes as two uppercase hex digits each, so bytes 0x0A and 0xFF
        /// give "0AFF".
        /// </summary>
        public static string ByteArrayToString(byte[] buffer, int length)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                sb.Append(buffer[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The output has one byte per two characters, and any character outside 0-9, A-F and a-f
        /// counts as a zero digit.
        /// </summary>
        public static byte[] StringToByteArray(string str)
        {
            byte[] data = new byte[str.Length / 2];
            char[] cc = str.ToCharArray();
            int k = 0;
            for (int i = 0; i < cc.Length; i++)
            {
                byte b = 0;
                if (cc[i] >= '0' && cc[i] <= '9')
                {
                    b = (byte)(cc[i] - '0');
                }
                else if (cc[i] >= 'A' && cc[i] <= 'F')
                {
                    b = (byte)(cc[i] - 'A' + 0x0A);
                }
                else if (cc[i] >= 'a' && cc[i] <= 'f')
                {
                    b = (byte)(cc[i] - 'a' + 0x0A);
                }

                // An even index stores the high digit, the following odd index shifts it up and
                // adds the low one: "1f" gives 1, then (1 << 4) | 15 = 0x1F, and k advances.
                if (((i) % 2) > 0)
                {
                    data[k] = (byte)((data[k] << 4) | b);
                    k++;
                }
                else
                {
                    data[k] = (byte)(b & 0x0F);
                }
            }
            return data;
        }
    }
}
