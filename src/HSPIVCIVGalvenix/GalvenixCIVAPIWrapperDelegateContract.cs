/*
 * Defines the public Galvenix operations, the severity levels passed to the native logger, and an
 * abstract base that links the two. Each public method forwards its arguments unchanged to a
 * protected abstract On... hook, and a subclass implements those hooks. The nested Cdecl delegate
 * types fix the native signatures that a subclass resolves from the library, so the parameter
 * order here must match the exports.
 */
using HSPIVAPIWrapper;
using System.Runtime.InteropServices;

namespace HSPIVCIVGalvenix
{
    /// <summary>
    /// Extends the common PIV wrapper interface with six operations, each returning a
    /// PIVAPIReturnCode instead of throwing.
    /// </summary>
    public interface GalvenixCIVAPIWrapper : IPIVAPIWrapper
    {
        // Change PIN.
        PIVAPIReturnCode ChangeAuthenticator(uint hCardHandle, byte[] pAuthenticators, uint authLength, byte[] newPinData, uint newPinDataLength);

        // Unblock PIN.
        PIVAPIReturnCode UnblockAuthenticator(uint hCardHandle, PIVPinType pinReference, byte[] pAuthenticators, uint authLength, byte[] newPinData, uint newPinDataLength);
        /// <summary>
        /// Moves a key from one key reference to another on the card given by hCardHandle. The flag
        /// decides whether the associated certificate moves too.
        /// </summary>
        PIVAPIReturnCode MoveContainer(uint hCardHandle, CIVKeyType keyReferenceSource, CIVKeyType keyReferenceTarget, bool moveAssociatedCertificate);
        PIVAPIReturnCode KeyZeroization(uint hCardHandle, CIVKeyType keyReference);
        /// <summary>
        /// pData is an in/out buffer, and pDataLength carries its length in and the returned length
        /// out.
        /// </summary>
        PIVAPIReturnCode SendApdu(uint hCardHandle, byte[] pCommandAPDU, uint commandAPDULength, ref byte[] pData, ref uint pDataLength, bool useSM = false);
        PIVAPIReturnCode InitializeLogger(GalvenixLoggingSeverity severity, string logPath);
    }

    /// <summary>
    /// The members take the implicit values 0 (none) to 6 (verbose) in this order. That integer is
    /// what reaches the native logger, so reordering or inserting members changes the level the
    /// library receives.
    /// </summary>
    public enum GalvenixLoggingSeverity
    {
        none,
        fatal,
        error,
        warning,
        info,
        debug,
        verbose
    };

    /// <summary>
    /// Holds no state of its own. Every public member is a one-line forwarder, so all behaviour,
    /// including locking and error mapping, lives in the subclass hooks.
    /// </summary>
    public abstract class GalvenixCIVAPIWrapperDelegateContract : PIVAPIWrapper, GalvenixCIVAPIWrapper
    {
        public PIVAPIReturnCode ChangeAuthenticator(uint hCardHandle, byte[] pAuthenticators, uint authLength, byte[] newPinData, uint newPinDataLength)
            => OnPIVChangeAuthenticator(hCardHandle, pAuthenticators, authLength, newPinData, newPinDataLength);

        public PIVAPIReturnCode UnblockAuthenticator(uint hCardHandle, PIVPinType pinReference, byte[] pAuthenticators, uint authLength, byte[] newPinData, uint newPinDataLength)
            => OnPIVUnblockAuthenticator(hCardHandle, pinReference, pAuthenticators, authLength, newPinData, newPinDataLength);

        public PIVAPIReturnCode MoveContainer(uint hCardHandle, CIVKeyType keyReferenceSource, CIVKeyType keyReferenceTarget, bool moveAssociatedCertificate)
            => OnPIVMoveContainer(hCardHandle, keyReferenceSource, keyReferenceTarget, moveAssociatedCertificate);

        public PIVAPIReturnCode KeyZeroization(uint hCardHandle, CIVKeyType keyReference)
            => OnPIVKeyZeroization(hCardHandle, keyReference);

