/*
 * Talks to devices through a byte-oriented request and reply protocol over two transports that
 * share the same request and reply buffers. The blocking path builds a request in _abWrite with
 * its length in _cntWrite. Transact then opens the ITransacter link, sends the request in 64-byte
 * packets with a 7-byte header, gathers the reply payload into _abRead and closes the link, after
 * which the calling method decodes little-endian fields from _abRead. The Bluetooth LE path fills
 * the same buffers in the BT methods and starts TransactCoroutine, which writes through
 * BluetoothLEHardwareInterface and waits for the notification callback registered by SubscribeChar
 * to hand over the reply. CompletedTransact then decodes that reply by command byte, reports it to
 * CoreDesktop.self and calls CheckQueue. Because _abWrite, _abRead and the Bluetooth flags exist
 * once per component, only one transaction may be in flight at a time.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Threading; 
using TelvoMex;
using System.Text;

namespace TelvoMex
{
    /// <summary>
    /// Unity component holding the protocol encoders and decoders; every public request method
    /// overwrites _abWrite, so a call must not start while another transaction using the shared
    /// buffers is still running.
    /// </summary>
    public class TelvoMexMobile : MonoBehaviour, ITelvoMex
    {

        public Result resBuffer;
        /// <summary>
        /// Counts Bluetooth transactions that failed during the write-and-wait step; it is only
        /// incremented and logged.
        /// </summary>
        int counterWrite = 0;
        int counterRead1 = 0;
        int counterRead2 = 0;

        /// <summary>
        /// Vendor and product identifiers handed to ITransacter.List and ITransacter.Open to choose
        /// which devices are listed and opened.
        /// </summary>
        private readonly UInt16 vid = 0x1209;
        private readonly UInt16 pid = 0xB151;


        // Обращение к нижележащему слою
        private ITransacter _transacter;
        /// <summary>
        /// Replacing the transacter calls Exit on the old one before Init on the new one, so only
        /// one is initialised at a time; assigning null only shuts down the current one.
        /// GetClusters and Transact call through _transacter without a null check, so it must be
        /// set before either is used.
        /// </summary>
        public ITransacter Transacter
        {
            get { return _transacter; }
            set
            {
                if (_transacter != null)
                    _transacter.Exit();
                _transacter = value;
                if (value != null)
                    _transacter.Init();
            }
        }

        /// <summary>
        /// Bluetooth reply wait: the loop polls every repeatTime seconds and gives up once its
        /// counter passes repeatCounter; with 8 and 0.04 s the check trips on the tenth poll, so a
        /// missing reply becomes an error after about 0.4 s.
        /// </summary>
        int repeatCounter = 8;
        float repeatTime = 0.04f;


        // Код endpoint-а. Резервируется размер в 64 байта.
        // .net чтение в не Variant типах разворачивает байты в обратном порядке.
        // На отправку это надо учитывать

        byte[] _abWrite = new byte[64 + 1];         // Буфер для записи (нулевой будет всегда 0)
        /// <summary>
        /// Reply payload as reassembled by Transact or TransactCoroutine: index 0 holds the echoed
        /// command byte and the fields follow it. Its length is also the bound used by FitCount, so
        /// decoded counts never index past it.
        /// </summary>
        byte[] _abRead  = new byte[65535];          // Буфер для чтения.
        /// <summary>
        /// Must not exceed the 65 bytes of _abWrite; requests with a data block copy it after a 5-
        /// or 6-byte header, so WriteAssay takes at most 60 data bytes and WriteNvm and the
        /// Bluetooth NVM writers at most 59, beyond which Array.Copy throws.
        /// </summary>
        int _cntWrite;                              // Количество байт для записи
        /// <summary>
        /// Total reply payload length announced in the first reply packet header; Transact keeps
        /// reading continuation packets until this many bytes are covered.
        /// </summary>
        int _cntRead;                               // Количество прочитанных байт

        /// <summary>
        /// First byte of every request; the reply's first payload byte must echo it or the
        /// transaction is rejected. Several methods share GET_PD_DATA, GET_ERRORS or SET_TEST_STATE
        /// and are told apart by a subtype byte at index 1.
        /// </summary>
        enum COMMAND : byte
        {
            GET_DEVICE_INFO     = 0x02,             // Device Info
            ENUMERATE           = 0x35,             // Enumerate
            GET_DEVICE_STATUS   = 0x03,             // Device Status
            GET_PD_DATA         = 0x04,             // Get assay point data from the assay buffer
            SET_TEST_STATE      = 0x05,             // Set test routine state
            GET_ASSAY_INFO      = 0x37,             // Read a file from the assay area
            WRITE_ASSAY         = 0x38,             // Write a file to the assay area
            SET_ASSAY_STATUS    = 0x39,             // Set the assay status 
            GET_INCLINATION     = 0x3A,             // Get Inclination data
            GET_NVM_DATA        = 0x40,             // Read NVM data
            SET_NVM_DATA        = 0x41,             // Write NVM data
            GET_ERRORS          = 0x45,             // Get errors
            SET_DISPLAYED_DATA  = 0x46,             // Set data value to be displayed (limited set) 
            GET_POWER_INFO      = 0x49,             // Get power information
            GET_HEATER_DATA     = 0x07,             // Get real-time data from heater channel n.
            GET_HEATER_PARAM    = 0x08,             // Get PID parameters of the heater control loop n.
            SET_HEATER_PARAM    = 0x09,             // Set PID parameters of the heater control loop n.
            HEAT_CONTROL        = 0x10,             // Provide manual control over the heater's operation. 
            GET_RAW_DETECTOR_DATA = 0x22,           // Not relevant for TelvoMex.
            DETECTOR_CONTROL      = 0x34,           // Not relevant for TelvoMex.
            ERROR_RESET         = 0x78,             // Reset all error flags
            CONFIRM             = 0x42              // Confirm action
        }

        /// <summary>
        /// Error codes found at byte 7 of a reply packet whose status byte has bit 0x80 set; only
        /// CLUSTER_CHANGED gets its own result value, the others pass on the byte at reply index 9.
        /// </summary>
        enum ERROR : byte
        {
            COMMAND_SPECIFIC    = 0xA0,
            INVALID_HEADER      = 0xC0,
            INVALID_PACKET_SEQUENCE = 0xC1,
            WRONG_CRYPT_SIZE    = 0xD1,
            CRYPT_CRC           = 0xD0,
            UNKNOWN_COMMAND     = 0x05,
            WRONG_ADDRESS       = 0x0A,
            CLUSTER_CHANGED     = 0x0B
        }

        // **********************************************************************
        // Методы Подключения к устройству
        // ********************************************************************** 
        // Получение адресов устройств на шине
        public int GetClusters(out string[] serials)
        {
            // Returns whatever ITransacter.List returns and lets it fill serials; those strings
            // are the values later given as SAddress.sSerial to Open.
            return _transacter.List(vid, pid, out serials);
        }

        /// <summary>
        /// Sends a one-byte request and on success decodes a fixed layout from reply indices 1 to
        /// 33; on failure di stays a default structure.
        /// </summary>
        public Result GetDeviceInfo(SAddress adr, out SDeviceInfo di)
        {
            di = new SDeviceInfo();

            // Clearing first keeps bytes of the previous request out of this one; every request
            // builder starts the same way, since unused parameter bytes are expected to be zero.
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.GET_DEVICE_INFO;
            _cntWrite = 1;

            // Transact returns 0 for an accepted reply, 1 or 11 for link and protocol failures, or
            // a device error byte; the byte cast keeps that value for comparison with
            // Result.Success.
            byte uRes = (byte)Transact(adr);

            if (uRes == (byte)Result.Success)
            {
                // Multi-byte fields are little-endian: reply bytes 0x34 then 0x12 give 0x1234.
                di.nProtocolVersion = (UInt16)(_abRead[1] | (_abRead[2] << 8));
                di.nHardwareVersion = (UInt16)(_abRead[3] | (_abRead[4] << 8));
                di.nFirmwareVersion = (UInt16)(_abRead[5] | (_abRead[6] << 8));
                di.nProductionMonth = _abRead[7];
                di.nProductionYear  = _abRead[8];
                // The serial is the one big-endian field: index 9 is the most significant byte, so
                // bytes 00 00 00 00 00 00 01 02 give 0x0102 = 258.
                di.nSerial = (((UInt64)_abRead[9] << 56)   |
                             ((UInt64)_abRead[10] << 48) |
                             ((UInt64)_abRead[11] << 40) |
                             ((UInt64)_abRead[12] << 32) |
                             ((UInt64)_abRead[13] << 24) |
                             ((UInt64)_abRead[14] << 16) |
                             ((UInt64)_abRead[15] << 8)  |
                                      _abRead[16]);
                di.nRevision = (UInt32)(_abRead[17] | (_abRead[18] << 8) | (_abRead[19] << 16) | (_abRead[20] << 24));
                di.nCommandMaxSize = (UInt16)(_abRead[21] | (_abRead[22] << 8));
                di.nCntDetChannels = _abRead[23];
                di.nCntHeatChannels = _abRead[24];
                di.nFirmwareRevisionFlag = _abRead[25];
                // Setting Length to 9 fills nine '\0' characters; eight reply bytes overwrite
                // positions 0 to 7, so the string keeps a '\0' at position 8. Each byte becomes
                // the char with the same code, with no text decoding.
                StringBuilder sb = new StringBuilder();
                sb.Length = 9;
                sb[0] = (char)_abRead[26];
                sb[1] = (char)_abRead[27];
                sb[2] = (char)_abRead[28];
                sb[3] = (char)_abRead[29];
                sb[4] = (char)_abRead[30];
                sb[5] = (char)_abRead[31];
                sb[6] = (char)_abRead[32];
                sb[7] = (char)_abRead[33];
                di.szMfgSerial = sb.ToString();
            }
            return (Result)uRes;
        }

        /// <summary>
        /// Lists the devices a cluster reports; its timeout of 2000 equals the value Transact
        /// substitutes for 0.
        /// </summary>
        public Result Enumerate(SAddress adr, out SDevice[] records, out int cntDevices)
        {

            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.ENUMERATE;
            _cntWrite = 1;

            Result result = (Result)Transact(adr, 2000);

            if (result == Result.Success)
            {
                // Reply layout is [command][count] followed by count records of one address byte
                // and an eight-byte big-endian serial, nine bytes each; with count 2 the records
                // start at indices 2 and 11 and end at 19. The count is one byte, so even the
                // largest reply ends well inside _abRead and no FitCount cap is needed.
                cntDevices = _abRead[1];
                records = new SDevice[cntDevices];
                int offset = 1+1;          // Command + cnt of devices
                for(int i = 0; i < cntDevices; i++)
                {
                    records[i].nAddress = _abRead[offset++];
                    records[i].nSerial = (((UInt64)_abRead[offset]   << 56) |
                                          ((UInt64)_abRead[offset+1] << 48) |
                                          ((UInt64)_abRead[offset+2] << 40) |
                                          ((UInt64)_abRead[offset+3] << 32) |
                                          ((UInt64)_abRead[offset+4] << 24) |
                                          ((UInt64)_abRead[offset+5] << 16) |
                                          ((UInt64)_abRead[offset+6] << 8)  |
                                                   _abRead[offset+7]);
                    offset += 8;
                }
            }
            else
            {
                // Failures give an empty array rather than null, so callers can iterate without
                // checks.
                cntDevices = 0;
                records = new SDevice[0];
            }

            return result;
        }

        // **********************************************************************
        // Методы состояния устройства
        // **********************************************************************

        // PointCounter
        public GP_Result SetPointCounter(SAddress adr, int row, int counter)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.GET_PD_DATA;
            _abWrite[1] = 3;                                    // Subtype
            _abWrite[2] = (byte)row;
            _abWrite[3] = (byte)counter;
            _abWrite[4] = (byte)(counter >> 8);
            _abWrite[5] = 0;
            _abWrite[6] = 0;
            _cntWrite = 7;

            return (GP_Result)Transact(adr);

        }

        // Получение состояния устройства
        public Result GetDeviceStatus(SAddress adr, out SDeviceStatus ds)
        {

            Array.Clear(_abWrite, 0, _abWrite.Length);
            ds = new SDeviceStatus();
            _abWrite[0] = (byte)COMMAND.GET_DEVICE_STATUS;
            _cntWrite = 1;

            Result r = (Result)Transact(adr);

            if (r == Result.Success)
            {
                // Status and assay state are cast straight from bytes without checking that they
                // name defined enum members; the 16-bit fields that follow are little-endian from
                // index 3 to 17.
                ds.status = (DeviceStatus)_abRead[1];
                ds.assayStatus = (AssayStatus)_abRead[2];
                ds.uSecFromStart = (UInt16)(_abRead[3] | (_abRead[4] << 8));
                ds.uPercentComplete = (UInt16)(_abRead[5] | (_abRead[6] << 8));
                ds.uTemp = (UInt16)(_abRead[7] | (_abRead[8] << 8));
                ds.uCntPoints = (UInt16)(_abRead[9] | (_abRead[10] << 8));
                ds.Flags = (Flag)(_abRead[11] | (_abRead[12] << 8));
                ds.uPercentBatteryCharge = _abRead[13];
                ds.uLastError = (UInt16)(_abRead[14] | (_abRead[15] << 8));
                ds.uCntErrors = (UInt16)(_abRead[16] | (_abRead[17] << 8));
            }
            else
            {
                // A failure is only logged; ds stays a default structure and the result code is
                // still returned.
                Debug.Log($":::Getdevicestatus FAILED + {r}");
            }

            return r;
        }
        // **********************************************************************
        // Методы получения или установки данных
        // **********************************************************************

        // GetPointsDate
        public GP_Result GetPoints(SAddress adr, int row, int from, int cnt, out UInt16[,] points, out int cntPoints)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.GET_PD_DATA;
            _abWrite[1] = 1;                                    // Subtype
            _abWrite[2] = (byte)row;
            _abWrite[3] = (byte)from;
            _abWrite[4] = (byte)(from >> 8);
            _abWrite[5] = (byte)cnt;
            _abWrite[6] = (byte)(cnt >> 8);
            _cntWrite = 7;

            byte uRes = (byte)Transact(adr);

            if (uRes == 0)
            {
                int offset = 1 + 1 + 1;                         // Command + subtype + channel number
                // The reply count sits at indices 3 and 4; the offset then passes it and two more
                // bytes, so point data starts at index 7. FitCount caps the count at (65535 - 7) /
                // 8 = 8191 points so the copy stays inside _abRead.
                cntPoints = _abRead[3] | (_abRead[4] << 8);
                offset += 2;
                offset++;
                offset++;
                cntPoints = FitCount(cntPoints, offset, 4 * 2);
                points = new UInt16[cntPoints, 4];
                // BlockCopy copies raw bytes row by row into the [count, 4] array, each UInt16
                // taking its two bytes in host byte order; a count of 10 copies 80 bytes from
                // index 7 into points[0,0] through points[9,3].
                Buffer.BlockCopy(_abRead, offset, points, 0, (cntPoints * 4) * 2);

                return (GP_Result)uRes;
            }
            else
            {
                // On failure both outputs are empty and the device's result byte is returned
                // unchanged.
                points = new UInt16[0, 0];
                cntPoints = 0;

                return (GP_Result)uRes;
            }
        }

        /// <summary>
        /// Subtype 2 sends only a row and a 16-bit count, with zeros where subtype 1 carries its
        /// start index; the reply is decoded exactly as in GetPoints.
        /// </summary>
        public GP_Result GetPointsRemains(SAddress adr, int row, int cnt, out UInt16[,] points, out int cntPoints)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.GET_PD_DATA;
            _abWrite[1] = 2;                                    // Subtype
            _abWrite[2] = (byte)row;                            // ChannelNumber
            _abWrite[3] = (byte)cnt;
            _abWrite[4] = (byte)(cnt >> 8);
            _abWrite[5] = 0;
            _abWrite[6] = 0;
            _cntWrite = 7;

            byte uRes = (byte)Transact(adr);

            if (uRes == 0)
            {
                int offset = 1 + 1 + 1;                         // Command + subtype
                // As in GetPoints, the count is at indices 3 and 4 and data begins at index 7,
                // past the channel byte and the two bytes after the count.
                cntPoints = _abRead[3] | (_abRead[4] << 8);
                offset += 2;
                offset++;
                offset++;
                cntPoints = FitCount(cntPoints, offset, 4 * 2);
                points = new UInt16[cntPoints, 4];
                Buffer.BlockCopy(_abRead, offset, points, 0, (cntPoints * 4) * 2);

                return (GP_Result)uRes;
            }
            else
            {
                points = new UInt16[0, 0];
                cntPoints = 0;

                return (GP_Result)uRes;
            }
        }

        // GetAssayInfo
        public GAI_Result GetAssayInfo(SAddress adr, int from, int cnt, out byte[] bytesOut, out int cntReaded)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);

            int offset = 0;
            _abWrite[offset++] = (byte)COMMAND.GET_ASSAY_INFO;
            _abWrite[offset++] = (byte)from;
            _abWrite[offset++] = (byte)(from >> 8);
            _abWrite[offset++] = (byte)cnt;
            _abWrite[offset++] = (byte)(cnt >> 8);

            _cntWrite = 5;

            byte uRes = (byte)Transact(adr);

            if (uRes == 0)
            {
                cntReaded = _abRead[1] | (_abRead[2] << 8);
                cntReaded = FitCount(cntReaded, 3, 1);
                bytesOut = new byte[cntReaded];
                Array.Copy(_abRead, 3, bytesOut, 0, cntReaded);

                return (GAI_Result)uRes;
            }
            else
            {
                bytesOut = new byte[0];
                cntReaded = 0;

                return (GAI_Result)uRes;
            }
        }

        /// <summary>
        /// Reads 27 bytes from offset 28 of the assay area and splits them into two NUL-padded
        /// ASCII fields: the first 4 characters form sResult and the next 20 form sSampleId.
        /// </summary>
        public GAI_Result GetAssayInfo(SAddress adr, out string sResult, out string sSampleId)
        {
            int from = 28;
            int cnt = 27;
            int cntReaded = 0;
            byte[] bytes;
            GAI_Result uRes = GetAssayInfo(adr, from, cnt, out bytes, out cntReaded);

            if (uRes == GAI_Result.Success)
            {
                // Padding to 24 bytes guarantees that both substrings exist when the device
                // returns fewer bytes; the added bytes are zeros and are trimmed away.
                if (bytes.Length < 4 + 20)
                    Array.Resize(ref bytes, 4 + 20);
                // Encoding.ASCII turns bytes above 0x7F into '?'. Only trailing '\0' characters
                // are trimmed, so bytes "AB\0\0" give sResult "AB", while a '\0' in the middle
                // stays.
                char[]  chars = Encoding.ASCII.GetString(bytes).ToCharArray();
                int pos = 0;
                sResult = (new string(chars, pos, 5 - 1)).TrimEnd('\0');
                pos += 4;
                sSampleId = (new string(chars, pos, 21-1)).TrimEnd('\0');
                pos += 20;
            }
            else
            {
                // On failure both strings are empty rather than null.
                sResult = "";
                sSampleId = "";
            }

            return uRes;
        }

        // WriteAssay
        public WA_Result WriteAssay(SAddress adr, int from, int cnt, byte[] bytes, out int cntWritted)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);

            int offset = 0;
            _abWrite[offset++] = (byte)COMMAND.WRITE_ASSAY;
            _abWrite[offset++] = (byte)from;
            _abWrite[offset++] = (byte)(from >> 8);
            _abWrite[offset++] = (byte)cnt;
            _abWrite[offset++] = (byte)(cnt >> 8);
            Array.Copy(bytes, 0, _abWrite, offset, cnt);
            _cntWrite = 5 + cnt;

            byte uRes = (byte)Transact(adr);

            if (uRes == 0)
            {
                cntWritted = _abRead[1] | (_abRead[2] << 8);

                return (WA_Result)uRes;
            }
            else
            {
                cntWritted = 0;

                return (WA_Result)uRes;
            }
        }

        /// <summary>
        /// Sends two writes taken from the serialized SAssayInfo: bytes 27 to 31 go to assay offset
        /// 27 and bytes 32 to 51 to offset 32, so Serialize must return at least 52 bytes. Both
        /// writes are always sent; the first failure, if any, becomes the result.
        /// </summary>
        public WA_Result WriteAssay(SAddress adr, SAssayInfo ai)
        {
            byte[]  buf = ai.Serialize();
            // Займемся сэмплами....
            int size = 5;
            byte[] bytes = new byte[size];
            Array.Copy(buf, 27, bytes, 0, size);
            int iCntWritted = 0;
            // The accepted-byte counts returned into iCntWritted are not examined; only the result
            // codes decide the outcome.
            WA_Result uRes = WriteAssay(adr, 27, size, bytes, out iCntWritted); 

            // Теперь SampleID
            size = 20;
            bytes = new byte[size];
            Array.Copy(buf, 32, bytes, 0, size);
            iCntWritted = 0;
            WA_Result uRes2 = WriteAssay(adr, 32, size, bytes, out iCntWritted);

            if (uRes != WA_Result.Success) return uRes;
            if (uRes2 != WA_Result.Success) return uRes2;

            return uRes;
        }

        // SetAssayStatus
        public SAS_Result SetAssayStatus(SAddress adr, AssayStatus stat)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.SET_ASSAY_STATUS;
            _abWrite[1] = (byte)stat;
            _cntWrite = 2;

            return (SAS_Result)Transact(adr);
        }

        // GetInclination
        public Result GetInclination(SAddress adr, out SInclination incl)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);

            incl = new SInclination();
            _abWrite[0] = (byte)COMMAND.GET_INCLINATION;
            _cntWrite = 1;

            byte uRes = (byte)Transact(adr);

            if (uRes == 0)
            {
                incl.Alpha = (short)(_abRead[1] | (_abRead[2] << 8));
                incl.Beta = (short)(_abRead[3] | (_abRead[4] << 8));
                incl.AccelX = _abRead[5] | (_abRead[6]  << 8) | (_abRead[7]  << 16) | (_abRead[8]  << 24);
                incl.AccelY = _abRead[9] | (_abRead[10] << 8) | (_abRead[11] << 16) | (_abRead[12] << 24);
                incl.AccelZ = _abRead[13]| (_abRead[14] << 8) | (_abRead[15] << 16) | (_abRead[16] << 24);
            }

            return (Result)uRes;

        }
        // **********************************************************************
        // Методы конфигурации устройства
        // **********************************************************************

        // Методы тестирования
        // **********************
        // InitTest
        public S_Result InitTest(SAddress adr, int secTime)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.SET_TEST_STATE;
            _abWrite[1] = 1;                               // Subtype - SET_STATE_GP_START
            _abWrite[2] = (byte)secTime;
            _abWrite[3] = (byte)(secTime >> 8);
            _cntWrite = 4;

            return (S_Result)Transact(adr);
        }

        // StopTest
        public S_Result Stop(SAddress adr)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.SET_TEST_STATE;
            _abWrite[1] = 2;                               // Subtype - SET_STATE_STOP
            _abWrite[2] = 0;
            _abWrite[3] = 0;
            _cntWrite = 4;

            return (S_Result)Transact(adr);

        }


        // ResetErrors
        public E_Result ResetErrors(SAddress adr)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.ERROR_RESET;
            _cntWrite = 1;

            return (E_Result)Transact(adr );
        }

        // SetErrorCounter
        public Result SetErrorCounter(SAddress adr, int counter)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.GET_ERRORS;
            _abWrite[1] = 2;                        // Subtype
            _abWrite[2] = (byte)counter;
            _abWrite[3] = (byte)(counter >> 8);
            _cntWrite = 4;

            return (Result)Transact(adr);
        }

        // GetErrors
        public Result GetErrors(SAddress adr, int cnt, out SError[] errors, out int cntReaded)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.GET_ERRORS;
            _abWrite[1] = 0;                        // Subtype - GET_GP_ERRORS
            _abWrite[2] = (byte)cnt;
            _abWrite[3] = (byte)(cnt >> 8);
            _cntWrite = 4;

            Result r = (Result)Transact(adr);

            if (r == Result.Success)
            {
                cntReaded = _abRead[1] | ( _abRead[2] << 8);
                // FitCount caps the count at (65535 - 3) / 8 = 8191; with 2 records the loop reads
                // indices 3 to 10 and 11 to 18.
                cntReaded = FitCount(cntReaded, 3, 8);
                errors = new SError[cntReaded];
                int offset = 3;
                for (int i = 0; i < cntReaded; i++)
                {
                    errors[i].uTime = (UInt32)(_abRead[offset] | (_abRead[offset + 1] << 8) | (_abRead[offset + 2] << 16) | (_abRead[offset + 3] << 24));
                    offset += 4;
                    errors[i].uErrorCode = (UInt16)(_abRead[offset] | (_abRead[offset + 1] << 8));
                    offset += 2;
                    errors[i].uParams = (UInt16)(_abRead[offset] | (_abRead[offset + 1] << 8));
                    offset += 2;
                }
            }
            else
            {
                errors = new SError[0];
                cntReaded = 0;
            }

            return r;
        }




        // Методы отображения
        // *********************

        // SetDisplayedData
        public SDD_Result SetDisplayedData(SAddress adr, DisplayType dt, byte nPingTime, UInt16 nLineNumber, byte nVolume, byte nDuration)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.SET_DISPLAYED_DATA;
            _abWrite[1] = (byte)dt;

            switch (dt)
            {
                case DisplayType.PingTimeSec:
                    _abWrite[2] = nPingTime;
                    break;
                case DisplayType.LineNumber:
                    _abWrite[2] = (byte)nLineNumber;
                    _abWrite[3] = (byte)(nLineNumber >> 8);
                    break;
                case DisplayType.Sound:
                    _abWrite[2] = nVolume;
                    _abWrite[3] = nDuration;
                    break;
            }
            _cntWrite = 4;

            return (SDD_Result)Transact(adr);
        }

        // Методы питания
        // *****************

        // GetPowerInfo
        public Result GetPowerInfo(SAddress adr, out SPowerInfo pi)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            pi = new SPowerInfo();
            _abWrite[0] = (byte)COMMAND.GET_POWER_INFO;
            _abWrite[1] = 0;                                     // Subtype - GET_PI_BATTERY_INFO
            _cntWrite = 2;

            byte r = (byte)Transact(adr);

            if (r == 0)
            {
                pi.Status = _abRead[2];
                pi.Voltage = (UInt16)( _abRead[3] | (_abRead[4] << 8));
                pi.Current = (short)(_abRead[5] | (_abRead[6] << 8));
                pi.Temp = (short)(_abRead[7] | (_abRead[8] << 8));
                pi.CurrentMah = (UInt16)(_abRead[9] | (_abRead[10] << 8));
                pi.TotalMah = (UInt16)( _abRead[11] | (_abRead[12] << 8));
                pi.IRes = (UInt16)(_abRead[13] | (_abRead[14] << 8));
                pi.Health = _abRead[15];
            }

            return (Result)r;
        }

        // Методы нагревания
        // *********************

        // Heater Get Data
        public H_Result GetHeaterData(SAddress adr, out SHeaterChannelData hcd, byte nChannel)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            hcd = new SHeaterChannelData();
            _abWrite[0] = (byte)COMMAND.GET_HEATER_DATA;
            _abWrite[1] = nChannel;
            _cntWrite = 2;

            byte res = (byte)Transact(adr);

            if (res == 0)
            {
                hcd.iTempCurrent = (short)(_abRead[2] | (_abRead[3] << 8));
                hcd.iTempSet = (short)(_abRead[4] | (_abRead[5] << 8));
                hcd.nPWM = (UInt16)(_abRead[6] | (_abRead[7] << 8));
                hcd.nRawAdc = (UInt16)(_abRead[8] | (_abRead[9] << 8));
                hcd.tempControl = (ChannelControl)_abRead[10];
            }
            return (H_Result)res;
        }

        // Heater Get PID Param
        public H_Result GetHeaterParam(SAddress adr, out SHeaterChannelParam hcp, byte nChannel)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            hcp = new SHeaterChannelParam();
            _abWrite[0] = (byte)COMMAND.GET_HEATER_PARAM;
            _abWrite[1] = nChannel;
            _cntWrite = 2;

            byte res = (byte)Transact(adr);

            if (res == 0)
            {
                hcp.iP = _abRead[2] | (_abRead[3] << 8) | (_abRead[4] << 16) | (_abRead[5] << 24);
                hcp.iI = _abRead[6] | (_abRead[7] << 8) | (_abRead[8] << 16) | (_abRead[9] << 24);
                hcp.iD = _abRead[10] | (_abRead[11] << 8) | (_abRead[12] << 16) | (_abRead[13] << 24);
                hcp.iIWindow = _abRead[14] | (_abRead[15] << 8) | (_abRead[16] << 16) | (_abRead[17] << 24);
                hcp.nILimit = (UInt32)(_abRead[18] | (_abRead[19] << 8));
                hcp.nMaxPWM = (UInt32)(_abRead[20] | (_abRead[21] << 8));
                hcp.iTempOffset = _abRead[22] | (_abRead[23] << 8) | (_abRead[24] << 16) | (_abRead[25] << 24);
                hcp.iTemp = _abRead[26] | (_abRead[27] << 8) | (_abRead[28] << 16) | (_abRead[29] << 24);
            }

            return (H_Result)res;
        }

        // Heater Set PID Param
        public H_Result SetHeaterParam(SAddress adr, SHeaterChannelParam hcp, byte nChannel)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.SET_HEATER_PARAM;
            _abWrite[1] = nChannel;
            _abWrite[2] = (byte)hcp.iP;
            _abWrite[3] = (byte)(hcp.iP >> 8);
            _abWrite[4] = (byte)(hcp.iP >> 16);
            _abWrite[5] = (byte)(hcp.iP >> 24);
            _abWrite[6] = (byte)hcp.iI;
            _abWrite[7] = (byte)(hcp.iI >> 8);
            _abWrite[8] = (byte)(hcp.iI >> 16);
            _abWrite[9] = (byte)(hcp.iI >> 24);
            _abWrite[10] = (byte)hcp.iD;
            _abWrite[11] = (byte)(hcp.iD >> 8);
            _abWrite[12] = (byte)(hcp.iD >> 16);
            _abWrite[13] = (byte)(hcp.iD >> 24);
            _abWrite[14] = (byte)hcp.iIWindow;
            _abWrite[15] = (byte)(hcp.iIWindow >> 8);
            _abWrite[16] = (byte)(hcp.iIWindow >> 16);
            _abWrite[17] = (byte)(hcp.iIWindow >> 24);
            _abWrite[18] = (byte)hcp.nILimit;
            _abWrite[19] = (byte)(hcp.nILimit >> 8);
            _abWrite[20] = (byte)hcp.nMaxPWM;
            _abWrite[21] = (byte)(hcp.nMaxPWM >> 8);
            _abWrite[22] = (byte)hcp.iTempOffset;
            _abWrite[23] = (byte)(hcp.iTempOffset >> 8);
            _abWrite[24] = (byte)(hcp.iTempOffset >> 16);
            _abWrite[25] = (byte)(hcp.iTempOffset >> 24);
            _abWrite[26] = (byte)hcp.iTemp;
            _abWrite[27] = (byte)(hcp.iTemp >> 8);
            _abWrite[28] = (byte)(hcp.iTemp >> 16);
            _abWrite[29] = (byte)(hcp.iTemp >> 24);

            // Command and channel bytes plus six 32-bit and two 16-bit fields: 2 + 24 + 4 = 30
            // bytes, indices 0 to 29.
            _cntWrite = 2 + 6 * 4 + 2 * 2;

            return (H_Result)Transact(adr);
        }

        // Служебные методы
        // *******************

        // GetRawDetectorData
        public Result GetRawDetectorData(SAddress adr, out Int32 iVal1, out Int32 iVal2, out Int32 iVal3, out Int32 iVal4)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.GET_RAW_DETECTOR_DATA;
            _abWrite[1] = 0;                    // Subtype 
            _cntWrite = 2;

            byte uRes = (byte)Transact(adr);

            if (uRes == 0)
            {
                iVal1 = _abRead[2] | (_abRead[3] << 8) | (_abRead[4] << 16) | (_abRead[5] << 24);
                iVal2 = _abRead[6] | (_abRead[7] << 8) | (_abRead[8] << 16) | (_abRead[9] << 24);
                iVal3 = _abRead[10] | (_abRead[11] << 8) | (_abRead[12] << 16) | (_abRead[13] << 24);
                iVal4 = _abRead[14] | (_abRead[15] << 8) | (_abRead[16] << 16) | (_abRead[17] << 24);
                return (Result)uRes;
            }
            else
            {
                iVal1 = 0;
                iVal2 = 0;
                iVal3 = 0;
                iVal4 = 0;
                return (Result)uRes;
            }
        }

        // DetectorControl
        public DC_Result DetectorControl(SAddress adr, byte nType, bool bLedState)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.DETECTOR_CONTROL;
            _abWrite[1] = nType;
            _abWrite[2] = (byte)(bLedState ? 1 : 0);
            _cntWrite = 3;

            return (DC_Result)Transact(adr);
        }

        // Develop Methods
        // *******************

        // GetNvmInfo
        public Result GetNvmInfo(SAddress adr, NvmType type, int from, int cnt, out byte[] bytesOut, out int cntReaded)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);

            int offset = 0;
            _abWrite[offset++] = (byte)COMMAND.GET_NVM_DATA;
            _abWrite[offset++] = (byte)type;
            _abWrite[offset++] = (byte)from;
            _abWrite[offset++] = (byte)(from >> 8);
            _abWrite[offset++] = (byte)cnt;
            _abWrite[offset++] = (byte)(cnt >> 8);

            _cntWrite = 6;

            byte uRes = (byte)Transact(adr);

            if (uRes == 0)
            {
                cntReaded = _abRead[1] | (_abRead[2] << 8);
                cntReaded = FitCount(cntReaded, 3, 1);
                bytesOut = new byte[cntReaded];
                Array.Copy(_abRead, 3, bytesOut, 0, cntReaded);

                return (Result)uRes;
            }
            else
            {
                bytesOut = new byte[0];
                cntReaded = 0;

                return (Result)uRes;
            }
        }

        /// <summary>
        /// Reads SNvmInfo.SIZE bytes from offset 0 and deserializes them. Deserialize runs whatever
        /// the result, receiving an empty array after a failure, and the result code is returned
        /// for the caller to check.
        /// </summary>
        public Result GetNvmInfo(SAddress adr, NvmType type, out SNvmInfo nvmInfo)
        {
            nvmInfo = new SNvmInfo();
            int cntReaded;
            byte[] bytesOut;

            Result iRes = GetNvmInfo(adr, type, 0, SNvmInfo.SIZE, out bytesOut, out cntReaded);

            nvmInfo.Deserialize(bytesOut);

            return iRes;
        }

        // WriteNvm
        public Result WriteNvm(SAddress adr, NvmType type, int from, int cnt, byte[] bytes, out int cntWritted)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);

            int offset = 0;
            _abWrite[offset++] = (byte)COMMAND.SET_NVM_DATA;
            _abWrite[offset++] = (byte)type;
            _abWrite[offset++] = (byte)from;
            _abWrite[offset++] = (byte)(from >> 8);
            _abWrite[offset++] = (byte)cnt;
            _abWrite[offset++] = (byte)(cnt >> 8);
            Array.Copy(bytes, 0, _abWrite, offset, cnt);
            _cntWrite = 6 + cnt;

            byte uRes = (byte)Transact(adr);

            if (uRes == 0)
            {
                cntWritted = _abRead[1] | (_abRead[2] << 8);

                return (Result)uRes;
            }
            else
            {
                cntWritted = 0;

                return (Result)uRes;
            }
        }

        /// <summary>
        /// Writes the whole serialized structure at offset 0 in one request, so its length must fit
        /// the 59 bytes left in _abWrite after the header.
        /// </summary>
        public Result WriteNvm(SAddress adr, NvmType type, SNvmInfo nvmInfo)
        {
            byte[] bytesIn = nvmInfo.Serialize();
            int cntWritted;
            return WriteNvm(adr, type, 0, bytesIn.Length, bytesIn, out cntWritted);
        }




        // HeatControl
        public H_Result HeatControl(SAddress adr, byte nChannel, ChannelControl control, short iTemp, UInt16 nPwm)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.HEAT_CONTROL;
            _abWrite[1] = nChannel;
            _abWrite[2] = (byte)control;
            _abWrite[3] = (byte)(iTemp);
            _abWrite[4] = (byte)(iTemp >> 8);
            _abWrite[5] = (byte)(nPwm);
            _abWrite[6] = (byte)(nPwm >> 8);
            _cntWrite = 7;

            return (H_Result)Transact(adr); 
        }

        // GetConfirmation
        public Result Confirm(SAddress adr, ConfirmType ct, out short reason)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.CONFIRM;
            _abWrite[1] = (byte)ct;
            _cntWrite = 2;

            byte uRes = (byte)Transact(adr);

            if (uRes == 0)
            {
                reason = (short)(_abRead[2] | (_abRead[3] << 8));
                return (Result)uRes;
            }
            else
            {
                reason = 0;
                return (Result)uRes;
            }
        }



        /// <summary>
        /// Synchronous exchange: opens the link for adr.sSerial, sends _cntWrite bytes of _abWrite,
        /// receives the reply into _abRead with its length in _cntRead, and closes the link on
        /// every exit after a successful open. Returns 0 for an accepted reply, 1 for open, write,
        /// read, size or echo failures, 11 for CLUSTER_CHANGED, and otherwise the error byte the
        /// device placed at reply index 9.
        /// </summary>
        int Transact(SAddress adr, uint nTimeout = 0)
        {
            // A timeout of 0 means the default of 2000, which is passed unchanged to each Read.
            if (nTimeout == 0)
                nTimeout = 2000;

            // Нужно разбить по пакетам, если надо
            if (_transacter.Open(vid, pid, adr.sSerial) != 0)
            {
                return 1;
            }
       
            // Запись идет по 65 байт, нулевой байт отбрасывается при записи
            int iPacketHeaderSize = 7;
            int PACKET_SIZE = 64;
            int PACKET_DATA_SIZE = PACKET_SIZE - iPacketHeaderSize;

            int iWrited = 0;
            while (iWrited < _cntWrite)
            {
                int iPacketSize = (_cntWrite - iWrited) < PACKET_DATA_SIZE ? (_cntWrite - iWrited) : PACKET_DATA_SIZE;

                byte[] abWritePacket = new byte[1 + PACKET_SIZE];
                Array.Copy(_abWrite, iWrited, abWritePacket, 1 + iPacketHeaderSize, iPacketSize);
                int iHI = 1;
                abWritePacket[iHI++] = (byte)(iWrited);
                abWritePacket[iHI++] = (byte)(iWrited >> 8);
                abWritePacket[iHI++] = (byte)(_cntWrite);
                abWritePacket[iHI++] = (byte)(_cntWrite >> 8);
                abWritePacket[iHI++] = (byte)(iPacketSize);
                abWritePacket[iHI++] = 1;           // Count of packets

                abWritePacket[iHI++] = adr.nAddress;

                string sC = "";
                foreach (byte b in abWritePacket)
                {
                    sC += b.ToString();
                }

                // A nonzero write status ends the transaction; the failure is published through
                // CoreDesktop and the link is closed before returning 1.
                if (_transacter.Write(abWritePacket) != 0)
                {
                    CoreDesktop.self.DebugPublish($":: ERROR TRANSACT WRITE TIMEOUT. n={adr.nAddress} ser={adr.sSerial}", true);
                    _transacter.Close();
                    return 1;
                }


                // Advancing by the full 57 after a short final packet simply ends the loop, since
                // iWrited then reaches or passes _cntWrite.
                iWrited += PACKET_DATA_SIZE;
            }

            // Надо дождаться пока придет пакет

            byte[] abReadRaw = new byte[PACKET_SIZE];
            // Clearing makes fields that a short reply does not cover decode as zero rather than
            // as leftovers of the previous reply.
            Array.Clear(_abRead, 0, _abRead.Length);
            _cntRead = 0;
            // Only -1 counts as a read failure for the first packet; the continuation reads treat
            // any nonzero status as failure.
            if (_transacter.Read(out abReadRaw, nTimeout) == -1)
            {
                CoreDesktop.self.DebugPublish($":: ERROR TRANSACT Timeout read n={adr.nAddress} ser ={adr.sSerial}", true);
                _transacter.Close();
                return 1;
            }
            // Reply packets carry the header at indices 0 to 6 and payload from index 7; at least
            // ten bytes are needed because the error path reads index 9.
            if (abReadRaw == null || abReadRaw.Length < iPacketHeaderSize + 3)
            {
                _transacter.Close();
                return 1;
            }

            // Получили один пакет. Результат передается в 5 байте пакета, обработаем его,
            if ((abReadRaw[5] & 0x80) != 0) // ERROR
            {
                switch ((ERROR)abReadRaw[7])
                {
                    case ERROR.UNKNOWN_COMMAND:
                    case ERROR.WRONG_ADDRESS:
                    case ERROR.COMMAND_SPECIFIC:
                    case ERROR.INVALID_PACKET_SEQUENCE:
                    case ERROR.WRONG_CRYPT_SIZE:
                    case ERROR.CRYPT_CRC:
                        _transacter.Close();
                        return abReadRaw[iPacketHeaderSize + 2];

                    case ERROR.CLUSTER_CHANGED:
                        _transacter.Close();
                        return 11;
                    default:
                        _transacter.Close();
                        return abReadRaw[iPacketHeaderSize + 2];
                }
            }
            else
            {
                // Обработка OK
                if (abReadRaw[iPacketHeaderSize + 0] != _abWrite[0])
                {
                    _transacter.Close();
                    return 1;
                }
                // Indices 2 and 3 give the whole reply length and index 4 this packet's share; a
                // share larger than the packet beyond its header is rejected before copying.
                _cntRead = abReadRaw[2] | (abReadRaw[3] << 8);
                int iReadPacketSize = abReadRaw[4];
                if (iReadPacketSize > abReadRaw.Length - iPacketHeaderSize)
                {
                    _transacter.Close();
                    return 1;
                }
                Array.Copy(abReadRaw, iPacketHeaderSize, _abRead, 0, iReadPacketSize);

                // Доделаем чтение, если размер больше чем 64
                int iReaded = abReadRaw[4];
                // Continuation packets are appended until _cntRead bytes are covered; each lands
                // at iReaded, which then grows by the fixed 57 rather than by the packet's own
                // length, so with a 57-byte first packet and _cntRead 120 the later ones land at
                // 57 and 114. The second size test keeps any packet from running past the end of
                // _abRead.
                while (iReaded < _cntRead)
                {
                    if (_transacter.Read(out abReadRaw, nTimeout) != 0)
                    {
                        _transacter.Close();
                        return 1;
                    }
                    if (abReadRaw == null || abReadRaw.Length < iPacketHeaderSize)
                    {
                        _transacter.Close();
                        return 1;
                    }
                    int currentPacketSize = abReadRaw[4];
                    if (currentPacketSize > abReadRaw.Length - iPacketHeaderSize || currentPacketSize > _abRead.Length - iReaded)
                    {
                        _transacter.Close();
                        return 1;
                    }
                    Array.Copy(abReadRaw, iPacketHeaderSize, _abRead, iReaded, currentPacketSize);
                    iReaded += PACKET_DATA_SIZE;
                }

                _transacter.Close();
                return 0;
            }
        }

        /// <summary>
        /// Set to false when a Bluetooth transaction starts and back to true in CompletedTransact.
        /// </summary>
        internal bool isFree = true;

        /// <summary>
        /// Unity calls Start once when the component first becomes active; here it only logs.
        /// </summary>
        public void Start() { Debug.Log("Telvomex mobile inited"); }

        /// <summary>
        /// Command byte of the previous request, saved by some Bluetooth starters and shown only in
        /// the echo-mismatch log.
        /// </summary>
        byte oldCommand;

        /// <summary>
        /// Receives the notification bytes; isTransacting is true only while a coroutine waits for
        /// them, which tells the callback whether to keep a notification.
        /// </summary>
        byte[] transactBuffer;
        bool isTransacting = false;
        bool isLongTransacting = false;
        int iReaded;


        /// <summary>
        /// Registers for notifications on the selected device. The data callback keeps a
        /// notification only while a coroutine is waiting, and clearing isTransacting is what ends
        /// that coroutine's wait loop; notifications at other times are logged and dropped. This
        /// must run before Bluetooth requests, or each one waits out its timeout.
        /// </summary>
        public void SubscribeChar()
        {
            DeviceObject dev = FoundDeviceListScript.selectedDevice;
            if (dev == null)
            {
                Debug.Log("::: ERROR! CANT SUB! THE DEVICE IS NULL");
                return;
            }
            BluetoothLEHardwareInterface.SubscribeCharacteristic(dev.Address, "9ad00001-ff26-11eb-9a03-0242ac130003", "9ad00003-ff26-11eb-9a03-0242ac130003", characteristic => { 
            Debug.Log("::Subscribed char");
                ;}, (characteristic, bytes) => {
                    Debug.Log($"Received callback from char!");
                    Debug.Log("Read = " + string.Join(" ", bytes));
                    if (isTransacting)
                    {
                        isTransacting = false;
                        transactBuffer = bytes;
                    }
                    
                    
                });
        }


        /// <summary>
        /// Builds the same four-byte request as SetDisplayedData and runs it through the coroutine;
        /// completion for this command only leads to CheckQueue.
        /// </summary>
        public void SetDisplayedDataBT(SAddress adr, DisplayType dt, byte nPingTime, UInt16 nLineNumber, byte nVolume, byte nDuration)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.SET_DISPLAYED_DATA;
            _abWrite[1] = (byte)dt;

            switch (dt)
            {
                case DisplayType.PingTimeSec:
                    _abWrite[2] = nPingTime;
                    break;
                case DisplayType.LineNumber:
                    _abWrite[2] = (byte)nLineNumber;
                    _abWrite[3] = (byte)(nLineNumber >> 8);
                    break;
                case DisplayType.Sound:
                    _abWrite[2] = nVolume;
                    _abWrite[3] = nDuration;
                    break;
            }
            _cntWrite = 4;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.SET_DISPLAYED_DATA));

            return;
        }

        /// <summary>
        /// Writes bytes to NVM type 0 at offset from, with the length in the 16-bit count field;
        /// bytes must be at most 59 long to fit after the six-byte header.
        /// </summary>
        public void WriteDeviceDataIphoneBT(SAddress adr, int from, byte[] bytes)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            int offset = 0;
            _abWrite[offset++] = (byte)COMMAND.SET_NVM_DATA;
            _abWrite[offset++] = 0;
            _abWrite[offset++] = (byte)from;
            _abWrite[offset++] = (byte)(from >> 8);
            _abWrite[offset++] = (byte)bytes.Length;
            _abWrite[offset++] = (byte)(bytes.Length >> 8);
            Array.Copy(bytes, 0, _abWrite, offset, bytes.Length);
            _cntWrite = 6 + bytes.Length;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.SET_NVM_DATA));
        }


        /// <summary>
        /// Remembers which confirmation was sent, so CompletedTransact can pass it along with the
        /// reply.
        /// </summary>
        ConfirmType _confReason;

        public void ConfirmBT(SAddress adr, ConfirmType ct)
        {
            // The text only labels the log line; the request carries the enum value itself.
            string confReason = "";
            if (ct == ConfirmType.Refuse) {confReason = "refuse";};
            if (ct == ConfirmType.Proceed) { confReason = "proceed"; };
            if (ct == ConfirmType.GetReason) { confReason = "reason"; };
            Debug.Log($"ConfirmBT! com = " + confReason);
            _confReason = ct;
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.CONFIRM;
            _abWrite[1] = (byte)ct;
            _cntWrite = 2;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.CONFIRM));
            return;

        }

        /// <summary>
        /// Same as the blocking WriteNvm overload for type 0: the whole serialized SNvmInfo is sent
        /// at offset 0, and the outcome arrives through ResultWriteToDevice.
        /// </summary>
        public void WriteDeviceDataBT(SAddress adr, SNvmInfo nvmInfo)
        {
            byte[] bytesIn = nvmInfo.Serialize();
            Array.Clear(_abWrite, 0, _abWrite.Length);
            int offset = 0;
            _abWrite[offset++] = (byte)COMMAND.SET_NVM_DATA;
            _abWrite[offset++] = 0;
            _abWrite[offset++] = 0;
            _abWrite[offset++] = 0;
            _abWrite[offset++] = (byte)bytesIn.Length;
            _abWrite[offset++] = (byte)(bytesIn.Length >> 8);
            Array.Copy(bytesIn, 0, _abWrite, offset, bytesIn.Length);
            _cntWrite = 6 + bytesIn.Length;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.SET_NVM_DATA));
        }

        /// <summary>
        /// Created empty by ReadDeviceDataBT and filled by CompletedTransact when the reply comes.
        /// </summary>
        SNvmInfo _nvmInfo;

        /// <summary>
        /// Requests SNvmInfo.SIZE bytes of NVM type 0 from offset 0; storing SIZE straight into one
        /// byte with a zero high byte requires it to fit in a byte.
        /// </summary>
        public void ReadDeviceDataBT(SAddress adr)
        {
            _nvmInfo = new SNvmInfo();
            Array.Clear(_abWrite, 0, _abWrite.Length);
            int offset = 0;
            _abWrite[offset++] = (byte)COMMAND.GET_NVM_DATA;
            _abWrite[offset++] = 0;
            _abWrite[offset++] = 0;
            _abWrite[offset++] = 0;
            _abWrite[offset++] = SNvmInfo.SIZE;
            _abWrite[offset++] = 0;
            _cntWrite = 6;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.GET_NVM_DATA));

            return;

        }


        /// <summary>
        /// Same request as GetPointsRemains; request type 2 is what makes CompletedTransact parse
        /// the reply into _points.
        /// </summary>
        public void GetPointsRemainsBT(SAddress adr, int row, int cnt)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.GET_PD_DATA;
            _abWrite[1] = 2;                                    // Subtype
            _abWrite[2] = (byte)row;                            // ChannelNumber
            _abWrite[3] = (byte)cnt;
            _abWrite[4] = (byte)(cnt >> 8);
            _abWrite[5] = 0;
            _abWrite[6] = 0;
            _cntWrite = 7;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.GET_PD_DATA, 2));
            return;
        }



        /// <summary>
        /// Same request as GetPoints, but the parameters come as from then row, unlike GetPoints;
        /// request type 2 routes the reply to the point parser.
        /// </summary>
        public void GetPointsBT(SAddress adr, int from, int row, int cnt)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.GET_PD_DATA;
            _abWrite[1] = 1;                                    // Subtype
            _abWrite[2] = (byte)row;
            Debug.Log("::FROM = " + from +" AND COUNT = " + cnt);
            _abWrite[3] = (byte)from;
            _abWrite[4] = (byte)(from >> 8);
            _abWrite[5] = (byte)cnt;
            _abWrite[6] = (byte)(cnt >> 8);
            _cntWrite = 7;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.GET_PD_DATA, 2));
            return;
        }

        /// <summary>
        /// Same request as SetPointCounter; request type 3 keeps CompletedTransact from parsing the
        /// reply as points, so completion only leads to CheckQueue.
        /// </summary>
        public void SetPointCounterBG(SAddress adr, int row, int counter)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.GET_PD_DATA;
            _abWrite[1] = 3;                                    // Subtype
            _abWrite[2] = (byte)row;
            _abWrite[3] = (byte)counter;
            _abWrite[4] = (byte)(counter >> 8);
            _abWrite[5] = 0;
            _abWrite[6] = 0;
            _cntWrite = 7;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.GET_PD_DATA, 3));
            return;
        }


        /// <summary>
        /// Saves the previous command for the mismatch log before the buffer is cleared.
        /// </summary>
        public void SetAssayStatusBT(SAddress adr, AssayStatus stat)
        {
            oldCommand = _abWrite[0];
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.SET_ASSAY_STATUS;
            _abWrite[1] = (byte)stat;
            _cntWrite = 2;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.SET_ASSAY_STATUS));
            return;
        }


        /// <summary>
        /// Request type 1 reaches ResultDeviceStartOrStopBT as details, letting the listener tell a
        /// start from the stop that StopBT sends with type 2.
        /// </summary>
        public void InitTestBT(SAddress adr, int secTime)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.SET_TEST_STATE;
            _abWrite[1] = 1;                               // Subtype - SET_STATE_GP_START
            Debug.Log("Time to test = " + secTime + " seconds");
            _abWrite[2] = (byte)secTime;
            _abWrite[3] = (byte)(secTime >> 8);
            _cntWrite = 4;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.SET_TEST_STATE, 1));
            return;
        }

        /// <summary>
        /// One-byte request whose outcome goes to ResultResetErrorsBT.
        /// </summary>
        public void ResetErrorsBT(SAddress adr)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.ERROR_RESET;
            _cntWrite = 1;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.ERROR_RESET));
            return;
        }

        /// <summary>
        /// Same stop request as Stop, tagged with request type 2.
        /// </summary>
        public void StopBT(SAddress adr)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.SET_TEST_STATE;
            _abWrite[1] = 2;                               // Subtype - SET_STATE_STOP
            _abWrite[2] = 0;
            _abWrite[3] = 0;
            _cntWrite = 4;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.SET_TEST_STATE, 2));
            return;
        }


        /// <summary>
        /// _di is reset before sending, so a failed request reports a default structure instead of
        /// old data.
        /// </summary>
        public void GetDeviceInfoBT(SAddress adr)
        {
            oldCommand = _abWrite[0];
            _di = new SDeviceInfo();

            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.GET_DEVICE_INFO;
            _cntWrite = 1;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.GET_DEVICE_INFO));
            return;
        }
        /// <summary>
        /// _deviceStatus is reset before sending, so a failed request reports defaults.
        /// </summary>
        public void GetDeviceStatusBT(SAddress adr)
        {
            oldCommand = _abWrite[0];
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _deviceStatus = new SDeviceStatus();
            _abWrite[0] = (byte)COMMAND.GET_DEVICE_STATUS;
            _cntWrite = 1;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.GET_DEVICE_STATUS));
            return;
        }



        /// <summary>
        /// Enumerate over Bluetooth; the records are built in CompletedTransact and passed to
        /// ResultEnumerateBT.
        /// </summary>
        public void GetEnumerateBT(SAddress adr)
        {
            Array.Clear(_abWrite, 0, _abWrite.Length);
            _abWrite[0] = (byte)COMMAND.ENUMERATE;
            _cntWrite = 1;

            StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.ENUMERATE));
            return;

        }

        /// <summary>
        /// Results of the last Bluetooth status and enumerate replies, kept for CompletedTransact.
        /// </summary>
        SDeviceStatus _deviceStatus;
        SDevice[] _records;
        int _cntDevices;

        /// <summary>
        /// Bluetooth counterpart of Transact, run as a Unity coroutine. It sends the request, waits
        /// in short polls for the notification, checks the reply and reports through
        /// CompletedTransact with a result, the command, an address and details, which is
        /// request_type on most paths. In debug mode it ends at once without calling
        /// CompletedTransact, so isFree and the listeners are left untouched.
        /// </summary>
        IEnumerator TransactCoroutine(SAddress adr, byte command, int request_type = -1)
        {
            if (CoreDesktop.self.isDebug)
            {
                yield break;
            }

            isLongTransacting = false;
            GetComponent<MainMenuDesktop>().DisplayDebugInfo("::Start command = " + command);
            Array.Clear(_abRead, 0, _abRead.Length);
            isFree = false;
            byte replyAddress = 0;
            var device = FoundDeviceListScript.selectedDevice;
            if (device == null)
            {
                Debug.Log("::: ERROR! CANT TRANSACT! THE DEVICE IS NULL");
                CompletedTransact(Result.TransactError, command, adr.nAddress, request_type);
                yield break;
            }

            bool wrote = false;
            bool isError = false;

            int cnt = 0; // Counter для таймингов, чтобы не идти бесконечно
            // isTransacting starts false so the callback ignores anything that arrives before the
            // write, and transactBuffer starts as one byte so that a missing reply fails the later
            // length check.
            isTransacting = false;
            transactBuffer = new byte[1];


            // Запись идет по 65 байт, нулевой байт отбрасывается при записи
            int iPacketHeaderSize = 7;
            // Packets are built 244 bytes long, leaving 237 for payload, so any request that fits
            // _abWrite goes as one packet with the same 7-byte header layout as Transact.
            int PACKET_SIZE = 242+2;
            int PACKET_DATA_SIZE = PACKET_SIZE - iPacketHeaderSize;
            int iWrited = 0;
            Debug.Log($"::: _cntWrite = {_cntWrite}");
            while (iWrited < _cntWrite)
            {
                int iPacketSize = (_cntWrite - iWrited) < PACKET_DATA_SIZE ? (_cntWrite - iWrited) : PACKET_DATA_SIZE;

                byte[] abWritePacket = new byte[1 + PACKET_SIZE];
                Array.Copy(_abWrite, iWrited, abWritePacket, 1 + iPacketHeaderSize, iPacketSize);
                int iHI = 1;
                abWritePacket[iHI++] = (byte)(iWrited);
                abWritePacket[iHI++] = (byte)(iWrited >> 8);
                abWritePacket[iHI++] = (byte)(_cntWrite);
                abWritePacket[iHI++] = (byte)(_cntWrite >> 8);
                abWritePacket[iHI++] = (byte)(iPacketSize);
                abWritePacket[iHI++] = 1;           // Count of packets

                Debug.Log($"++++++++++IN COROUTINE ADDRESS = {adr.nAddress}");
                abWritePacket[iHI++] = adr.nAddress;

                // temp drops the leading zero byte: the header sits at indices 0 to 6, payload
                // from index 7, and index 64 stays zero.
                byte[] temp = new byte[65];
                Array.Copy(abWritePacket, 1, temp, 0, 64);

                isError = false;
                // Set just before the write, so the callback stores the first notification that
                // follows it.
                isTransacting = true;


                Debug.Log("Write = " + string.Join(" ", temp));
                BluetoothLEHardwareInterface.WriteCharacteristic(device.Address, "9ad00001-ff26-11eb-9a03-0242ac130003", "9ad00002-ff26-11eb-9a03-0242ac130003", temp, 20, true, characteristic =>
                {
                    wrote = true;
                    Debug.Log($"Data sent!");
                });
                
                Debug.Log($"Write inited");
                cnt = 0;
                // Ends when the notification callback clears isTransacting, or on the tenth poll
                // when the counter passes repeatCounter, which marks the write as failed.
                while (isTransacting)
                {

                    Debug.Log($"Waiting for response");
                    if (cnt++ > repeatCounter)
                    {
                        isTransacting = false;
                        wrote = true;
                        isError = true;

                    }
                    yield return new WaitForSeconds(repeatTime);
                }
                if (isTransacting)
                {
                    if (!wrote)
                    {
                        Debug.Log($"::ERROR! PACKET RECEIVED BUT WRITE IS NOT COMPLETE");
                        isError = true;
                    }
                }

                // A timeout is counted in counterWrite and reported as TransactError with the
                // caller's request type.
                if (isError)
                {
                    counterWrite++;
                    Debug.Log($"::ERROR WRITE = " + counterWrite);
                   
                    CompletedTransact(Result.TransactError, command, adr.nAddress, request_type);
                    yield break;
                }

                
                iWrited += PACKET_DATA_SIZE;

            }
            byte[] abReadRaw = new byte[PACKET_SIZE];
            Array.Clear(_abRead, 0, _abRead.Length);
            _cntRead = 0;
            // The reply is whatever the notification callback stored; the one-byte placeholder
            // fails the ten-byte minimum when nothing arrived.
            abReadRaw = transactBuffer;
            if (abReadRaw == null || abReadRaw.Length < iPacketHeaderSize + 3)
            {
                CompletedTransact(Result.TransactError, command, adr.nAddress, request_type);
                yield break;
            }

            yield return new WaitForSeconds(repeatTime);
            // Получили один пакет. Результат передается в 5 байте пакета, обработаем его,
            if ((abReadRaw[5] & 0x80) != 0) // ERROR
            {
                switch ((ERROR)abReadRaw[7])
                {
                    case ERROR.CLUSTER_CHANGED:
                        CompletedTransact(Result.TransactError, command, abReadRaw[6], 11);
                        yield break;

                    default:
                        Debug.Log($"::ERROR Default error. abReadRaw[7] = " + abReadRaw[7]);
                        GetComponent<MainMenuDesktop>().DisplayDebugInfo("::ERROR Default error. abReadRaw[7] = " + abReadRaw[7]);
                        CompletedTransact(Result.TransactError, command, abReadRaw[6], abReadRaw[iPacketHeaderSize + 2]);
                        yield break;
                }
            }




            // Обработка OK
            else
            {
                byte adrNum = adr.nAddress;
                // The reply has already passed the ten-byte minimum, so its address byte at index
                // 6 is always used here.
                if(abReadRaw.Length >= 7)
                {
                    adrNum = abReadRaw[6];
                }


                // A mismatched echo is reported as TransactError, with the previous command shown
                // in the log.
                if (abReadRaw[iPacketHeaderSize + 0] != _abWrite[0])
                {
                    Debug.Log("*********************************************************************");
                    Debug.Log($"::ERROR  ReceivedCommand ={abReadRaw[iPacketHeaderSize + 0]} AskedCommand = {_abWrite[0]}, previous command ={oldCommand}");
                    Debug.Log("***********************************************************************");
                    CompletedTransact(Result.TransactError, command, adrNum, request_type);
                    yield break;
                }

                replyAddress = abReadRaw[6];
                _cntRead = abReadRaw[2] | (abReadRaw[3] << 8);
                byte iReadPacketSize = abReadRaw[4];
                // Only this one notification's payload is copied into _abRead; _cntRead records
                // the announced total, and no further packets are read.
                if (iReadPacketSize > abReadRaw.Length - iPacketHeaderSize)
                {
                    CompletedTransact(Result.TransactError, command, adrNum, request_type);
                    yield break;
                }
                Array.Copy(abReadRaw, iPacketHeaderSize, _abRead, 0, iReadPacketSize);

                iReaded = 0;
                iReaded = abReadRaw[4];

                isError = false;
                cnt = 0;
                isTransacting = false;
            }
            Debug.Log("::Transaction:: Completed correctly. Command " + command);

            // Success is reported with the address the device put in its reply.
            CompletedTransact(Result.Success, command, replyAddress, request_type);
        }

        /// <summary>
        /// Decodes _abRead according to the command byte and hands the result to the matching
        /// CoreDesktop.self callback. It marks the component free first and ends by calling
        /// CheckQueue. details is request_type on most paths, and 11 or the device error byte after
        /// an error reply.
        /// </summary>
        void CompletedTransact(Result r, byte command, byte addr_num, int details = -1)
        {
            isFree = true;
            if (command == (byte)COMMAND.GET_DEVICE_STATUS)
            {
                if (r == Result.Success)
                {
                    // Same layout as GetDeviceStatus.
                    _deviceStatus.status = (DeviceStatus)_abRead[1];
                    _deviceStatus.assayStatus = (AssayStatus)_abRead[2];
                    _deviceStatus.uSecFromStart = (UInt16)(_abRead[3] | (_abRead[4] << 8));
                    _deviceStatus.uPercentComplete = (UInt16)(_abRead[5] | (_abRead[6] << 8));
                    _deviceStatus.uTemp = (UInt16)(_abRead[7] | (_abRead[8] << 8));
                    _deviceStatus.uCntPoints = (UInt16)(_abRead[9] | (_abRead[10] << 8));
                    _deviceStatus.Flags = (Flag)(_abRead[11] | (_abRead[12] << 8));
                    _deviceStatus.uPercentBatteryCharge = _abRead[13];
                    _deviceStatus.uLastError = (UInt16)(_abRead[14] | (_abRead[15] << 8));
                    _deviceStatus.uCntErrors = (UInt16)(_abRead[16] | (_abRead[17] << 8));
                }
                else
                {
                    Debug.Log($"::ERROR GET_DEVICE_STATUS failed");
                }
                if (CoreDesktop.self != null)
                {
                    CoreDesktop.self.ResultDeviceStatusBT(r, _deviceStatus, addr_num);
                }
            }
            else if (command == (byte)COMMAND.ENUMERATE)
            {
                if (r == Result.Success)
                {
                    // Same layout as Enumerate: a count byte, then nine-byte records with
                    // big-endian serials.
                    _cntDevices = _abRead[1];
                    _records = new SDevice[_cntDevices];
                    int offset = 1 + 1;          // Command + cnt of devices
                    for (int i = 0; i < _cntDevices; i++)
                    {
                        _records[i].nAddress = _abRead[offset++];
                        _records[i].nSerial = (((UInt64)_abRead[offset] << 56) |
                                              ((UInt64)_abRead[offset + 1] << 48) |
                                              ((UInt64)_abRead[offset + 2] << 40) |
                                              ((UInt64)_abRead[offset + 3] << 32) |
                                              ((UInt64)_abRead[offset + 4] << 24) |
                                              ((UInt64)_abRead[offset + 5] << 16) |
                                              ((UInt64)_abRead[offset + 6] << 8) |
                                                       _abRead[offset + 7]);
                        offset += 8;
                    }
                }
                else
                {
                    Debug.Log($"::ERROR ENUMERATE failed");
                    _cntDevices = 0;
                    _records = new SDevice[0];
                }
                if (CoreDesktop.self != null)
                {
                    CoreDesktop.self.ResultEnumerateBT(r, _cntDevices, _records);
                }
            }
            else if (command == (byte)COMMAND.GET_DEVICE_INFO)
            {
                if (r == Result.Success)
                {
                    // Same layout as GetDeviceInfo, including the '\0' kept at the end of the
                    // nine-character manufacturer serial.
                    _di.nProtocolVersion = (UInt16)(_abRead[1] | (_abRead[2] << 8));
                    _di.nHardwareVersion = (UInt16)(_abRead[3] | (_abRead[4] << 8));
                    _di.nFirmwareVersion = (UInt16)(_abRead[5] | (_abRead[6] << 8));
                    _di.nProductionMonth = _abRead[7];
                    _di.nProductionYear = _abRead[8];
                    _di.nSerial = (((UInt64)_abRead[9] << 56) |
                                 ((UInt64)_abRead[10] << 48) |
                                 ((UInt64)_abRead[11] << 40) |
                                 ((UInt64)_abRead[12] << 32) |
                                 ((UInt64)_abRead[13] << 24) |
                                 ((UInt64)_abRead[14] << 16) |
                                 ((UInt64)_abRead[15] << 8) |
                                          _abRead[16]);
                    _di.nRevision = (UInt32)(_abRead[17] | (_abRead[18] << 8) | (_abRead[19] << 16) | (_abRead[20] << 24));
                    _di.nCommandMaxSize = (UInt16)(_abRead[21] | (_abRead[22] << 8));
                    _di.nCntDetChannels = _abRead[23];
                    _di.nCntHeatChannels = _abRead[24];
                    _di.nFirmwareRevisionFlag = _abRead[25];
                    StringBuilder sb = new StringBuilder();
                    sb.Length = 9;
                    sb[0] = (char)_abRead[26];
                    sb[1] = (char)_abRead[27];
                    sb[2] = (char)_abRead[28];
                    sb[3] = (char)_abRead[29];
                    sb[4] = (char)_abRead[30];
                    sb[5] = (char)_abRead[31];
                    sb[6] = (char)_abRead[32];
                    sb[7] = (char)_abRead[33];
                    _di.szMfgSerial = sb.ToString();
                }
                else
                {
                    Debug.Log($"::ERROR GET_DEVICE_INFO failed");
                }
                if (CoreDesktop.self != null)
                {
                    CoreDesktop.self.ResultDeviceInfoBT(r, _di);
                }
            }
            else if (command == (byte)COMMAND.SET_TEST_STATE)
            {
                if (r != Result.Success)
                {
                    Debug.Log($"::ERROR SET_TEST_STATE failed");
                }
                if (CoreDesktop.self != null)
                {
                    // details is 1 for a start and 2 for a stop when the request went through;
                    // after an error reply it is 11 or the device error byte instead.
                    CoreDesktop.self.ResultDeviceStartOrStopBT(r, details);
                }

            }
            else if (command == (byte)COMMAND.ERROR_RESET)
            {
                if (CoreDesktop.self != null)
                {
                    // The listener is told before the failure is logged.
                    CoreDesktop.self.ResultResetErrorsBT(r);
                }

                if (r != Result.Success)
                {
                    Debug.Log($"::ERROR ERROR_RESET failed");
                }

            }
            else if(command == (byte)COMMAND.CONFIRM)
            {
                if (CoreDesktop.self != null)
                {
                    short reason = 0;
                    if (r == Result.Success)
                    {
                        // The reason is decoded only on success and stays 0 otherwise; _confReason
                        // tells the listener which confirmation this answers.
                        reason = (short)(_abRead[2] | (_abRead[3] << 8));
                    }
                    CoreDesktop.self.ResultConfirmBT(r, reason, _confReason);
                }
                  
            }
            else if (command == (byte)COMMAND.SET_NVM_DATA)
            {
                if (CoreDesktop.self != null)
                {
                    CoreDesktop.self.ResultWriteToDevice(r);
                }
            }
            else if (command == (byte)COMMAND.GET_NVM_DATA)
            {
                if (CoreDesktop.self != null)
                {
                    // The reply is parsed even after a failure; _abRead is cleared before any
                    // reply is accepted, so a failed read yields a count of 0 and an empty array
                    // goes to Deserialize.
                    int iReadedBT = _abRead[1] | (_abRead[2] << 8);
                    iReadedBT = FitCount(iReadedBT, 3, 1);
                    byte[] bytes = new byte[iReadedBT];
                    Array.Copy(_abRead, 3, bytes, 0, iReadedBT);
                    _nvmInfo.Deserialize(bytes);
                    CoreDesktop.self.ResultReadFromDeviceBT(r, _nvmInfo);
                }

            }
            else if (command == (byte)COMMAND.SET_ASSAY_STATUS)
            {
                if (r != Result.Success)
                {
                    Debug.Log($"::ERROR SET_ASSAY_STATUS failed");
                }
                if (CoreDesktop.self != null)
                {
                    CoreDesktop.self.ResultSetAssayStatusBT(r);
                }
            }
            else if (command == (byte)COMMAND.SET_DISPLAYED_DATA)
            {
            }
            else if (command == (byte)COMMAND.GET_PD_DATA && details == 2)
            {
                // Only request type 2, sent by GetPointsBT and GetPointsRemainsBT, is parsed here;
                // the counter request of type 3 falls through to CheckQueue.
                if (r == Result.Success)
                {
                    Debug.Log("parsing points data!");
                    int offset = 3;                                     // skip sub type and channels
                    // Count at indices 3 and 4, point data from index 7, capped at 8191 points as
                    // in GetPoints. On failure _points and _cntPoints keep what they held before
                    // and are reported with the failed result.
                    _cntPoints = _abRead[3] | (_abRead[4] << 8);
                    offset = 3 + 2;
                    offset++;
                    offset++;
                    _cntPoints = FitCount(_cntPoints, offset, 4 * 2);
                    _points = new UInt16[_cntPoints, 4];
                    Buffer.BlockCopy(_abRead, offset, _points, 0, (_cntPoints * 4) * 2);
                }
                else
                {
                    Debug.Log($"::ERROR GET_POINTS failed");
                }
                
                if (CoreDesktop.self != null)
                {
                    CoreDesktop.self.ResultPointsBT(r, _points, _cntPoints);
                }
            }

            if (CoreDesktop.self != null)
            {
                // CheckQueue runs after every completion, successful or not.
                CoreDesktop.self.CheckQueue();
            }
        }

        /// <summary>
        /// Device information being assembled for the current Bluetooth request; GetDeviceInfoBT
        /// resets it.
        /// </summary>
        SDeviceInfo _di;

        // Limits an item count to what fits in the read buffer after offset
        private int FitCount(int count, int offset, int itemSize)
        {
            // Example: a count of 10000 eight-byte points after offset 7 meets (65535 - 7) / 8 =
            // 8191 available, so 8191 is returned; counts below the limit pass through unchanged.
            int available = (_abRead.Length - offset) / itemSize;
            return count < available ? count : available;
        }

        /// <summary>
        /// Last parsed Bluetooth point block and its row count, passed to ResultPointsBT.
        /// </summary>
        UInt16[,] _points;

        int _cntPoints;

    }
}
