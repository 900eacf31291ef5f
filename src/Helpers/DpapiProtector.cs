/*
 * Encrypts and decrypts short strings with Windows DPAPI under the current user's context. Protect
 * turns UTF-8 text into Base64 ciphertext, and Unprotect reverses it. Both copy the input into an
 * unmanaged buffer from AllocHGlobal and call crypt32. They then copy out the buffer that DPAPI
 * allocated and free the two buffers with their matching allocators. Native failures surface as
 * Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace AsteriskCallerPopup.Helpers;

public static class DpapiProtector
{
    /// <summary>
    /// Flag value 1 tells DPAPI never to show a prompt; a call that would need one fails instead.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 1;

    /// <summary>
    /// Field order (byte count, then pointer) matches the native DATA_BLOB layout, so the struct
    /// can be passed by ref.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn,
        string szDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn,
        IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    public static string Protect(string plainText)
    {
        // Empty or null input returns "" without calling DPAPI, so Unprotect("") gives back "".
        if (string.IsNullOrEmpty(plainText)) return "";

        var inBytes = Encoding.UTF8.GetBytes(plainText);
        var inBlob = ToBlob(inBytes);
        var outBlob = new DATA_BLOB();

        try
        {
            // The description string is stored inside the blob. No extra entropy is passed, so
            // decryption needs only the same Windows user context.
            if (!CryptProtectData(ref inBlob, "AsteriskCallerPopup AMI secret", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outBlob))
            {
                // GetLastWin32Error reads the code kept because the import sets SetLastError =
                // true.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var output = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, output, 0, output.Length);
            return Convert.ToBase64String(output);
        }
        finally
        {
            // inBlob came from AllocHGlobal, but outBlob's buffer was allocated by DPAPI and must
            // go to LocalFree. If the call failed, outBlob.pbData is still zero and its release is
            // skipped.
            FreeBlob(ref inBlob, false);
            FreeBlob(ref outBlob, true);
        }
    }

    public static string Unprotect(string protectedText)
    {
        // Whitespace also counts as empty here. Malformed Base64 throws FormatException before any
        // unmanaged memory is allocated.
        if (string.IsNullOrWhiteSpace(protectedText)) return "";

        var inBytes = Convert.FromBase64String(protectedText);
        var inBlob = ToBlob(inBytes);
        var outBlob = new DATA_BLOB();

        try
        {
            // A zero description pointer means the text stored by Protect is not returned.
            if (!CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outBlob))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var output = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, output, 0, output.Length);
            return Encoding.UTF8.GetString(output);
        }
        finally
        {
            FreeBlob(ref inBlob, false);
            FreeBlob(ref outBlob, true);
        }
    }

    /// <summary>
    /// The returned blob owns an AllocHGlobal buffer, which the caller must release with
    /// FreeBlob(ref blob, false).
    /// </summary>
    private static DATA_BLOB ToBlob(byte[] data)
    {
        var blob = new DATA_BLOB
        {
            cbData = data.Length,
            pbData = Marshal.AllocHGlobal(data.Length)
        };
        Marshal.Copy(data, 0, blob.pbData, data.Length);
        return blob;
    }

    /// <summary>
    /// Releases the buffer with the allocator that created it, then zeroes both fields, so a second
    /// call on the same blob does nothing.
    /// </summary>
    private static void FreeBlob(ref DATA_BLOB blob, bool localFree)
    {
        if (blob.pbData == IntPtr.Zero) return;
        if (localFree) LocalFree(blob.pbData);
        else Marshal.FreeHGlobal(blob.pbData);
        blob.pbData = IntPtr.Zero;
        blob.cbData = 0;
    }
}
