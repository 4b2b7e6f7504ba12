using System;
using System.Text;

namespace TelvoMex
{
    // Packets cross to the Java plug-in as text: two upper-case hex digits a byte
    public static class JavaController
    {
        public static string ByteArrayToString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        // An odd trailing digit or a non-hex pair ends the array
        public static byte[] StringToByteArray(string hex)
        {
            if (hex == null)
            {
                return new byte[0];
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.AsSpan(2 * i, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                {
                    Array.Resize(ref bytes, i);
                    break;
                }
            }
            return bytes;
        }
    }
}
