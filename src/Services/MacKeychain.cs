/*
 * Each public operation opens a CfRefs scope, builds its query as CoreFoundation dictionaries
 * through Item and Dictionary, and calls one or two SecItem functions. The OSStatus result then
 * passes through Check. Every object the code creates or receives is registered with that scope,
 * so all of them are released when the method returns or throws. The framework handles and the
 * exported constant pointers are resolved once, in static field initializers, and shared by every
 * call.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>
/// The macOS side of the agent-credential store, over the Security framework's C API directly.
/// Nothing managed, nothing shelled out.
/// </summary>
/// <remarks>
/// Secrets are kept as generic-password items keyed by service and account. A write updates an
/// existing item and adds one when none is found; a delete of a missing item is not an error.
/// </remarks>
[SupportedOSPlatform("macos")]
internal static class MacKeychain
{
    private const int ErrSecSuccess = 0;
    /// <summary>
    /// Read, Write and Delete each treat this status as an expected outcome instead of passing it
    /// to Check.
    /// </summary>
    private const int ErrSecItemNotFound = -25300;

    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// CoreFoundation's encoding identifier for UTF-8, matching the LPUTF8Str marshalling of the
    /// service and account strings.
    /// </summary>
    private const uint Utf8 = 0x08000100;

    /// <summary>
    /// Static initializers run in textual order, so both libraries must stay declared above the
    /// fields that call Constant on them.
    /// </summary>
    private static readonly nint SecurityLib = NativeLibrary.Load(Security);
    private static readonly nint CoreFoundationLib = NativeLibrary.Load(CoreFoundation);

    private static readonly nint KSecClass = Constant(SecurityLib, "kSecClass");
    private static readonly nint KSecClassGenericPassword = Constant(SecurityLib, "kSecClassGenericPassword");
    private static readonly nint KSecAttrService = Constant(SecurityLib, "kSecAttrService");
    private static readonly nint KSecAttrAccount = Constant(SecurityLib, "kSecAttrAccount");
    private static readonly nint KSecValueData = Constant(SecurityLib, "kSecValueData");
    private static readonly nint KSecReturnData = Constant(SecurityLib, "kSecReturnData");
    private static readonly nint KSecMatchLimit = Constant(SecurityLib, "kSecMatchLimit");
    private static readonly nint KSecMatchLimitOne = Constant(SecurityLib, "kSecMatchLimitOne");

    private static readonly nint KCFBooleanTrue = Constant(CoreFoundationLib, "kCFBooleanTrue");
    /// <summary>
    /// The callback structs are passed by address, so the export itself is used here, whereas
    /// Constant reads the pointer stored there.
    /// </summary>
    private static readonly nint KeyCallBacks = NativeLibrary.GetExport(CoreFoundationLib, "kCFTypeDictionaryKeyCallBacks");
    private static readonly nint ValueCallBacks = NativeLibrary.GetExport(CoreFoundationLib, "kCFTypeDictionaryValueCallBacks");

    [DllImport(Security)]
    private static extern int SecItemCopyMatching(IntPtr query, out IntPtr result);

    [DllImport(Security)]
    private static extern int SecItemAdd(IntPtr attributes, IntPtr result);

    [DllImport(Security)]
    private static extern int SecItemUpdate(IntPtr query, IntPtr attributesToUpdate);

    [DllImport(Security)]
    private static extern int SecItemDelete(IntPtr query);

    [DllImport(CoreFoundation, CharSet = CharSet.Ansi)]
    private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, uint encoding);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, IntPtr length);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDataGetLength(IntPtr data);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDataGetBytePtr(IntPtr data);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDictionaryCreate(IntPtr allocator, IntPtr[] keys, IntPtr[] values, IntPtr count, IntPtr keyCallBacks, IntPtr valueCallBacks);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr cf);

    public static byte[]? Read(string service, string account)
    {
        using var refs = new CfRefs();

        var query = Item(refs, service, account,
            (KSecReturnData, KCFBooleanTrue),
            (KSecMatchLimit, KSecMatchLimitOne));

        // The returned object belongs to the caller and is only meaningful when the status is
        // success.
        var status = SecItemCopyMatching(query, out var result);
        if (status == ErrSecItemNotFound)
        {
            return null;
        }

        Check(status, "read");
        // Registering after Check means a failed call, which may leave result zero, surfaces as
        // the Keychain error and not as the creation error CfRefs.Add would throw.
        refs.Add(result);

        // The bytes are copied out now because the pointer belongs to the CFData, which is
        // released when refs is disposed.
        var bytes = new byte[(int)CFDataGetLength(result)];
        Marshal.Copy(CFDataGetBytePtr(result), bytes, 0, bytes.Length);

        return bytes;
    }

    public static void Write(string service, string account, byte[] secret)
    {
        using var refs = new CfRefs();

        // One CFData feeds both the update and the add dictionaries; each dictionary retains it,
        // so the single release by refs still balances.
        var data = refs.Add(CFDataCreate(IntPtr.Zero, secret, secret.Length));
        var query = Item(refs, service, account);
        var changes = Dictionary(refs, (KSecValueData, data));

        // Any status other than not-found, success or failure, goes straight to Check without
        // trying the add.
        var status = SecItemUpdate(query, changes);
        if (status == ErrSecItemNotFound)
        {
            // An add needs the class, service, account and data together, so a fresh dictionary is
            // built with the value included.
            status = SecItemAdd(Item(refs, service, account, (KSecValueData, data)), IntPtr.Zero);
        }

        Check(status, "write");
    }

    public static void Delete(string service, string account)
    {
        using var refs = new CfRefs();

        var status = SecItemDelete(Item(refs, service, account));
        if (status != ErrSecItemNotFound)
        {
            Check(status, "delete");
        }
    }

    /// <summary>
    /// Extra pairs follow the three base pairs; Read passes two, giving a five-entry query.
    /// </summary>
    private static IntPtr Item(CfRefs refs, string service, string account, params (IntPtr Key, IntPtr Value)[] extra)
    {
        var pairs = new List<(IntPtr Key, IntPtr Value)>
        {
            (KSecClass, KSecClassGenericPassword),
            (KSecAttrService, refs.Add(CFStringCreateWithCString(IntPtr.Zero, service, Utf8))),
            (KSecAttrAccount, refs.Add(CFStringCreateWithCString(IntPtr.Zero, account, Utf8))),
        };

        pairs.AddRange(extra);

        return Dictionary(refs, [.. pairs]);
    }

    private static IntPtr Dictionary(CfRefs refs, params (IntPtr Key, IntPtr Value)[] pairs)
    {
        // The kCFType callbacks make the dictionary retain its keys and values.
        var keys = pairs.Select(p => p.Key).ToArray();
        // Keys and values are parallel arrays, so index i of each forms one dictionary entry.
        var values = pairs.Select(p => p.Value).ToArray();

        // A failed creation returns zero, which Add turns into an IOException; objects already
        // registered are still released by the caller's using.
        return refs.Add(CFDictionaryCreate(IntPtr.Zero, keys, values, pairs.Length, KeyCallBacks, ValueCallBacks));
    }

    private static void Check(int status, string what)
    {
        if (status != ErrSecSuccess)
        {
            // The raw OSStatus is kept in the message, for example -25300 would read "(OSStatus
            // -25300)".
            throw new IOException($"The Keychain refused the {what} (OSStatus {status}).");
        }
    }

    /// <summary>
    /// The frameworks export their dictionary keys and constants as globals the caller must not
    /// free; the exported symbol holds the address of the constant.
    /// </summary>
    private static nint Constant(nint library, string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(library, name));

    /// <summary>
    /// CoreFoundation objects collected here are released exactly once, when the scope ends.
    /// </summary>
    private sealed class CfRefs : IDisposable
    {
        private readonly List<IntPtr> _refs = [];

        public IntPtr Add(IntPtr cf)
        {
            // Rejecting zero here stops a failed CoreFoundation call from reaching CFRelease or a
            // SecItem function.
            if (cf == IntPtr.Zero)
            {
                throw new IOException("CoreFoundation could not create a Keychain query.");
            }

            _refs.Add(cf);

            return cf;
        }

        public void Dispose()
        {
            foreach (var cf in _refs)
            {
                CFRelease(cf);
            }
        }
    }
}
