/*
 * Turns the exported functions of an already loaded native library into callable delegates and
 * runs each PIV operation through them. OnMapDLLMethods first lets the base class do its mapping,
 * then resolves the six exports from the inherited _hModule, and OnUnMapDLLMethods drops them
 * again once the base unmap succeeds. Every operation method takes the inherited _guard lock,
 * checks _isLibraryLoaded and its own delegate, calls the native function and turns any failure
 * into a PIVAPIReturnCode that it logs. The delegates must therefore be mapped before any
 * operation can reach the library; until then the calls only return error codes.
 */
using System;
using HSUtils;
using HSPIVAPIWrapper;
using NLog;

namespace HSPIVCIVGalvenix
{
    /// <summary>
    /// Supplies the native-call bodies for the protected abstract hooks that the contract's public
    /// methods forward to, so callers never touch these delegates directly.
    /// </summary>
    public class GalvenixCIVAPIWrapperCore : GalvenixCIVAPIWrapperDelegateContract
    {
        /// <summary>
        /// Each delegate below is null until OnMapDLLMethods maps it, and OnUnMapDLLMethods sets it
        /// back to null. Every operation checks its delegate for null before calling it.
        /// </summary>
        protected pivChangeAuthenticatorPtr _pivChangeAuthenticatorDelegate;
        protected pivUnblockAuthenticatorPtr _pivUnblockAuthenticatorDelegate;
        protected pivMoveContainerPtr _pivMoveContainerDelegate;
        protected pivKeyZeroizationPtr _pivKeyZeroizationDelegate;
        protected pivSendApduPtr _pivSendApduDelegate;
        protected pivInitializeLoggerPtr _pivInitializeLoggerDelegate;