        /// <summary>
        /// Passes both ref parameters through, so whatever the hook does with pData and pDataLength
        /// is visible to the caller.
        /// </summary>
        public PIVAPIReturnCode SendApdu(uint hCardHandle, byte[] pCommandAPDU, uint commandAPDULength, ref byte[] pData, ref uint pDataLength, bool useSM = false)
            => OnPIVSendApdu(hCardHandle, pCommandAPDU, commandAPDULength, ref pData, ref pDataLength, useSM);

        public PIVAPIReturnCode InitializeLogger(GalvenixLoggingSeverity severity, string logPath)
            => OnPIVInitializeLogger(severity, logPath);

        /// <summary>
        /// Cdecl must match the calling convention of the native exports. A mismatch corrupts the
        /// stack when the function pointer is called. Byte arrays are marshaled as pointers to
        /// their data, with separate length arguments.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected internal delegate PIVAPIReturnCode pivChangeAuthenticatorPtr(
                                                                     uint hCardHandle, byte[] pAuthenticators, uint authLength,
                                                                     byte[] newPinData, uint newPinDataLength);

        /// <summary>
        /// Called by ChangeAuthenticator with the same arguments. Implementations return the
        /// outcome as a code.
        /// </summary>
        protected abstract PIVAPIReturnCode OnPIVChangeAuthenticator(uint hCardHandle, byte[] pAuthenticators, uint authLength, byte[] newPinData, uint newPinDataLength);

        // Unblock Authenticator pin
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected internal delegate PIVAPIReturnCode pivUnblockAuthenticatorPtr(
                                                                      uint hCardHandle, PIVPinType pinReference, byte[] pAuthenticators, uint authLength,
                                                                      byte[] newPinData, uint newPinDataLength);

        protected abstract PIVAPIReturnCode OnPIVUnblockAuthenticator(uint hCardHandle, PIVPinType pinReference, byte[] pAuthenticators, uint authLength, byte[] newPinData, uint newPinDataLength);

        // MoveContainer
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected internal delegate PIVAPIReturnCode pivMoveContainerPtr(
                                                                   uint hCardHandle, CIVKeyType keyReferenceSource, CIVKeyType keyReferenceTarget, bool moveAssociatedCertificate);

        protected abstract PIVAPIReturnCode OnPIVMoveContainer(uint hCardHandle, CIVKeyType keyReferenceSource, CIVKeyType keyReferenceTarget, bool moveAssociatedCertificate);

        // KeyZeroization
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected internal delegate PIVAPIReturnCode pivKeyZeroizationPtr(uint hCardHandle, CIVKeyType keyReference);

        protected abstract PIVAPIReturnCode OnPIVKeyZeroization(uint hCardHandle, CIVKeyType keyReference);

        // SEND APDU.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected internal delegate PIVAPIReturnCode pivSendApduPtr(uint hCardHandle, byte[] pCommandAPDU, uint commandAPDULength,
                                                              [In, Out] byte[] pData, ref uint pDataLength, bool useSM);

        /// <summary>
        /// The hook takes pData by ref, while the native delegate declares it [In, Out] by value.
        /// The native side can fill the buffer but cannot hand back a new array.
        /// </summary>
        protected abstract PIVAPIReturnCode OnPIVSendApdu(uint hCardHandle, byte[] pCommandAPDU, uint commandAPDULength,
                                                             ref byte[] pData, ref uint pDataLength, bool useSM = false);

        // Initialize Logger.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected internal delegate PIVAPIReturnCode pivInitializeLoggerPtr(GalvenixLoggingSeverity severity, string logPath);

        /// <summary>
        /// Called by InitializeLogger. The severity enum and the path go to the matching native
        /// delegate.
        /// </summary>
        protected abstract PIVAPIReturnCode OnPIVInitializeLogger(GalvenixLoggingSeverity severity, string logPath);
    }
}
