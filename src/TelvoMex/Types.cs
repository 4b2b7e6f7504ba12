/*
 * Declares the device protocol contract and the data it exchanges. ITelvoMex is the command set:
 * most calls take an SAddress and answer with a result code plus out values. ITransacter is the
 * packet transport below it. IUsers with UserResult covers login accounts. The structs hold device
 * records, and SNvmInfo and SAssayInfo also pack themselves into the fixed byte layouts that
 * device memory and WriteAssay use.
 */
using System;
using System.Text;

namespace TelvoMex
{
    // Device command set of the Telvomex protocol
    public interface ITelvoMex
    {
        ITransacter Transacter { get; set; }
        int GetClusters(out string[] serials);
        Result GetDeviceInfo(SAddress adr, out SDeviceInfo di);
        Result Enumerate(SAddress adr, out SDevice[] records, out int cntDevices);
        GP_Result SetPointCounter(SAddress adr, int row, int counter);
        Result GetDeviceStatus(SAddress adr, out SDeviceStatus ds);
        GP_Result GetPoints(SAddress adr, int row, int from, int cnt, out UInt16[,] points, out int cntPoints);
        GP_Result GetPointsRemains(SAddress adr, int row, int cnt, out UInt16[,] points, out int cntPoints);
        GAI_Result GetAssayInfo(SAddress adr, int from, int cnt, out byte[] bytesOut, out int cntReaded);
        GAI_Result GetAssayInfo(SAddress adr, out string sResult, out string sSampleId);
        WA_Result WriteAssay(SAddress adr, int from, int cnt, byte[] bytes, out int cntWritted);
        WA_Result WriteAssay(SAddress adr, SAssayInfo ai);
        SAS_Result SetAssayStatus(SAddress adr, AssayStatus stat);
        Result GetInclination(SAddress adr, out SInclination incl);
        S_Result InitTest(SAddress adr, int secTime);
        S_Result Stop(SAddress adr);
        E_Result ResetErrors(SAddress adr);
        Result SetErrorCounter(SAddress adr, int counter);
        Result GetErrors(SAddress adr, int cnt, out SError[] errors, out int cntReaded);
        SDD_Result SetDisplayedData(SAddress adr, DisplayType dt, byte nPingTime, UInt16 nLineNumber, byte nVolume, byte nDuration);
        Result GetPowerInfo(SAddress adr, out SPowerInfo pi);
        H_Result GetHeaterData(SAddress adr, out SHeaterChannelData hcd, byte nChannel);
        H_Result GetHeaterParam(SAddress adr, out SHeaterChannelParam hcp, byte nChannel);
        H_Result SetHeaterParam(SAddress adr, SHeaterChannelParam hcp, byte nChannel);
        Result GetRawDetectorData(SAddress adr, out Int32 iVal1, out Int32 iVal2, out Int32 iVal3, out Int32 iVal4);
        DC_Result DetectorControl(SAddress adr, byte nType, bool bLedState);
        Result GetNvmInfo(SAddress adr, NvmType type, int from, int cnt, out byte[] bytesOut, out int cntReaded);
        Result GetNvmInfo(SAddress adr, NvmType type, out SNvmInfo nvmInfo);
        Result WriteNvm(SAddress adr, NvmType type, int from, int cnt, byte[] bytes, out int cntWritted);
        Result WriteNvm(SAddress adr, NvmType type, SNvmInfo nvmInfo);
        H_Result HeatControl(SAddress adr, byte nChannel, ChannelControl control, short iTemp, UInt16 nPwm);
        Result Confirm(SAddress adr, ConfirmType ct, out short reason);
    }

    // Transport below TelvoMexMobile: 65-byte packets (index 0 is not sent), 64-byte replies
    public interface ITransacter
    {
        int Init();
        void Exit();
        int List(ushort vid, ushort pid, out string[] serials);
        int Open(ushort vid, ushort pid, string serial = "");
        void Close();
        int Write(byte[] bytes);
        int Read(out byte[] bytes, uint nTimeout);
    }

