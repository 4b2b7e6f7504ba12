using System;

namespace TelvoMex
{
    // Packets cross to the Java plug-in as text: two upper-case hex digits a byte
    public static class JavaController
    {
        public static string ByteArrayToString(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }

        public static byte[] StringToByteArray(string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
