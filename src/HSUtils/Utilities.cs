/*
 * Turns one named export of a loaded library into a callable delegate of type T. A zero handle or
 * a missing export yields a CommonReturnCode and leaves functionDelegate untouched. Only a pointer
 * that cannot be marshalled to T throws, as a CommonException that wraps the cause.
 */
using System;
using System.Runtime.InteropServices;

namespace HSUtils
{
    public static class Utilities
    {
        // Maps the export procName of the library loaded at hModule onto the delegate type T.
        public static CommonReturnCode mapDLLFuncPtrToDelegate<T>(IntPtr hModule, string procName, ref T functionDelegate) where T : Delegate
        {
            if (hModule == IntPtr.Zero)
                return CommonReturnCode.CRET_APIWRAPPER_INVALID_MODULE_HANDLE;
            if (!NativeLibrary.TryGetExport(hModule, procName, out IntPtr procAddress))
                return CommonReturnCode.CRET_APIWRAPPER_PROC_NOT_FOUND;
            try
            {
                functionDelegate = Marshal.GetDelegateForFunctionPointer<T>(procAddress);
            }
            catch (Exception e)
            {
                throw new CommonException("Unable to map " + procName + " to " + typeof(T).Name, e);
            }
            return CommonReturnCode.CRET_APIWRAPPER_RESULT_SUCCESS;
        }
    }
}
