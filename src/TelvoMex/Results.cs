using System.Collections.Generic;

namespace TelvoMex
{
    // Any other value is the code the device sent back
    public enum Result : byte
    {
        Success = 0,
        TransactError = 1
    }

    public enum GP_Result : byte { Success = 0 }      // Points
    public enum GAI_Result : byte { Success = 0 }     // Get assay info
    public enum WA_Result : byte { Success = 0 }      // Write assay
    public enum SAS_Result : byte { Success = 0 }     // Set assay status
    public enum S_Result : byte { Success = 0 }       // Test state
    public enum E_Result : byte { Success = 0 }       // Errors
    public enum SDD_Result : byte { Success = 0 }     // Displayed data
    public enum H_Result : byte { Success = 0 }       // Heater
    public enum DC_Result : byte { Success = 0 }      // Detector control

    public static class Error
    {
        public const Result Success = Result.Success;
    }

    // Localization keys of the device error codes (SDeviceStatus.uLastError)
    public static class Errors
    {
        public const string UNKNOWN = "error unknown";

        static readonly Dictionary<int, string> _tags = new Dictionary<int, string>
        {
            { 0x0001, "error internal" },
            { 0x0101, "error heater" },
            { 0x0102, "error temperature" },
            { 0x0201, "error detector" },
            { 0x0301, "error cartridge" },
            { 0x0401, "error battery" },
            { 0x0501, "error inclination" },
            { 0x0601, "error memory" }
        };

        public static string GetTag(int code)
        {
            string tag;
            return _tags.TryGetValue(code, out tag) ? tag : UNKNOWN;
        }
    }
}
