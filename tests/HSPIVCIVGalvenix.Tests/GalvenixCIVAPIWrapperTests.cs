/*
 * Exercises the wrapper end to end against a native library file placed beside the test assembly.
 * Each test instance loads the file in its constructor and unloads it in Dispose, which xUnit runs
 * around every test. Helpers build raw commands and authenticator blocks, so results are checked
 * through both wrapper return codes and card status words. The card handle comes from a static
 * counter that is bumped as each instance is built, so a PIN change or a key move made in one test
 * is not seen by another.
 */
using System;
using System.IO;
using System.Text;
using HSPIVAPIWrapper;
using HSPIVCIVGalvenix;
using HSUtils;
using Xunit;

namespace HSPIVCIVGalvenix.Tests
{
    // Each test runs on a card of its own in the stand-in library (stubs/GalvenixCIVAPI).
    public class GalvenixCIVAPIWrapperTests : IDisposable
    {
        // The stand-in library's own return codes, handed back unchanged by the wrapper.
        const PIVAPIReturnCode AuthenticationFailed = (PIVAPIReturnCode)2;
        const PIVAPIReturnCode ObjectNotFound = (PIVAPIReturnCode)6;
        const PIVAPIReturnCode BufferTooSmall = (PIVAPIReturnCode)7;
        const PIVAPIReturnCode LogFileNotOpened = (PIVAPIReturnCode)8;

        static readonly string LibraryPath = Path.Combine(AppContext.BaseDirectory, "libGalvenixCIVAPI.so");
        static uint _nextCard = 1;

        readonly GalvenixCIVAPIWrapper _wrapper = new GalvenixCIVAPIWrapperCore();
        readonly uint _card = _nextCard++;

        public GalvenixCIVAPIWrapperTests()
        {
            Assert.Equal(PIVAPIReturnCode.RET_SUCCESS, _wrapper.LoadLibrary(LibraryPath));
        }

        public void Dispose()
        {
            _wrapper.UnloadLibrary();
        }

        /// <summary>
        /// Builds a TLV block: outer tag 0x67 with length 5 + n, then 0x83 0x01 and the key
        /// reference, then 0x81 with the PIN length n, then the n ASCII bytes. For "123456" the
        /// block is 13 bytes and the outer length byte is 11.
        /// </summary>
        static byte[] Authenticator(byte keyReference, string value)
        {
            byte[] pin = Encoding.ASCII.GetBytes(value);
            byte[] auth = new byte[7 + pin.Length];
            new byte[] { 0x67, (byte)(5 + pin.Length), 0x83, 0x01, keyReference, 0x81, (byte)pin.Length }.CopyTo(auth, 0);
            pin.CopyTo(auth, 7);
            return auth;
        }

        PIVAPIReturnCode ChangePin(byte keyReference, string oldPin, string newPin)
        {
            byte[] auth = Authenticator(keyReference, oldPin);
            byte[] pin = Encoding.ASCII.GetBytes(newPin);
            // Only the old PIN goes inside an authenticator; the new PIN is passed as raw ASCII
            // bytes.
            return _wrapper.ChangeAuthenticator(_card, auth, (uint)auth.Length, pin, (uint)pin.Length);
        }

        byte[] Send(params byte[] command)
        {
            // length goes in as the capacity of 64 and comes back as the number of bytes written,
            // which the slice uses to drop unused space. Any wrapper failure fails the test here.
            byte[] response = new byte[64];
            uint length = (uint)response.Length;
            Assert.Equal(PIVAPIReturnCode.RET_SUCCESS, _wrapper.SendApdu(_card, command, (uint)command.Length, ref response, ref length));
            return response[..(int)length];
        }

        byte[] Verify(string pin)
        {
            byte[] data = Encoding.ASCII.GetBytes(pin);
            byte[] command = new byte[5 + data.Length];
            // The header byte 0x80 equals the LOCAL_PIN reference, and the next byte is the PIN
            // length, so "654321" gives an 11-byte command.
            new byte[] { 0x00, 0x20, 0x00, 0x80, (byte)data.Length }.CopyTo(command, 0);
            data.CopyTo(command, 5);
            return Send(command);
        }