    public interface IUsers
    {
        string FilePath { get; set; }
        bool Deserialize();
        bool Serialize();
        UserResult Authentication(string login, string password);
        UserResult Add(string login, string password);
        UserResult Edit(string login, string password);
        UserResult Remove(string login);
    }

    public enum UserResult
    {
        /// <summary>
        /// Members are numbered 0 to 5 in order, and only Success is 0. Inserting a member shifts
        /// the values of the ones after it.
        /// </summary>
        Success = 0,
        NoUser,
        WrongPassword,
        IncorrectLogin,
        IncorrectPassword,
        UserExists
    }

    // Device on a cluster: serial of the master and the address on its bus
    public struct SAddress
    {
        /// <summary>
        /// A default SAddress has a null serial and address 0.
        /// </summary>
        public string sSerial;
        public byte nAddress;
    }

    public struct SDevice
    {
        public byte nAddress;
        public UInt64 nSerial;
    }

    public struct SDeviceInfo
    {
        public UInt16 nProtocolVersion;
        public UInt16 nHardwareVersion;
        public UInt16 nFirmwareVersion;
        public byte nProductionMonth;
        public byte nProductionYear;
        public UInt64 nSerial;
        public UInt32 nRevision;
        public UInt16 nCommandMaxSize;
        public byte nCntDetChannels;
        public byte nCntHeatChannels;
        public byte nFirmwareRevisionFlag;
        public string szMfgSerial;
    }

    public struct SDeviceStatus
    {
        public DeviceStatus status;
        public AssayStatus assayStatus;
        public UInt16 uSecFromStart;
        /// <summary>
        /// Example: 475 means 47.5 percent, and 1000 means complete.
        /// </summary>
        public UInt16 uPercentComplete;                 // tenths of a percent
        /// <summary>
        /// Example: 372 means 37.2 degrees.
        /// </summary>
        public UInt16 uTemp;                            // tenths of a degree
        public UInt16 uCntPoints;
        public Flag Flags;
        public byte uPercentBatteryCharge;
        /// <summary>
        /// Errors.GetTag turns this code into a localization key; for example 0x0101 gives "error
        /// heater", and an unlisted code gives "error unknown".
        /// </summary>
        public UInt16 uLastError;
        public UInt16 uCntErrors;
    }

    public enum DeviceStatus : byte
    {
        /// <summary>
        /// Values are given explicitly, so reordering or inserting members keeps each code
        /// unchanged.
        /// </summary>
        Initialization = 0,
        Available = 1,
        Ready = 2,
        InProgress = 3,
        Finished = 4,
        Warning = 5,
        Error = 6,
        Maintenance = 7,
        FirmwareUpdate = 8
    }

    public enum AssayStatus : byte
    {
        NotInstalled = 0,
        Injected = 1,
        Ready = 2
    }

    [Flags]
    public enum Flag : UInt16
    {
        /// <summary>
        /// Marked [Flags], so the bits combine; test one with (Flags &amp; Flag.UserInterrupted) !=
        /// 0.
        /// </summary>
        UserInterrupted = 0x0001
    }

    public enum NvmType : byte
    {
        Sample = 0
    }

    /// <summary>
    /// The 48 bytes of the sample record in device memory: ID as NUL-padded ASCII in bytes 0-39,
    /// TimeUTC (unix seconds) as a little-endian Int64 in bytes 40-47.
    /// </summary>
    public class SNvmInfo
    {
        /// <summary>
        /// The record is 40 bytes of ID plus 8 bytes of time.
        /// </summary>
        public const int SIZE = 48;
        public const int ID_SIZE = 40;

        public string ID;
        public long TimeUTC;

        public byte[] Serialize()
        {
            byte[] bytes = new byte[SIZE];
            if (ID != null)
            {
                // Encoding.ASCII turns non-ASCII characters into '?'. An ID longer than 40 bytes
                // is cut, and a shorter one leaves the rest of the area zero.
                byte[] id = Encoding.ASCII.GetBytes(ID);
                Array.Copy(id, bytes, Math.Min(id.Length, ID_SIZE));
            }
            for (int i = 0; i < 8; i++)
            {
                // Written low byte first: TimeUTC 0x0102 puts 0x02 at byte 40 and 0x01 at byte 41.
                bytes[ID_SIZE + i] = (byte)(TimeUTC >> (8 * i));
            }
            return bytes;
        }

