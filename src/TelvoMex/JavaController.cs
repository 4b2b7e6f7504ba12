/*
 * Converts packets to and from hex text for the Java plug-in, two characters for each byte in both
 * directions.
 */
using System;
using System.Text;

namespace TelvoMex
{
    // Packets cross to the Java plug-in as text: two upper-case hex digits a byte
    public static class JavaController
    {
        public static string ByteArrayToString(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                // For example, bytes {0x0A, 0xFF} become "0AFF".
                hex.Append(b.ToString("X2"));
            }
            return hex.ToString();
        }

        public static byte[] StringToByteArray(string hex)
        {
            // An odd trailing character is dropped, and a non-hex pair makes Convert.ToByte throw.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