        /// <summary>
        /// Maps delegates only after base.OnMapDLLMethods returns RET_SUCCESS; any other base code
        /// is returned as is and no export is resolved. Exports are resolved in a fixed order, and
        /// the first failed mapping throws, so later exports are not tried. For example, if the
        /// move-container export is missing, the change and unblock delegates are already set when
        /// RET_WRAPPER_INVALID_LIBRARY comes back.
        /// </summary>
        protected override PIVAPIReturnCode OnMapDLLMethods()
        {
            // Holds the helper library's own result code, which is separate from the PIV code and
            // only shows up in the error message text.
            CommonReturnCode resultCode = CommonReturnCode.CRET_APIWRAPPER_RESULT_SUCCESS;
            PIVAPIReturnCode retCode = PIVAPIReturnCode.RET_SUCCESS;

            try
            {
                retCode = base.OnMapDLLMethods();
                if (retCode == PIVAPIReturnCode.RET_SUCCESS)
                {
                    // A non-success common code becomes a PIVAPIException carrying
                    // RET_WRAPPER_INVALID_LIBRARY. The catch below then returns that code, and the
                    // export name and common code go into the logged message.
                    resultCode = Utilities.mapDLLFuncPtrToDelegate<pivChangeAuthenticatorPtr>(_hModule, GalvenixCIVAPIProcResources.DLLEXPORT_PIVCHANGEAUTHENTICATOR, ref _pivChangeAuthenticatorDelegate);
                    if (resultCode != CommonReturnCode.CRET_APIWRAPPER_RESULT_SUCCESS)
                        throw new PIVAPIException(string.Format(GalvenixCIVAPIProcResources.FAILEDTOMAPDELEGATE, GalvenixCIVAPIProcResources.DLLEXPORT_PIVCHANGEAUTHENTICATOR) + " Common Error Code: " + resultCode.ToStringValue(), PIVAPIReturnCode.RET_WRAPPER_INVALID_LIBRARY);
                    resultCode = Utilities.mapDLLFuncPtrToDelegate<pivUnblockAuthenticatorPtr>(_hModule, GalvenixCIVAPIProcResources.DLLEXPORT_PIVUNBLOCKAUTHENTICATOR, ref _pivUnblockAuthenticatorDelegate);
                    if (resultCode != CommonReturnCode.CRET_APIWRAPPER_RESULT_SUCCESS)
                        throw new PIVAPIException(string.Format(GalvenixCIVAPIProcResources.FAILEDTOMAPDELEGATE, GalvenixCIVAPIProcResources.DLLEXPORT_PIVUNBLOCKAUTHENTICATOR) + " Common Error Code: " + resultCode.ToStringValue(), PIVAPIReturnCode.RET_WRAPPER_INVALID_LIBRARY);
                    resultCode = Utilities.mapDLLFuncPtrToDelegate<pivMoveContainerPtr>(_hModule, GalvenixCIVAPIProcResources.DLLEXPORT_PIVMOVECONTAINER, ref _pivMoveContainerDelegate);
                    if (resultCode != CommonReturnCode.CRET_APIWRAPPER_RESULT_SUCCESS)
                        throw new PIVAPIException(string.Format(GalvenixCIVAPIProcResources.FAILEDTOMAPDELEGATE, GalvenixCIVAPIProcResources.DLLEXPORT_PIVMOVECONTAINER) + " Common Error Code: " + resultCode.ToStringValue(), PIVAPIReturnCode.RET_WRAPPER_INVALID_LIBRARY);
                    resultCode = Utilities.mapDLLFuncPtrToDelegate<pivKeyZeroizationPtr>(_hModule, GalvenixCIVAPIProcResources.DLLEXPORT_PIVKEYZEROIZATION, ref _pivKeyZeroizationDelegate);
                    if (resultCode != CommonReturnCode.CRET_APIWRAPPER_RESULT_SUCCESS)
                        throw new PIVAPIException(string.Format(GalvenixCIVAPIProcResources.FAILEDTOMAPDELEGATE, GalvenixCIVAPIProcResources.DLLEXPORT_PIVKEYZEROIZATION) + " Common Error Code: " + resultCode.ToStringValue(), PIVAPIReturnCode.RET_WRAPPER_INVALID_LIBRARY);
                    resultCode = Utilities.mapDLLFuncPtrToDelegate<pivSendApduPtr>(_hModule, GalvenixCIVAPIProcResources.DLLEXPORT_PIVSENDAPDU, ref _pivSendApduDelegate);
                    if (resultCode != CommonReturnCode.CRET_APIWRAPPER_RESULT_SUCCESS)
                        throw new PIVAPIException(string.Format(GalvenixCIVAPIProcResources.FAILEDTOMAPDELEGATE, GalvenixCIVAPIProcResources.DLLEXPORT_PIVSENDAPDU) + " Common Error Code: " + resultCode.ToStringValue(), PIVAPIReturnCode.RET_WRAPPER_INVALID_LIBRARY);
                    resultCode = Utilities.mapDLLFuncPtrToDelegate<pivInitializeLoggerPtr>(_hModule, GalvenixCIVAPIProcResources.DLLEXPORT_PIVINITIALIZELOGGER, ref _pivInitializeLoggerDelegate);
                    if (resultCode != CommonReturnCode.CRET_APIWRAPPER_RESULT_SUCCESS)
                        throw new PIVAPIException(string.Format(GalvenixCIVAPIProcResources.FAILEDTOMAPDELEGATE, GalvenixCIVAPIProcResources.DLLEXPORT_PIVINITIALIZELOGGER) + " Common Error Code: " + resultCode.ToStringValue(), PIVAPIReturnCode.RET_WRAPPER_INVALID_LIBRARY);
                }
            }
            catch (Exception e)
            {
                // The types are compared exactly with GetType(), so a subclass of CommonException
                // or PIVAPIException falls through to the generic branch.
                string errorMessage = string.Empty;
                if (e.GetType() == typeof(CommonException))
                {
                    errorMessage = "Common Exception occurred - " + e.Message;
                    retCode = PIVAPIReturnCode.RET_WRAPPER_UNKNOWN_ERROR;
                }
                else if (e.GetType() == typeof(PIVAPIException))
                {
                    // Uses the code carried by the exception, such as RET_WRAPPER_INVALID_LIBRARY
                    // from a failed mapping above.
                    retCode = (e as PIVAPIException).ReturnCode;
                    errorMessage = "PIV API Exception Occurred - " + e.Message;
                }
                else
                    errorMessage = "Exception occurred - " + e.Message + ".";

                // If an exception is thrown after the base call succeeded, retCode still reads
                // RET_SUCCESS in the generic branch. This forces it to an error, so a caught
                // exception never reports success.
                if (retCode == PIVAPIReturnCode.RET_SUCCESS)
                    retCode = PIVAPIReturnCode.RET_WRAPPER_UNKNOWN_ERROR;

                // Logs through a logger obtained from LogManager here, not through the inherited
                // _logger that the operation methods use.
                LogManager.GetCurrentClassLogger()?.Error(errorMessage);
            }
            return retCode;
        }

