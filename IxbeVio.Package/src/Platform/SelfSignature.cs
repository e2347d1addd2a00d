/*
 * Reports whether a file carries an Authenticode signature by calling WinVerifyTrust with no UI
 * and no online revocation checks. Check maps the raw result to a state: 0 is Valid, the three
 * named trust codes are Unsigned, and any other code is Invalid. A missing path, an unloadable
 * wintrust entry point or a COMException gives Unknown instead of an exception. Verify allocates
 * its own unmanaged memory and frees it in its finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Platform;

/// <summary>
/// Embedded-signature verification through Authenticode. An UNSIGNED file is a
/// designed state and is not treated as a failure: the result is "unsigned".
/// </summary>
internal static class SelfSignature
{
    private const uint TrustENoSignature = 0x800B0100;
    private const uint TrustESubjectFormUnknown = 0x800B0003;
    private const uint TrustEProviderUnknown = 0x800B0001;

    public static SelfSignatureState Check(string? path)
    {
        // A null, empty or nonexistent path never reaches the native call.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return SelfSignatureState.Unknown;
        try
        {
            return Verify(path) switch
            {
                0 => SelfSignatureState.Valid,
                TrustENoSignature or TrustESubjectFormUnknown or TrustEProviderUnknown
                    => SelfSignatureState.Unsigned,
                _ => SelfSignatureState.Invalid
            };
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
            return SelfSignatureState.Unknown;
        }
    }

    private static uint Verify(string path)
    {
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
        // The path string and the file-info block are unmanaged copies that the native structures
        // point to, and both stay allocated until the close call below has run.
        var pathPtr = Marshal.StringToCoTaskMemUni(path);
        var fileInfo = IntPtr.Zero;
        try
        {
            var file = new WintrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
                pcwszFilePath = pathPtr
            };
            fileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WintrustFileInfo>());
            Marshal.StructureToPtr(file, fileInfo, false);

            var data = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = 2,          // WTD_UI_NONE
                fdwRevocationChecks = 0, // no network revocation traffic
                dwUnionChoice = 1,       // WTD_CHOICE_FILE
                pFile = fileInfo,
                dwStateAction = 1,       // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x00001000 // WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            // WinVerifyTrust returns a signed LONG, and declaring it uint lets the result compare
            // directly with the named constants.
            var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            // data is passed by ref, so the state handle set by the verify call is handed back
            // here and released by the close action. The close call's result is ignored, and the
            // first result is returned.
            data.dwStateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result;
        }
        finally
        {
            if (fileInfo != IntPtr.Zero)
            {
                Marshal.DestroyStructure<WintrustFileInfo>(fileInfo);
                Marshal.FreeCoTaskMem(fileInfo);
            }
            Marshal.FreeCoTaskMem(pathPtr);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WintrustData pWVTData);

    // Member order is a contract with the unmanaged structures.
#pragma warning disable IDE1006 // Naming Styles
    private struct WintrustFileInfo
    {
        public uint cbStruct; public IntPtr pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject;
    }

    private struct WintrustData
    {
        public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData; public uint dwUIChoice;
        public uint fdwRevocationChecks; public uint dwUnionChoice; public IntPtr pFile; public uint dwStateAction;
        public IntPtr hWVTStateData; public IntPtr pwszURLReference; public uint dwProvFlags; public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
#pragma warning restore IDE1006 // Naming Styles
}