        byte[] GetCertificate(byte tag) => Send(0x00, 0xCB, 0x3F, 0xFF, 0x05, 0x5C, 0x03, 0x5F, 0xC1, tag);

        [Fact]
        public void LoadLibrary_RefusesLibraryWithoutTheExportsAndMissingPath()
        {
            GalvenixCIVAPIWrapper other = new GalvenixCIVAPIWrapperCore();
            // This system library loads but lacks the expected exports, so the error comes from
            // mapping, not from loading.
            Assert.Equal(PIVAPIReturnCode.RET_WRAPPER_INVALID_LIBRARY, other.LoadLibrary("libm.so.6"));
            Assert.Equal(PIVAPIReturnCode.RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR, other.LoadLibrary(Path.Combine(AppContext.BaseDirectory, "missing.so")));
            // Both loads failed and left nothing loaded, so calls and UnloadLibrary on this
            // instance get the load/unmap error.
            Assert.Equal(PIVAPIReturnCode.RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR, other.KeyZeroization(_card, CIVKeyType.DIGITAL_SIGNATURE));
            Assert.Equal(PIVAPIReturnCode.RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR, other.UnloadLibrary());
        }

        [Fact]
        public void UnloadLibrary_LaterCallsAreRefused()
        {
            Assert.Equal(PIVAPIReturnCode.RET_SUCCESS, _wrapper.UnloadLibrary());
            Assert.Equal(PIVAPIReturnCode.RET_WRAPPER_DLLLIBRARY_LOAD_UNMAP_ERROR, _wrapper.KeyZeroization(_card, CIVKeyType.DIGITAL_SIGNATURE));
            // Reloading leaves the wrapper loaded, so Dispose's UnloadLibrary finds a library
            // instead of logging that none is loaded.
            Assert.Equal(PIVAPIReturnCode.RET_SUCCESS, _wrapper.LoadLibrary(LibraryPath));
        }

        [Fact]
        public void ChangeAuthenticator_NewPinVerifies()
        {
            Assert.Equal(PIVAPIReturnCode.RET_SUCCESS, ChangePin(0x80, "123456", "654321"));
            Assert.Equal(new byte[] { 0x90, 0x00 }, Verify("654321"));
        }

        [Fact]
        public void ChangeAuthenticator_WrongOldPinOrNullAuthenticatorFails()
        {
            // A wrong old PIN must leave the stored PIN unchanged, which verifying the original
            // value next confirms.
            Assert.Equal(AuthenticationFailed, ChangePin(0x80, "000000", "654321"));
            Assert.Equal(new byte[] { 0x90, 0x00 }, Verify("123456"));
            // A null authenticator gets the wrapper's own argument code rather than a library
            // code.
            Assert.Equal(PIVAPIReturnCode.RET_WRAPPER_UTIL_INVALID_ARGS, _wrapper.ChangeAuthenticator(_card, null, 0, new byte[6], 6));
        }

        [Fact]
        public void UnblockAuthenticator_BlockedPinTakesNewValueWithPuk()
        {
            // Three wrong tries block the PIN, after which even the right PIN answers status 69
            // 83.
            for (int i = 0; i < 3; i++)
                Verify("000000");
            Assert.Equal(new byte[] { 0x69, 0x83 }, Verify("123456"));
            byte[] newPin = Encoding.ASCII.GetBytes("24680246");
            byte[] wrongPuk = Authenticator(0x81, "87654321");
            Assert.Equal(AuthenticationFailed, _wrapper.UnblockAuthenticator(_card, PIVPinType.LOCAL_PIN, wrongPuk, (uint)wrongPuk.Length, newPin, (uint)newPin.Length));
            // The PUK travels in an authenticator with reference 0x81, while the new PIN stays raw
            // and may differ in length, here 8 digits.
            byte[] puk = Authenticator(0x81, "12345678");
            Assert.Equal(PIVAPIReturnCode.RET_SUCCESS, _wrapper.UnblockAuthenticator(_card, PIVPinType.LOCAL_PIN, puk, (uint)puk.Length, newPin, (uint)newPin.Length));
            Assert.Equal(new byte[] { 0x90, 0x00 }, Verify("24680246"));
        }