        /// <summary>
        /// Clears the delegates only when the base unmap succeeds. After a failed base unmap the
        /// delegates keep their previous values.
        /// </summary>
        protected override PIVAPIReturnCode OnUnMapDLLMethods()
        {
            PIVAPIReturnCode retCode = base.OnUnMapDLLMethods();
            if (retCode == PIVAPIReturnCode.RET_SUCCESS)
            {
                _pivChangeAuthenticatorDelegate = null;
                _pivUnblockAuthenticatorDelegate = null;
                _pivMoveContainerDelegate = null;
                _pivKeyZeroizationDelegate = null;
                _pivSendApduDelegate = null;
                _pivInitializeLoggerDelegate = null;
            }
            return retCode;
        }

        /// <summary>
        /// Shares one shape with every operation below: take the lock, validate, call native, and
        /// turn each failure into a returned code instead of an exception. Of these operations,
        /// only this one rejects a null array argument before the call. newPinData reaches the
        /// native function unchecked.
        /// </summary>
        protected override PIVAPIReturnCode OnPIVChangeAuthenticator(uint hCardHandle, byte[] pAuthenticators, uint authLength, byte[] newPinData, uint newPinDataLength)
        {
            PIVAPIReturnCode retCode = PIVAPIReturnCode.RET_SUCCESS;
            // Holding _guard across the checks and the native call stops another thread from
            // unmapping the delegate between the null check and the call. It also runs only one
            // operation at a time on each wrapper.
            lock (_guard)
            {
                try
                {
                    // The load check comes first, so an unloaded library reports
                    // RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR even when the delegate is also null.
                    if (_isLibraryLoaded == false)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.CIVAPIDLLNOTLOADED, PIVAPIReturnCode.RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR);
                    if (pAuthenticators == null)
                        throw new PIVAPIException("pAuthenticators argument Invalid", PIVAPIReturnCode.RET_WRAPPER_UTIL_INVALID_ARGS);
                    if (_pivChangeAuthenticatorDelegate == null)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.PIVCHANGEAUTHENTICATOR_DELEGATE_ISNULL, PIVAPIReturnCode.RET_WRAPPER_DLLIMPORT_FUNCTION_NULL);
                    // A native failure is rethrown with its own code, so the single catch logs it
                    // and returns it unchanged. For example, a native non-success code X becomes
                    // PIVAPIException(..., X), and the method returns X.
                    retCode = _pivChangeAuthenticatorDelegate(hCardHandle, pAuthenticators, authLength, newPinData, newPinDataLength);
                    if (retCode != PIVAPIReturnCode.RET_SUCCESS)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.PIVCHANGEAUTHENTICATOR_FAILED, retCode);
                }
                catch (Exception e)
                {
                    // Maps exceptions to codes: a PIVAPIException keeps its carried code, and
                    // anything else, including a marshaling error from the native call, becomes
                    // RET_WRAPPER_UNKNOWN_ERROR. The message is logged, and the method still
                    // returns normally.
                    string errorMessage = null;
                    if (e.GetType() == typeof(PIVAPIException))
                    {
                        retCode = (e as PIVAPIException).ReturnCode;
                        errorMessage = "PIV API Exception Occurred - " + e.Message;
                    }
                    else
                    {
                        retCode = PIVAPIReturnCode.RET_WRAPPER_UNKNOWN_ERROR;
                        errorMessage = "Exception Occurred - " + e.Message + ".";
                    }
                    _logger.Error(errorMessage);
                }
            }

            return retCode;
        }

        /// <summary>
        /// Follows the same lock, check, call and map pattern as OnPIVChangeAuthenticator. The
        /// arrays and lengths reach the native function as given, with no argument check in this
        /// method.
        /// </summary>
        protected override PIVAPIReturnCode OnPIVUnblockAuthenticator(uint hCardHandle, PIVPinType pinReference, byte[] pAuthenticators, uint authLength, byte[] newPinData, uint newPinDataLength)
        {
            PIVAPIReturnCode retCode = PIVAPIReturnCode.RET_SUCCESS;
            lock (_guard)
            {
                try
                {
                    // This is the same load-before-delegate check order as in the other
                    // operations.
                    if (_isLibraryLoaded == false)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.CIVAPIDLLNOTLOADED, PIVAPIReturnCode.RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR);
                    if (_pivUnblockAuthenticatorDelegate == null)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.PIVUNBLOCKAUTHENTICATOR_DELEGATE_ISNULL, PIVAPIReturnCode.RET_WRAPPER_DLLIMPORT_FUNCTION_NULL);
                    // pinReference is passed through as its enum value, with no check on which PIN
                    // type it names.
                    retCode = _pivUnblockAuthenticatorDelegate(hCardHandle, pinReference, pAuthenticators, authLength, newPinData, newPinDataLength);
                    if (retCode != PIVAPIReturnCode.RET_SUCCESS)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.PIVUNBLOCKAUTHENTICATOR_FAILED, retCode);
                }
                catch (Exception e)
                {
                    string errorMessage = null;
                    if (e.GetType() == typeof(PIVAPIException))
                    {
                        retCode = (e as PIVAPIException).ReturnCode;
                        errorMessage = "PIV API Exception Occurred - " + e.Message;
                    }
                    else
                    {
                        retCode = PIVAPIReturnCode.RET_WRAPPER_UNKNOWN_ERROR;
                        errorMessage = "Exception Occurred - " + e.Message + ".";
                    }
                    _logger.Error(errorMessage);
                }
            }

            return retCode;
        }

        /// <summary>
        /// Follows the same pattern. The source and target key references and the certificate flag
        /// go straight to the native export, and any checks on them happen there.
        /// </summary>
        protected override PIVAPIReturnCode OnPIVMoveContainer(uint hCardHandle, CIVKeyType keyReferenceSource, CIVKeyType keyReferenceTarget, bool moveAssociatedCertificate)
        {
            PIVAPIReturnCode retCode = PIVAPIReturnCode.RET_SUCCESS;
            lock (_guard)
            {
                try
                {
                    if (_isLibraryLoaded == false)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.CIVAPIDLLNOTLOADED, PIVAPIReturnCode.RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR);
                    if (_pivMoveContainerDelegate == null)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.PIVMOVECONTAINER_DELEGATE_ISNULL, PIVAPIReturnCode.RET_WRAPPER_DLLIMPORT_FUNCTION_NULL);
                    // bool is marshaled with the default rules for the delegate parameter, because
                    // the delegate declares no MarshalAs.
                    retCode = _pivMoveContainerDelegate(hCardHandle, keyReferenceSource, keyReferenceTarget, moveAssociatedCertificate);
                    if (retCode != PIVAPIReturnCode.RET_SUCCESS)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.PIVMOVECONTAINER_FAILED, retCode);
                }
                catch (Exception e)
                {
                    string errorMessage = null;
                    if (e.GetType() == typeof(PIVAPIException))
                    {
                        retCode = (e as PIVAPIException).ReturnCode;
                        errorMessage = "PIV API Exception Occurred - " + e.Message;
                    }
                    else
                    {
                        retCode = PIVAPIReturnCode.RET_WRAPPER_UNKNOWN_ERROR;
                        errorMessage = "Exception Occurred - " + e.Message + ".";
                    }
                    _logger.Error(errorMessage);
                }
            }

            return retCode;
        }

        /// <summary>
        /// Follows the same pattern for a single key reference. The native return code, either
        /// success or the failure code, is what the caller sees.
        /// </summary>
        protected override PIVAPIReturnCode OnPIVKeyZeroization(uint hCardHandle, CIVKeyType keyReference)
        {
            PIVAPIReturnCode retCode = PIVAPIReturnCode.RET_SUCCESS;
            lock (_guard)
            {
                try
                {
                    if (_isLibraryLoaded == false)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.CIVAPIDLLNOTLOADED, PIVAPIReturnCode.RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR);
                    if (_pivKeyZeroizationDelegate == null)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.PIVKEYZEROIZATION_DELEGATE_ISNULL, PIVAPIReturnCode.RET_WRAPPER_DLLIMPORT_FUNCTION_NULL);
                    retCode = _pivKeyZeroizationDelegate(hCardHandle, keyReference);
                    if (retCode != PIVAPIReturnCode.RET_SUCCESS)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.PIVKEYZEROIZATION_FAILED, retCode);
                }
                catch (Exception e)
                {
                    string errorMessage = null;
                    if (e.GetType() == typeof(PIVAPIException))
                    {
                        retCode = (e as PIVAPIException).ReturnCode;
                        errorMessage = "PIV API Exception Occurred - " + e.Message;
                    }
                    else
                    {
                        retCode = PIVAPIReturnCode.RET_WRAPPER_UNKNOWN_ERROR;
                        errorMessage = "Exception Occurred - " + e.Message + ".";
                    }
                    _logger.Error(errorMessage);
                }
            }

            return retCode;
        }

        /// <summary>
        /// The caller must supply a pData buffer, and pDataLength holds its length on entry. The
        /// native function writes into that array and updates pDataLength through the ref. pData is
        /// passed to the delegate by value and never reassigned, so the caller's array reference is
        /// never replaced, even though the parameter is declared ref.
        /// </summary>
        protected override PIVAPIReturnCode OnPIVSendApdu(uint hCardHandle, byte[] pCommandAPDU, uint commandAPDULength, ref byte[] pData, ref uint pDataLength, bool useSM = false)
        {
            PIVAPIReturnCode retCode = PIVAPIReturnCode.RET_SUCCESS;
            lock (_guard)
            {
                try
                {
                    if (_isLibraryLoaded == false)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.CIVAPIDLLNOTLOADED, PIVAPIReturnCode.RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR);
                    if (_pivSendApduDelegate == null)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.PIVSENDAPDU_DELEGATE_ISNULL, PIVAPIReturnCode.RET_WRAPPER_DLLIMPORT_FUNCTION_NULL);
                    // The [In, Out] attribute on the delegate's pData copies the native writes
                    // back into the caller's array. The ref on pDataLength brings back the native
                    // length.
                    retCode = _pivSendApduDelegate(hCardHandle, pCommandAPDU, commandAPDULength, pData, ref pDataLength, useSM);
                    if (retCode != PIVAPIReturnCode.RET_SUCCESS)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.PIVSENDAPDU_FAILED, retCode);
                }
                catch (Exception e)
                {
                    string errorMessage = null;
                    if (e.GetType() == typeof(PIVAPIException))
                    {
                        retCode = (e as PIVAPIException).ReturnCode;
                        errorMessage = "PIV API Exception Occurred - " + e.Message;
                    }
                    else
                    {
                        retCode = PIVAPIReturnCode.RET_WRAPPER_UNKNOWN_ERROR;
                        errorMessage = "Exception Occurred - " + e.Message + ".";
                    }
                    _logger.Error(errorMessage);
                }
            }

            return retCode;
        }

        /// <summary>
        /// Follows the same pattern. The severity is passed as its enum integer, and logPath uses
        /// the default string marshaling for the delegate.
        /// </summary>
        protected override PIVAPIReturnCode OnPIVInitializeLogger(GalvenixLoggingSeverity severity, string logPath)
        {
            PIVAPIReturnCode retCode = PIVAPIReturnCode.RET_SUCCESS;
            lock (_guard)
            {
                try
                {
                    if (_isLibraryLoaded == false)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.CIVAPIDLLNOTLOADED, PIVAPIReturnCode.RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR);
                    if (_pivInitializeLoggerDelegate == null)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.PIVINITIALIZELOGGER_DELEGATE_ISNULL, PIVAPIReturnCode.RET_WRAPPER_DLLIMPORT_FUNCTION_NULL);
                    // The library must already be loaded and mapped, because this call goes
                    // through the same guard and checks as every other operation.
                    retCode = _pivInitializeLoggerDelegate(severity, logPath);
                    if (retCode != PIVAPIReturnCode.RET_SUCCESS)
                        throw new PIVAPIException(GalvenixCIVAPIProcResources.PIVINITIALIZELOGGER_FAILED, retCode);
                }
                catch (Exception e)
                {
                    string errorMessage = null;
                    if (e.GetType() == typeof(PIVAPIException))
                    {
                        retCode = (e as PIVAPIException).ReturnCode;
                        errorMessage = "PIV API Exception Occurred - " + e.Message;
                    }
                    else
                    {
                        retCode = PIVAPIReturnCode.RET_WRAPPER_UNKNOWN_ERROR;
                        errorMessage = "Exception Occurred - " + e.Message + ".";
                    }
                    _logger.Error(errorMessage);
                }
            }

            return retCode;
        }
    }
}