        // Fewer bytes than the record fill what they cover; an empty array leaves no ID.
        public void Deserialize(byte[] bytes)
        {
            // Reset first so that nothing from an earlier record survives a short or empty input.
            ID = null;
            TimeUTC = 0;
            if (bytes == null || bytes.Length == 0)
            {
                return;
            }
            // The NUL padding stays in the string, so a full record gives a 40-character ID
            // however few characters were set.
            ID = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, ID_SIZE));
            for (int i = 0; i < 8 && ID_SIZE + i < bytes.Length; i++)
            {
                // With 44 bytes, only bytes 40-43 are read, and the upper four bytes of TimeUTC
                // stay 0.
                TimeUTC |= (long)bytes[ID_SIZE + i] << (8 * i);
            }
        }
    }

    /// <summary>
    /// Assay area as WriteAssay sends it: count of samples at 27, result (4 ASCII chars) at 28,
    /// sample id (20 ASCII chars) at 32. Bytes 0-26 are the device's own header.
    /// </summary>
    public struct SAssayInfo
    {
        /// <summary>
        /// 32 + 20 = 52, so the sample id ends exactly at the last byte.
        /// </summary>
        public const int SIZE = 52;

        public byte nCntSamples;
        public string sResult;
        public string sSampleId;

        public byte[] Serialize()
        {
            byte[] bytes = new byte[SIZE];
            // Header bytes 0-26 stay zero in the returned array.
            bytes[27] = nCntSamples;
            if (sResult != null)
            {
                // At most 4 characters go into bytes 28-31. A shorter result leaves zeros after
                // it, and a longer one is cut.
                Encoding.ASCII.GetBytes(sResult, 0, Math.Min(sResult.Length, 4), bytes, 28);
            }
            if (sSampleId != null)
            {
                // At most 20 characters go into bytes 32-51, padded with zeros or cut the same
                // way.
                Encoding.ASCII.GetBytes(sSampleId, 0, Math.Min(sSampleId.Length, 20), bytes, 32);
            }
            return bytes;
        }
    }

    public struct SInclination
    {
        public short Alpha;
        public short Beta;
        public int AccelX;
        public int AccelY;
        public int AccelZ;
    }

    public struct SPowerInfo
    {
        public byte Status;
        public UInt16 Voltage;
        public short Current;
        public short Temp;
        public UInt16 CurrentMah;
        public UInt16 TotalMah;
        public UInt16 IRes;
        public byte Health;
    }

    public struct SHeaterChannelData
    {
        public short iTempCurrent;
        public short iTempSet;
        public UInt16 nPWM;
        public UInt16 nRawAdc;
        public ChannelControl tempControl;
    }

    public struct SHeaterChannelParam
    {
        public Int32 iP;
        public Int32 iI;
        public Int32 iD;
        public Int32 iIWindow;
        public UInt32 nILimit;
        public UInt32 nMaxPWM;
        public Int32 iTempOffset;
        public Int32 iTemp;
    }

    public struct SError
    {
        public UInt32 uTime;
        public UInt16 uErrorCode;
        public UInt16 uParams;
    }

    public enum ChannelControl : byte
    {
        /// <summary>
        /// Values are fixed explicitly. SHeaterChannelData.tempControl and HeatControl use this
        /// same type.
        /// </summary>
        Off = 0,
        Auto = 1,
        Manual = 2
    }

    public enum DisplayType : byte
    {
        /// <summary>
        /// Values are fixed explicitly, so reordering members keeps each byte's meaning.
        /// </summary>
        PingTimeSec = 0,
        LineNumber = 1,
        Sound = 2
    }

    // 0 refuses the action the device warns about
    public enum ConfirmType : byte
    {
        Refuse = 0,
        Proceed = 1,
        GetReason = 2
    }
}
