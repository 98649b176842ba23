/*
 * Defines the numbers shared with the native library: return codes, PIN references, key
 * references, and an exception that carries a return code. The enums are int-backed, so each
 * member casts to and from the library's integer. The tests cast library codes such as 2 or 6
 * straight into PIVAPIReturnCode, which works because an enum cast does not check membership.
 */
using System;

namespace HSPIVAPIWrapper
{
    // Codes that the native library returns pass through unchanged; the wrapper's own start at 0x1000.
    public enum PIVAPIReturnCode : int
    {
        RET_SUCCESS = 0,
        RET_WRAPPER_INVALID_LIBRARY = 0x1000,
        RET_WRAPPER_UNKNOWN_ERROR = 0x1001,
        /// <summary>
        /// Returned when the library file fails to load, and also when unloading or calling a
        /// wrapper that has nothing loaded.
        /// </summary>
        RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR = 0x1002,
        RET_WRAPPER_UTIL_INVALID_ARGS = 0x1003,
        RET_WRAPPER_DLLIMPORT_FUNCTION_NULL = 0x1004,
    }

    // PIN key references, NIST SP 800-73-4.
    public enum PIVPinType : int
    {
        GLOBAL_PIN = 0x00,
        /// <summary>
        /// The tests pass 0x80 and 0x81 as key reference bytes inside PIN and PUK authenticators,
        /// matching these values.
        /// </summary>
        LOCAL_PIN = 0x80,
        PUK = 0x81,
    }

    // Key references, NIST SP 800-73-4.
    public enum CIVKeyType : int
    {
        PIV_AUTHENTICATION = 0x9A,
        DIGITAL_SIGNATURE = 0x9C,
        KEY_MANAGEMENT = 0x9D,
        CARD_AUTHENTICATION = 0x9E,
        RETIRED_KEY_MANAGEMENT_1 = 0x82,
        RETIRED_KEY_MANAGEMENT_2 = 0x83,
        RETIRED_KEY_MANAGEMENT_3 = 0x84,
        RETIRED_KEY_MANAGEMENT_4 = 0x85,
        RETIRED_KEY_MANAGEMENT_5 = 0x86,
        RETIRED_KEY_MANAGEMENT_6 = 0x87,
        RETIRED_KEY_MANAGEMENT_7 = 0x88,
        RETIRED_KEY_MANAGEMENT_8 = 0x89,
        RETIRED_KEY_MANAGEMENT_9 = 0x8A,
        RETIRED_KEY_MANAGEMENT_10 = 0x8B,
        RETIRED_KEY_MANAGEMENT_11 = 0x8C,
        RETIRED_KEY_MANAGEMENT_12 = 0x8D,
        RETIRED_KEY_MANAGEMENT_13 = 0x8E,
        RETIRED_KEY_MANAGEMENT_14 = 0x8F,
        RETIRED_KEY_MANAGEMENT_15 = 0x90,
        RETIRED_KEY_MANAGEMENT_16 = 0x91,
        RETIRED_KEY_MANAGEMENT_17 = 0x92,
        RETIRED_KEY_MANAGEMENT_18 = 0x93,
        RETIRED_KEY_MANAGEMENT_19 = 0x94,
        RETIRED_KEY_MANAGEMENT_20 = 0x95,
    }

    public class PIVAPIException : Exception
    {
        public PIVAPIException(string message, PIVAPIReturnCode returnCode) : base(message)
        {
            ReturnCode = returnCode;
        }

        public PIVAPIReturnCode ReturnCode { get; }
    }
}
