/*
 * Manages one native library handle. LoadLibrary opens the file and then calls the OnMapDLLMethods
 * hook, and UnloadLibrary calls OnUnMapDLLMethods before freeing the handle. Derived classes
 * override the two hooks to bind and release exports through _hModule, which is already set when
 * the map hook runs. Both public calls hold _guard, so a load and an unload never interleave.
 * _isLibraryLoaded turns true only after mapping succeeds.
 */
using System;
using System.Runtime.InteropServices;
using NLog;

namespace HSPIVAPIWrapper
{
    public interface IPIVAPIWrapper
    {
        PIVAPIReturnCode LoadLibrary(string libraryPath);
        PIVAPIReturnCode UnloadLibrary();
    }

    // Loads a native PIV library and lets the derived wrapper map its exports.
    public abstract class PIVAPIWrapper : IPIVAPIWrapper
    {
        protected IntPtr _hModule = IntPtr.Zero;
        protected readonly object _guard = new object();
        protected bool _isLibraryLoaded = false;
        protected Logger _logger;

        protected PIVAPIWrapper()
        {
            // GetType() returns the runtime type, so the logger is named after the derived
            // wrapper, not after this base class.
            _logger = LogManager.GetLogger(GetType().FullName);
        }

        protected virtual PIVAPIReturnCode OnMapDLLMethods()
        {
            return PIVAPIReturnCode.RET_SUCCESS;
        }

        protected virtual PIVAPIReturnCode OnUnMapDLLMethods()
        {
            return PIVAPIReturnCode.RET_SUCCESS;
        }

        public PIVAPIReturnCode LoadLibrary(string libraryPath)
        {
            lock (_guard)
            {
                try
                {
                    _hModule = NativeLibrary.Load(libraryPath);
                }
                catch (Exception e)
                {
                    _logger.Error("Unable to load library " + libraryPath + " - " + e.Message);
                    return PIVAPIReturnCode.RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR;
                }
                PIVAPIReturnCode retCode = OnMapDLLMethods();
                if (retCode == PIVAPIReturnCode.RET_SUCCESS)
                    _isLibraryLoaded = true;
                else
                {
                    _logger.Error("Unable to map library " + libraryPath + " - " + retCode);
                    // Freeing on a failed map means no half-bound library stays open, and a later
                    // UnloadLibrary is refused.
                    NativeLibrary.Free(_hModule);
                    _hModule = IntPtr.Zero;
                }
                return retCode;
            }
        }

        public PIVAPIReturnCode UnloadLibrary()
        {
            lock (_guard)
            {
                if (_isLibraryLoaded == false)
                {
                    _logger.Error("No library is loaded");
                    return PIVAPIReturnCode.RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR;
                }
                PIVAPIReturnCode retCode = OnUnMapDLLMethods();
                // The handle is freed even when the unmap hook fails, but the caller still gets
                // the hook's code.
                NativeLibrary.Free(_hModule);
                _hModule = IntPtr.Zero;
                _isLibraryLoaded = false;
                return retCode;
            }
        }
    }
}
