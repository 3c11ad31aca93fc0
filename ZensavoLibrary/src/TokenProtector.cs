using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Zensavo
{
    /// <summary>
    /// Protects the refresh token with Windows DPAPI scoped to the current user, so the token Rhino persists
    /// between sessions (profiles live in plain JSON, readable by anything running as that user) is never at rest
    /// as the plaintext JWT. The entropy makes the blob useless to other software even running under the same
    /// account.
    /// DPAPI is Windows-only, so off Windows the token is stored as-is - but a "DPAPI1:" value found off Windows
    /// (a profile moved across machines) is still refused rather than mangled (<see cref="TryDecrypt"/>).
    /// </summary>
    internal static class TokenProtector
    {
        /// <summary>
        /// Stored values carry this prefix so a protected value can be told apart from a plaintext
        /// token on read.
        /// </summary>
        private const string Marker = "DPAPI1:";
        /// <summary>
        /// CRYPTPROTECT_UI_FORBIDDEN.
        /// </summary>
        private const int CRYPTPROTECT_UI_FORBIDDEN = 1;

        /// <summary>
        /// Changing these bytes makes every previously protected token undecryptable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZensavoRhinoPlugin.RefreshToken.v1");

        public static bool IsSupported => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        /// <summary>
        /// Returns the value to store on disk: the plaintext itself off Windows, or a "DPAPI1:"-prefixed
        /// base64 ciphertext on Windows. An empty token stays empty so nothing gets written.
        /// </summary>
        public static string Encrypt(string plaintext)
        {
            if (string.IsNullOrEmpty(plaintext)) return "";
            // Off Windows the token is written unprotected and without the marker.
            if (!IsSupported) return plaintext;

            var cipher = Transform(Encoding.UTF8.GetBytes(plaintext), protect: true);
            // Base64 keeps the binary DPAPI blob storable in a JSON string.
            return Marker + Convert.ToBase64String(cipher);
        }

        /// <summary>
        /// Recovers the plaintext from what <see cref="Encrypt"/> wrote. An empty value resolves to an empty token
        /// and succeeds. Off Windows a stored value carrying the DPAPI marker fails instead of being handed to the
        /// user as a bogus bearer token - it was written on a Windows machine and cannot be read here.
        /// </summary>
        public static bool TryDecrypt(string stored, out string plaintext)
        {
            plaintext = "";
            // An empty stored value means no token was saved; that counts as success.
            if (string.IsNullOrEmpty(stored)) return true;

            var isProtected = stored.StartsWith(Marker, StringComparison.Ordinal);
            if (!IsSupported)
            {
                // Ciphertext written by another machine (a roamed profile): refuse it rather than pass the blob off as a token.
                if (isProtected) return false;

                plaintext = stored;
                return true;
            }

            // On Windows a value without the marker is refused rather than accepted as plaintext.
            if (!isProtected) return false;

            // Bad base64, a blob protected for another user or machine, or a different entropy all
            // end up here as a plain failure.
            try
            {
                var cipher = Convert.FromBase64String(stored.Substring(Marker.Length));
                var bytes = Transform(cipher, protect: false);
                plaintext = Encoding.UTF8.GetString(bytes);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static byte[] Transform(byte[] input, bool protect)
        {
            var dataIn = new DATA_BLOB();
            var entropy = new DATA_BLOB();
            var dataOut = new DATA_BLOB();
            try
            {
                // Both input blobs are allocated before the call and freed in finally even if
                // InitBlob or the call throws.
                InitBlob(input, ref dataIn);
                InitBlob(Entropy, ref entropy);

                // CRYPTPROTECT_UI_FORBIDDEN keeps DPAPI from showing a dialog if the profile is ever used outside
                // an interactive desktop session; the call just fails instead of hanging.
                var ok = protect
                    ? CryptProtectData(ref dataIn, null, ref entropy, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref dataOut)
                    : CryptUnprotectData(ref dataIn, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref dataOut);
                // GetLastWin32Error is read right after the call; SetLastError on the imports
                // makes it valid here.
                if (!ok)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // The output is copied into managed memory before the DPAPI buffer is released.
                var output = new byte[dataOut.cbData];
                Marshal.Copy(dataOut.pbData, output, 0, dataOut.cbData);
                return output;
            }
            finally
            {
                if (dataIn.pbData != IntPtr.Zero) Marshal.FreeHGlobal(dataIn.pbData);
                if (entropy.pbData != IntPtr.Zero) Marshal.FreeHGlobal(entropy.pbData);
                // DPAPI allocates the output with LocalAlloc, so it must be freed with LocalFree,
                // not FreeHGlobal.
                if (dataOut.pbData != IntPtr.Zero) LocalFree(dataOut.pbData);
            }
        }

        private static void InitBlob(byte[] data, ref DATA_BLOB blob)
        {
            blob.pbData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, blob.pbData, data.Length);
            blob.cbData = data.Length;
        }

        /// <summary>
        /// Field order and layout must match the native DATA_BLOB structure for the P/Invoke calls.
        /// </summary>
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn,
            string szDataDescr,
            ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            ref DATA_BLOB pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn,
            IntPtr ppszDataDescr,
            ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            ref DATA_BLOB pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);
    }
}
