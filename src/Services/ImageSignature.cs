/*
 * Decides whether a file carries an accepted Authenticode signature and who its publisher is,
 * using the Windows trust and catalog APIs. Read stops on non-Windows, a blank path or a missing
 * file, serves a cached verdict when size and write time match, and otherwise calls Verify. Verify
 * tries the embedded signature through RunTrust and falls back to a catalog lookup by the file's
 * hash, which also ends in RunTrust. RunTrust opens a WinVerifyTrust state, has ReadSigner take
 * the publisher from it on success, and always closes it. Only non-null verdicts enter the shared
 * Cache, so a null result is checked again on the next call.
 */
using System.Runtime.InteropServices;

namespace MelteNo.Core.Services;

/// <summary>
/// Whether a PE image carries an Authenticode signature Windows will accept — embedded, or via the
/// catalog that signs most Microsoft-shipped binaries.
/// </summary>
public static class ImageSignature
{
    /// <summary>
    /// True when the file is signed and the signature chains; false when it is signed but the chain
    /// will not verify; null when the image could not be checked or read, so null is not a verdict.
    /// The second element is the publisher.
    /// Cached per file, keyed on path + size + mtime, so a change re-verifies.
    /// </summary>
    public static (bool? Valid, string? Publisher) Read(string path)
    {
        // Nothing is cached on this path, so a later call with a usable path is checked normally.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path)) return (null, null);

        FileInfo file;
        long length;
        DateTime written;
        try
        {
            // The FileInfo constructor can throw on a malformed path; the catch turns that into
            // "no verdict".
            file = new FileInfo(path);
            if (!file.Exists) return (null, null);
        }
        catch
        {
            return (null, null);
        }
        // The stamp is taken before Verify runs, so a file rewritten during verification gets a
        // newer write time than the cached one and is checked again on the next call.
        length = file.Length;
        written = file.LastWriteTimeUtc;

        // The comparer ignores case, so "C:\A.dll" and "c:\a.dll" share one entry; a hit needs
        // both length and write time to match.
        if (Cache.TryGetValue(path, out var held) && held.Length == length && held.Written == written)
            return (held.Valid, held.Publisher);

        (bool Valid, string? Publisher)? verdict;
        // Any exception from the native calls becomes null, so a crash inside the interop gives no
        // verdict and is never cached.
        try { verdict = Verify(path); }
        catch { verdict = null; }

        if (verdict is null) return (null, null);
        // Two threads that miss at the same time both verify, and the later store replaces the
        // earlier one.
        Cache[path] = (verdict.Value.Valid, verdict.Value.Publisher, length, written);
        return verdict.Value;
    }

    /// <summary>
    /// Checks the image two ways: the signature embedded in the file first, then, when the file
    /// carries none, the system catalog that holds its hash.
    /// </summary>
    private static (bool Valid, string? Publisher)? Verify(string path)
    {
        // Code is WinVerifyTrust's result as an unsigned value, and 0 is the only success.
        var embedded = VerifyEmbedded(path);

        if (embedded.Code == 0)
            return (true, embedded.Publisher);

        // The trust provider could not handle this file's form, so there is no verdict and nothing
        // is cached.
        if (embedded.Code == TrustESubjectFormUnknown) return null;
        // A Win32 error, such as a sharing violation or a read error, means the file could not be
        // read, not that its signature failed, so it too gives no verdict and is not cached.
        if ((embedded.Code & 0xFFFF0000) == FacilityWin32) return null;
        // Any other failure means a signature was present and did not verify; only "no signature"
        // goes on to the catalog.
        if (embedded.Code != TrustENoSignature) return (false, null);

        // A catalog that is missing, unreadable or fails to verify is cached as false, the same as
        // an unsigned file.
        return VerifyFromCatalog(path)
            ?? (false, null);
    }