        [Fact]
        public void MoveContainer_MovesKeyAndCertificate()
        {
            Assert.Equal(PIVAPIReturnCode.RET_SUCCESS, _wrapper.MoveContainer(_card, CIVKeyType.KEY_MANAGEMENT, CIVKeyType.RETIRED_KEY_MANAGEMENT_1, true));
            // Expected reply: 0x53, length 7, the seven ASCII bytes, then status 90 00.
            byte[] certificate = [0x53, 0x07, .. Encoding.ASCII.GetBytes("CERT-9D"), 0x90, 0x00];
            Assert.Equal(certificate, GetCertificate(0x0D));
            // The read with tag byte 0x0B now answers 6A 82, showing the certificate was moved
            // rather than copied.
            Assert.Equal(new byte[] { 0x6A, 0x82 }, GetCertificate(0x0B));
            Assert.Equal(ObjectNotFound, _wrapper.MoveContainer(_card, CIVKeyType.KEY_MANAGEMENT, CIVKeyType.RETIRED_KEY_MANAGEMENT_2, false));
        }

        [Fact]
        public void KeyZeroization_EmptiesContainer()
        {
            Assert.Equal(PIVAPIReturnCode.RET_SUCCESS, _wrapper.KeyZeroization(_card, CIVKeyType.DIGITAL_SIGNATURE));
            // MoveContainer is used as a probe: it reports ObjectNotFound for the emptied slot.
            Assert.Equal(ObjectNotFound, _wrapper.MoveContainer(_card, CIVKeyType.DIGITAL_SIGNATURE, CIVKeyType.RETIRED_KEY_MANAGEMENT_3, false));
        }

        [Fact]
        public void SendApdu_UnknownInstructionAndSmallBuffer()
        {
            Assert.Equal(new byte[] { 0x6D, 0x00 }, Send(0x00, 0xFE, 0x00, 0x00));
            byte[] response = new byte[1];
            uint length = 1;
            // The same command answered with two status bytes above, so a one-byte buffer cannot
            // hold the reply.
            Assert.Equal(BufferTooSmall, _wrapper.SendApdu(_card, new byte[] { 0x00, 0xFE, 0x00, 0x00 }, 4, ref response, ref length));
        }

        [Fact]
        public void InitializeLogger_WritesLaterCallsToFile()
        {
            string logPath = Path.Combine(Path.GetTempPath(), "galvenix-" + Guid.NewGuid() + ".log");
            try
            {
                Assert.Equal(PIVAPIReturnCode.RET_SUCCESS, _wrapper.InitializeLogger(GalvenixLoggingSeverity.debug, logPath));
                Send(0x00, 0xFE, 0x00, 0x00);
                Assert.Equal(PIVAPIReturnCode.RET_SUCCESS, _wrapper.InitializeLogger(GalvenixLoggingSeverity.none, null));
                // rc=0 appears although the card answered 6D 00, because the status word travels
                // in the response and not in the return code. The APDU is logged as uppercase hex.
                Assert.Contains($"pivSendApdu hCard={_card} rc=0 useSM=0 apdu=00FE0000", File.ReadAllText(logPath));
                // The directory named logPath plus ".missing" does not exist, so the library
                // cannot open the file.
                Assert.Equal(LogFileNotOpened, _wrapper.InitializeLogger(GalvenixLoggingSeverity.info, Path.Combine(logPath + ".missing", "civ.log")));
            }
            finally
            {
                // Runs even when an assertion throws, and File.Delete does not throw if the file
                // was never created.
                File.Delete(logPath);
            }
        }

        [Fact]
        public void PinPolicyMode_ToStringValueIsItsText()
        {
            // The attribute text may hold newlines, and ToStringValue returns it verbatim.
            Assert.Equal("Both Local and Global PIN supported\nlocal is primary\nOCC activated\nVCI disabled", GalvenixPinPolicyMode.GO_LCL_GBL_OCC.ToStringValue());
        }
    }
}
