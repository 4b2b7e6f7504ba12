/*
 * Implements ITransacter by calling static methods of an Android Java plugin class. Init creates
 * the class handle that every later call uses. Reports cross the boundary as encoded strings
 * converted by JavaController. Open and Close do nothing, and every method returns 0.
 */
using TelvoMex;
using System;
using System.Text.RegularExpressions;
using UnityEngine;
namespace TelvoMex
{
    public class TransacterJava : ITransacter
    {
        private AndroidJavaClass javaClass;
        private const string CLASS_NAME = "com.CylafenMedicine.Telvomex.CylafenPlugin";
        public int Init()
        {
            javaClass = new AndroidJavaClass(CLASS_NAME);
            // Any exception from the plugin's USB setup is swallowed, so Init always reports
            // success.
            try
            {
                javaClass.CallStatic("initUsbDevice");
            }
            catch
            {
            }
            return 0;
        }

        public void Exit()
        {
        }

        public int List(ushort vid, ushort pid, out string[] serials)
        {
            string serialsJoined = javaClass.CallStatic<string>("InitList");

            // An empty reply becomes a single empty serial; otherwise the reply is split on
            // commas. Example: "A,B" gives ["A","B"].
            if (serialsJoined == "")
            {
                serials = new string[1];
                serials[0] = "";
            }
            else
            {
                serials = Regex.Split(serialsJoined, ",");
            }

            return 0;
        }

        public int Open(ushort vid, ushort pid, string serial = "")
        {
            return 0;
        }

        public void Close()
        {
        }

        public int Write(byte[] bytes)
        {
            byte[] send_bytes = new byte[65];
            // Drops byte 0 of the caller's buffer and shifts the next 64 bytes to the front of a
            // 65-byte buffer whose last byte stays zero; the input must be at least 65 bytes long.
            Array.Copy(bytes, 1, send_bytes, 0, 64);
            string encodedString = JavaController.ByteArrayToString(send_bytes);
            javaClass.CallStatic<string>("Write", encodedString);
            return 0;
        }

        public int Read(out byte[] bytes, uint nTimeout)
        {
            // The timeout is passed as text, and the encoded reply is decoded back into bytes.
            string encodedString = javaClass.CallStatic<string>("Read", nTimeout.ToString());
            bytes = JavaController.StringToByteArray(encodedString);

            return 0;
        }
    }
}