    private static (uint Code, string? Publisher) VerifyEmbedded(string path)
    {
        // Only the path is supplied; hFile and pgKnownSubject stay zero.
        var info = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // DestroyStructure in the finally frees the marshalled path string, and it must run
            // before FreeHGlobal releases the block that holds the pointer to it.
            Marshal.StructureToPtr(info, fileInfo, false);
            return RunTrust(WTD_CHOICE_FILE, fileInfo);
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfo);
            Marshal.FreeHGlobal(fileInfo);
        }
    }

    private static (bool Valid, string? Publisher)? VerifyFromCatalog(string path)
    {
        // The context is asked for SHA256 hashes. If it cannot be acquired, the result is null,
        // which Verify turns into false.
        if (!CryptCATAdminAcquireContext2(out var admin, IntPtr.Zero, "SHA256", IntPtr.Zero, 0) || admin == IntPtr.Zero)
            return null;

        try
        {
            // The sharing flags let other processes keep reading, writing or deleting the file
            // while it is hashed through this handle.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var handle = stream.SafeFileHandle;

            uint hashSize = 0;
            // The first call, with no buffer, only asks for the hash size, and its return value is
            // ignored; a size still at zero means the hash cannot be computed.
            CryptCATAdminCalcHashFromFileHandle2(admin, handle, ref hashSize, null, 0);
            if (hashSize == 0) return null;

            var hash = new byte[hashSize];
            if (!CryptCATAdminCalcHashFromFileHandle2(admin, handle, ref hashSize, hash, 0)) return null;

            var previous = IntPtr.Zero;
            // Because previous starts at zero, only the first catalog that lists this hash is
            // consulted.
            var cat = CryptCATAdminEnumCatalogFromHash(admin, hash, hashSize, 0, ref previous);
            if (cat == IntPtr.Zero) return null;
            try
            {
                var catInfo = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
                if (!CryptCATCatalogInfoFromContext(cat, ref catInfo, 0) || string.IsNullOrEmpty(catInfo.wszCatalogFile))
                    return null;

                // The trust structure carries a pointer to the hash, so it is copied into
                // unmanaged memory that lives until the finally.
                var hashPtr = Marshal.AllocHGlobal(hash.Length);
                var catalogInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_CATALOG_INFO>());
                try
                {
                    Marshal.Copy(hash, 0, hashPtr, hash.Length);
                    // The member tag is the hash as uppercase hex, for example bytes 0xAB, 0x01
                    // give "AB01".
                    var info = new WINTRUST_CATALOG_INFO
                    {
                        cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
                        pcwszCatalogFilePath = catInfo.wszCatalogFile,
                        pcwszMemberTag = Convert.ToHexString(hash),
                        pcwszMemberFilePath = path,
                        hMemberFile = handle.DangerousGetHandle(),
                        pbCalculatedFileHash = hashPtr,
                        cbCalculatedFileHash = hashSize,
                        hCatAdmin = admin,
                    };
                    // The cleanup order is DestroyStructure first to free the three marshalled
                    // strings, then FreeHGlobal on the block and the hash buffer.
                    Marshal.StructureToPtr(info, catalogInfo, false);
                    try
                    {
                        var trusted = RunTrust(WTD_CHOICE_CATALOG, catalogInfo);
                        // The failure code is dropped here, so a catalog that does not verify
                        // gives null, and Verify reports it as false.
                        return trusted.Code == 0 ? (true, trusted.Publisher) : null;
                    }
                    finally { Marshal.DestroyStructure<WINTRUST_CATALOG_INFO>(catalogInfo); }
                }
                finally
                {
                    Marshal.FreeHGlobal(catalogInfo);
                    Marshal.FreeHGlobal(hashPtr);
                }
            }
            finally { CryptCATAdminReleaseCatalogContext(admin, cat, 0); }
        }
        finally { CryptCATAdminReleaseContext(admin, 0); }
    }

    private static (uint Code, string? Publisher) RunTrust(uint unionChoice, IntPtr unionPtr)
    {
        var pData = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
        try
        {
            // The check runs with no UI and no revocation check, and URL retrieval is limited to
            // the cache, so verification makes no network fetch.
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = unionChoice,
                pUnion = unionPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL,
            };
            Marshal.StructureToPtr(data, pData, false);

            var policy = GenericVerifyV2;
            // The int result is cast to uint so it can be compared with the unsigned constants
            // such as TrustENoSignature.
            var code = (uint)WinVerifyTrust(IntPtr.Zero, ref policy, pData);
            // The structure is read back because the verify step fills hWVTStateData, which
            // ReadSigner and the close step both need.
            data = Marshal.PtrToStructure<WINTRUST_DATA>(pData);

            try
            {
                string? publisher = null;
                if (code == 0)
                {
                    // A failure while reading the signer only drops the publisher; the success
                    // code still stands.
                    try { publisher = ReadSigner(data.hWVTStateData); }
                    catch { publisher = null; }
                }

                return (code, publisher);
            }
            finally
            {
                // The state opened by VERIFY is released with CLOSE on the same handle, even when
                // reading the publisher throws.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(data, pData, false);
                WinVerifyTrust(IntPtr.Zero, ref policy, pData);
            }
        }
        finally { Marshal.FreeHGlobal(pData); }
    }

    private static string? ReadSigner(IntPtr stateData)
    {
        // Each step in the chain can yield zero, and any zero ends the walk with no publisher.
        if (stateData == IntPtr.Zero) return null;
        var provider = WTHelperProvDataFromStateData(stateData);
        if (provider == IntPtr.Zero) return null;
        // Index 0 with fCounterSigner false selects the primary signer, and index 0 of its chain
        // is the signing certificate.
        var signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        if (signer == IntPtr.Zero) return null;
        var cert = WTHelperGetProvCertFromChain(signer, 0);
        if (cert == IntPtr.Zero) return null;
        var context = Marshal.PtrToStructure<CRYPT_PROVIDER_CERT>(cert).pCert;
        if (context == IntPtr.Zero) return null;

        // A call with no buffer returns the length including the terminator, so 1 means an empty
        // name. A 5-character name returns 6, the buffer holds 6 and the string keeps 5.
        var length = CertGetNameStringW(context, CERT_NAME_SIMPLE_DISPLAY_TYPE, 0, IntPtr.Zero, null, 0);
        if (length <= 1) return null;
        var buffer = new char[length];
        if (CertGetNameStringW(context, CERT_NAME_SIMPLE_DISPLAY_TYPE, 0, IntPtr.Zero, buffer, length) <= 1) return null;
        // A name that is only whitespace trims to empty and is reported as null.
        var name = new string(buffer, 0, (int)length - 1).Trim();
        return name.Length == 0 ? null : name;
    }

    /// <summary>
    /// Each entry holds the verdict and publisher with the length and write time they were computed
    /// for. This class never removes entries.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (bool Valid, string? Publisher, long Length, DateTime Written)> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    #region WinTrust

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner, [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, uint idxCert);

    [DllImport("crypt32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint CertGetNameStringW(IntPtr pCertContext, uint dwType, uint dwFlags, IntPtr pvTypePara, [Out] char[]? pszNameString, uint cchNameString);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminAcquireContext2", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr phCatAdmin, IntPtr pgSubsystem, string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

    /// <summary>
    /// Passing the SafeHandle keeps the stream's handle alive for the length of the call.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, SafeHandle hFile, ref uint pcbHash, byte[]? pbHash, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, ref IntPtr phPrevCatInfo);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CATALOG_INFO psCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        /// <summary>
        /// A fixed inline buffer of 260 UTF-16 characters, filled by
        /// CryptCATCatalogInfoFromContext.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszCatalogFilePath;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszMemberTag;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszMemberFilePath;
        public IntPtr hMemberFile;
        public IntPtr pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext;
        public IntPtr hCatAdmin;
    }

    /// <summary>
    /// StructureToPtr writes these fields in declaration order, so the order and types must match
    /// the native layout field for field.
    /// </summary>
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pUnion;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    private struct CRYPT_PROVIDER_CERT
    {
        public uint cbStruct;
        public IntPtr pCert;
    }

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_CHOICE_CATALOG = 2;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00080000;
    /// <summary>
    /// These are HRESULT bit patterns, compared against the result after the uint cast in RunTrust.
    /// </summary>
    private const uint TrustENoSignature = 0x800B0100;
    private const uint TrustESubjectFormUnknown = 0x800B0003;
    private const uint FacilityWin32 = 0x80070000;
    private const uint CERT_NAME_SIMPLE_DISPLAY_TYPE = 5;

    #endregion
}
