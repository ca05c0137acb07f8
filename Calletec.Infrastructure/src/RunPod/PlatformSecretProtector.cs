/*
 * Turns secret bytes into an opaque stored blob and back, choosing the mechanism on each call from
 * the running operating system. On Windows the bytes go straight through DPAPI at user scope.
 * Everywhere else they are sealed with AES-256-GCM under a 32-byte wrapping key. On macOS that key
 * is read from, or generated into, a Keychain generic-password item; on every other platform, or
 * when the Keychain yields nothing usable, it is derived with HKDF from the machine id and user
 * name. Protect and Unprotect must see the same platform, because an AES blob records only a
 * version byte, not which key sealed it; on macOS Unprotect tries the Keychain key, then the
 * derived key.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Protects secret bytes with a key that never rests on disk next to the data it protects.
///
/// Windows and macOS get a real operating-system keystore: DPAPI, bound to the Windows logon,
/// and the macOS Keychain, which holds a generated key behind the login password. On those
/// platforms an attacker who copies <c>keys.db</c> cannot decrypt it — the key lives in the OS,
/// not in a file beside the database. On Linux there is no standard single-user equivalent: the
/// freedesktop Secret Service exists only on GNOME-adjacent desktops and headless hosts cannot
/// offer one, so AES-256-GCM under a key derived from host identity is the fallback. That
/// fallback still raises the bar over plaintext, but it is reproducible by anyone who can read
/// the host's machine-id and the user's name.
///
/// Each AES-GCM payload is versioned. A blob whose leading byte this class does not recognise
/// is rejected rather than guessed at, so adding a platform mechanism later can reuse the same
/// column without colliding.
/// </summary>
public sealed class PlatformSecretProtector : ISecretProtector
{
    /// <summary>Payload version byte. A blob that does not start with it is not ours.</summary>
    private const byte AesVersion = 1;

    /// <summary>AES-GCM nonce size in bytes.</summary>
    private const int NonceSize = 12;

    /// <summary>
    /// AES-GCM authentication tag size in bytes. The same value sizes the tag slot in the blob and
    /// is passed to the AesGcm constructor in both directions, so the two always agree.
    /// </summary>
    private const int TagSize = 16;

    /// <summary>Builds the platform-appropriate protector.</summary>
    public static PlatformSecretProtector Create() => new();

    /// <inheritdoc />
    public byte[] Protect(ReadOnlySpan<byte> plaintext)
    {
        // An empty secret is refused with an argument error, so no blob is ever produced for zero
        // bytes and Unprotect can treat empty input as corrupt.
        if (plaintext.Length == 0)
        {
            throw new ArgumentException("A secret to protect cannot be empty.", nameof(plaintext));
        }

        // Windows is checked first, so DPAPI always wins there and the Keychain and derived-key
        // paths are never reached on that platform.
        if (OperatingSystem.IsWindows())
        {
            return WindowsDpapi.Protect(plaintext);
        }

        // A fresh key array is fetched on every call because AesGcmProtect wipes the array it
        // receives; sharing one array across calls would hand all zeros to the second call.
        return AesGcmProtect(plaintext, ResolveWrappingKey());
    }

    /// <inheritdoc />
    public byte[] Unprotect(ReadOnlySpan<byte> protectedBytes)
    {
        // Here an empty input is a storage problem rather than a caller mistake, so it surfaces as
        // a CryptographicException like any other undecryptable blob.
        if (protectedBytes.Length == 0)
        {
            throw new CryptographicException("The stored secret is empty.");
        }

        // Must mirror the branch in Protect; a blob written by one branch cannot be read by the
        // other.
        if (OperatingSystem.IsWindows())
        {
            return WindowsDpapi.Unprotect(protectedBytes);
        }

        // On macOS Protect may have fallen back to the derived key, so a blob that does not open
        // under the Keychain key is retried under the derived key. A key that did not seal the
        // blob makes Decrypt throw rather than return garbage.
        if (OperatingSystem.IsMacOS() && MacKeychain.TryGetOrCreateWrappingKey(out var key))
        {
            try
            {
                return AesGcmUnprotect(protectedBytes, key);
            }
            catch (CryptographicException)
            {
                // Not sealed under the Keychain key; try the derived key below.
            }
        }

        return AesGcmUnprotect(protectedBytes, DeriveWrappingKey());
    }

    // Where the wrapping key comes from. On macOS this is the Keychain: a genuine random key the
    // login session guards, generated once and reused for every later secret. Elsewhere, or when
    // the Keychain cannot supply one, the key is derived from host identity — key material that
    // lives at a well-known path, which on a shared box offers little more than obfuscation.
    //
    // Either way the result is zeroised by the caller; this method only hands it over.
    private static byte[] ResolveWrappingKey() =>
        OperatingSystem.IsMacOS() && MacKeychain.TryGetOrCreateWrappingKey(out var key)
            ? key
            : DeriveWrappingKey();

    // The AES-GCM fallback key. HKDF-SHA256 over the host identity plus the OS user name, both of
    // which are well known on the host, so this is obfuscation plus a per-user separation rather
    // than a real secret. It is the best available where no OS keystore exists.
    private static byte[] DeriveWrappingKey()
    {
        // The NUL separator keeps the two parts apart, so machine id "ab" with user "c" gives a
        // different seed from "a" with user "bc". Changing the machine id, the user name, the salt
        // or the info label changes the key and leaves every stored blob unreadable.
        var seed = Encoding.UTF8.GetBytes(MachineId() + "\0" + System.Environment.UserName);
        try
        {
            // Produces exactly 32 bytes, the AES-256 key size AesGcm needs. The salt and info
            // labels must stay byte-for-byte identical, or earlier secrets no longer decrypt.
            return HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                seed,
                outputLength: 32,
                salt: "Calletec.ProviderKeys.v1"u8.ToArray(),
                info: "aes-256-gcm"u8.ToArray());
        }
        finally
        {
            // The seed bytes are wiped whether HKDF succeeds or throws; the managed string copies
            // that built them cannot be wiped this way.
            CryptographicOperations.ZeroMemory(seed);
        }
    }

    /// <summary>
    /// Reads the host's machine identity. These are the standard freedesktop and D-Bus locations
    /// for a Linux host; nothing here is a secret. When neither is present the machine name
    /// stands in.
    /// </summary>
    private static string MachineId()
    {
        // Sources are tried in order. The first file that exists, reads without error and is
        // non-empty after trimming wins.
        string[] sources = ["/etc/machine-id", "/var/lib/dbus/machine-id"];
        foreach (var source in sources)
        {
            try
            {
                if (File.Exists(source))
                {
                    // Trim drops surrounding whitespace such as a trailing newline, so the same id
                    // yields the same key however the file ends.
                    var raw = File.ReadAllText(source).Trim();
                    if (raw.Length > 0)
                    {
                        return raw;
                    }
                }
            }
            catch (IOException)
            {
                // An unreadable id falls through to the next source.
            }
            catch (UnauthorizedAccessException)
            {
                // Same: move on rather than failing the whole protector.
            }
        }

        // Used when no id file is usable, as on macOS; the derived key then changes if the machine
        // is renamed.
        return System.Environment.MachineName;
    }

    /// <summary>
    /// Writes version(1) || nonce(12) || tag(16) || ciphertext. GCM ciphertext is as long as the
    /// plaintext, so a 40-byte secret gives a 1+12+16+40 = 69-byte blob. Takes ownership of key and
    /// always wipes it.
    /// </summary>
    private static byte[] AesGcmProtect(ReadOnlySpan<byte> plaintext, byte[] key)
    {
        // A fresh random 96-bit nonce on each call. One wrapping key seals every secret, so a
        // repeated nonce under that key would break GCM.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipherText = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        try
        {
            // The tag size is passed explicitly so encryption and decryption cannot disagree on
            // it.
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, plaintext, cipherText, tag);
        }
        finally
        {
            // Wiped in finally, so the key is gone even if construction or encryption throws;
            // callers must not use the array afterwards.
            CryptographicOperations.ZeroMemory(key);
        }

        // version || nonce || tag || ciphertext
        var blob = new byte[1 + NonceSize + TagSize + cipherText.Length];
        // The leading version byte lets Unprotect reject any other format before it attempts
        // decryption.
        blob[0] = AesVersion;
        nonce.CopyTo(blob.AsSpan(1, NonceSize));
        tag.CopyTo(blob.AsSpan(1 + NonceSize, TagSize));
        cipherText.CopyTo(blob.AsSpan(1 + NonceSize + TagSize));
        // The tag is already copied into the blob, so the temporary is cleared; the nonce and
        // ciphertext buffers are left as they are.
        CryptographicOperations.ZeroMemory(tag);
        return blob;
    }

    /// <summary>
    /// Reverses AesGcmProtect's layout. Like it, this takes ownership of key and wipes it on every
    /// path, including the early rejection.
    /// </summary>
    private static byte[] AesGcmUnprotect(ReadOnlySpan<byte> blob, byte[] key)
    {
        // The shortest accepted blob is 29 bytes (1 + 12 + 16), which holds an empty ciphertext.
        // The length test runs first, so blob[0] is only read when it exists.
        if (blob.Length < 1 + NonceSize + TagSize || blob[0] != AesVersion)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new CryptographicException("The stored secret is not a recognised payload.");
        }

        // These slices are views into the caller's span; nothing is copied until Decrypt writes
        // the plaintext buffer.
        var nonce = blob.Slice(1, NonceSize);
        var tag = blob.Slice(1 + NonceSize, TagSize);
        var cipherText = blob.Slice(1 + NonceSize + TagSize);
        var plaintext = new byte[cipherText.Length];

        try
        {
            using var aes = new AesGcm(key, TagSize);
            // Decrypt verifies the tag before releasing plaintext. A wrong key, a changed byte or
            // a truncated blob throws a CryptographicException, and the buffer is never returned.
            aes.Decrypt(nonce, cipherText, tag, plaintext);
            return plaintext;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    // macOS keystore. P/Invoke rather than a Security.framework wrapper library: the Keychain
    // calls this needs are stable C entry points.
    //
    // Why the Keychain and not just "a key on disk": security of the at-rest secret reduces to
    // security of the keying material. DPAPI uses the Windows logon; the Keychain uses a per-user
    // key the session guards and which is never written into a file beside the database. A later
    // process running as the same user can still ask for it, which is the inherent limit of any
    // user-session keystore — it is a real boundary, not a cosmetic one, and it is what a copied
    // database fails to cross.
    [SupportedOSPlatform("macos")]
    private static class MacKeychain
    {
        /// <summary>
        /// Service and account together name the one Keychain item that holds the wrapping key.
        /// Changing either makes the next call create a new key, leaving existing blobs sealed
        /// under the old one.
        /// </summary>
        private const string Service = "com.calletec.provider-keys";
        private const string Account = "wrapping-key";

        // CoreFoundation strings used to build the query dictionaries.
        private static readonly nint kSecClass = CreateCfString("class");
        /// <summary>
        /// Like kSecClass, these attribute keys and values are CFStrings created once in static
        /// initialisers and never released, so they live for the whole process.
        /// </summary>
        private static readonly nint kSecClassGenericPassword = CreateCfString("genp");
        private static readonly nint kSecAttrService = CreateCfString("svce");
        private static readonly nint kSecAttrAccount = CreateCfString("acct");
        private static readonly nint kSecReturnData = CreateCfString("r_Data");
        private static readonly nint kSecValueData = CreateCfString("v_Data");
        /// <summary>
        /// Holds the CFBooleanRef object itself, read through the exported symbol, or zero when
        /// CoreFoundation cannot be loaded.
        /// </summary>
        private static readonly nint kCFBooleanTrue = GetCfBooleanTrue();
        /// <summary>
        /// Unlike kCFBooleanTrue, these stay as symbol addresses, because CFDictionaryCreateMutable
        /// takes pointers to the callback structures. Those callbacks make the dictionary retain
        /// its keys and values and release them when the dictionary is released.
        /// </summary>
        private static readonly nint kCFTypeDictionaryKeyCallBacks = GetCfExport("kCFTypeDictionaryKeyCallBacks");
        private static readonly nint kCFTypeDictionaryValueCallBacks = GetCfExport("kCFTypeDictionaryValueCallBacks");

        /// <summary>
        /// Full framework paths pin exactly which library is loaded. A status of 0 means success,
        /// and every other status is treated as failure.
        /// </summary>
        [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecItemAdd")]
        private static extern int SecItemAdd(nint attributes, nint result);

        [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecItemCopyMatching")]
        private static extern int SecItemCopyMatching(nint query, ref nint result);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
        private static extern void CFRelease(nint cf);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDictionaryCreateMutable")]
        private static extern nint CFDictionaryCreateMutable(nint allocator, long capacity, nint keyCallBacks, nint valueCallBacks);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDictionarySetValue")]
        private static extern void CFDictionarySetValue(nint theDict, nint key, nint value);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringCreateWithBytes")]
        private static extern nint CFStringCreateWithBytes(nint allocator, byte[] bytes, long numBytes, uint encoding, [MarshalAs(UnmanagedType.U1)] bool isExternalRepresentation);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDataCreate")]
        private static extern nint CFDataCreate(nint allocator, byte[] bytes, long length);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDataGetLength")]
        private static extern long CFDataGetLength(nint theData);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDataGetBytePtr")]
        private static extern nint CFDataGetBytePtr(nint theData);

        /// <summary>
        /// Returns the wrapping key from the Keychain, generating and storing one when it does
        /// not exist. False means no usable key could be obtained; the caller falls back rather
        /// than failing, so a locked or unreachable keychain does not break secret storage
        /// entirely.
        /// </summary>
        public static bool TryGetOrCreateWrappingKey(out byte[] key)
        {
            // Sets an empty array rather than null, so the out value is defined even on the
            // exception path.
            key = [];
            try
            {
                // An existing item wins. If it does not hold exactly 32 bytes, the method reports
                // failure and the caller falls back to the derived key.
                if (TryCopy(out key))
                {
                    return key.Length == 32;
                }

                // Reached only when no item could be read; a new random 32-byte key becomes the
                // item's data.
                key = RandomNumberGenerator.GetBytes(32);
                // TryAdd returns false for any nonzero status, including an item with the same
                // service and account already existing.
                if (TryAdd(key))
                {
                    return true;
                }

                // A concurrent writer beat us to it; read the item it stored.
                CryptographicOperations.ZeroMemory(key);
                // The re-read key is accepted only at exactly 32 bytes; anything else falls
                // through to failure.
                if (TryCopy(out key) && key.Length == 32)
                {
                    return true;
                }

                // Reset so a failed call never hands back a wrong-length key through the out
                // parameter.
                key = [];
                return false;
            }
            catch (DllNotFoundException)
            {
                // Security.framework is absent. Say so to the caller so it can fall back.
                return false;
            }
        }

        /// <summary>
        /// Asks for the item's data. Both the returned CFData and the query dictionary are released
        /// on every path, after the bytes are copied into a managed array.
        /// </summary>
        private static bool TryCopy(out byte[] key)
        {
            var query = SecItemQuery(returnData: true);
            var result = nint.Zero;
            try
            {
                // A nonzero status, including item-not-found, or a null result means there is no
                // key.
                if (SecItemCopyMatching(query, ref result) != 0 || result == nint.Zero)
                {
                    key = [];
                    return false;
                }

                // The copy happens before finally releases result, because the byte pointer
                // belongs to the CFData and becomes invalid with it.
                key = CfDataToBytes(result);
                return key.Length != 0;
            }
            finally
            {
                if (result != nint.Zero)
                {
                    CFRelease(result);
                }

                CFRelease(query);
            }
        }

        /// <summary>
        /// The dictionary retains data, so both references are released here whatever the status
        /// turns out to be.
        /// </summary>
        private static bool TryAdd(byte[] key)
        {
            var data = BytesToCfData(key);
            var attrs = SecItemQuery(returnData: false, data);
            try
            {
                // The result argument is null, so no reference to the new item comes back and
                // nothing extra needs releasing.
                return SecItemAdd(attrs, nint.Zero) == 0;
            }
            finally
            {
                CFRelease(attrs);
                CFRelease(data);
            }
        }

        /// <summary>
        /// Builds the query shared by reading and adding: class, service and account always, plus
        /// the return-data flag for reads and the value data for adds. The caller owns the returned
        /// dictionary and must CFRelease it.
        /// </summary>
        private static nint SecItemQuery(bool returnData, nint data = default)
        {
            var dict = CFDictionaryCreateMutable(nint.Zero, 0, kCFTypeDictionaryKeyCallBacks, kCFTypeDictionaryValueCallBacks);
            var service = CreateCfString(Service);
            var account = CreateCfString(Account);
            try
            {
                CFDictionarySetValue(dict, kSecClass, kSecClassGenericPassword);
                CFDictionarySetValue(dict, kSecAttrService, service);
                CFDictionarySetValue(dict, kSecAttrAccount, account);

                if (returnData)
                {
                    CFDictionarySetValue(dict, kSecReturnData, kCFBooleanTrue);
                }

                // When data is left at its default of zero, as in TryCopy, no value is attached.
                if (data != nint.Zero)
                {
                    CFDictionarySetValue(dict, kSecValueData, data);
                }

                return dict;
            }
            finally
            {
                // The dictionary has retained service and account, so the references from their
                // creation can be dropped here while the dictionary keeps the strings alive.
                if (service != nint.Zero)
                {
                    CFRelease(service);
                }

                if (account != nint.Zero)
                {
                    CFRelease(account);
                }
            }
        }

        // kCFStringEncodingUTF8.
        private static nint CreateCfString(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            return CFStringCreateWithBytes(nint.Zero, bytes, bytes.Length, 0x08000100, false);
        }

        /// <summary>
        /// CFDataCreate copies the bytes into its own storage, so the CFData does not depend on the
        /// managed array afterwards.
        /// </summary>
        private static nint BytesToCfData(byte[] bytes) => CFDataCreate(nint.Zero, bytes, bytes.Length);

        private static byte[] CfDataToBytes(nint data)
        {
            // A non-positive length yields an empty array, which TryCopy reports as failure.
            var length = (int)CFDataGetLength(data);
            if (length <= 0)
            {
                return [];
            }

            var bytes = new byte[length];
            // Reads directly from CoreFoundation's buffer, which is valid only while data is
            // alive.
            Marshal.Copy(CFDataGetBytePtr(data), bytes, 0, length);
            return bytes;
        }

        // kCFBooleanTrue is resolved once: it is an exported CFBooleanRef object, and materialising
        // the value rather than the exported symbol's address keeps every call site simple.
        private static nint GetCfBooleanTrue()
        {
            var symbol = GetCfExport("kCFBooleanTrue");
            // Dereferences the symbol to get the object pointer; when the symbol could not be
            // found, zero is stored instead.
            return symbol == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(symbol);
        }

        /// <summary>
        /// Loads CoreFoundation and returns a symbol address, or zero when the library or symbol is
        /// missing, so static initialisation does not throw in those cases.
        /// </summary>
        private static nint GetCfExport(string name)
        {
            try
            {
                var handle = NativeLibrary.Load("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation");
                return NativeLibrary.GetExport(handle, name);
            }
            catch (DllNotFoundException)
            {
                return nint.Zero;
            }
            catch (EntryPointNotFoundException)
            {
                return nint.Zero;
            }
        }
    }

    // Windows DPAPI. CurrentUser scope ties the protected data to the Windows logon and its
    // machine — the same boundary a reader of keys.db would need to cross to decrypt it.
    [SupportedOSPlatform("windows")]
    private static class WindowsDpapi
    {
        /// <summary>
        /// Tells DPAPI never to show UI, so a call fails instead of prompting.
        /// </summary>
        private const uint CryptProtectUiForbidden = 0x1;

        public static byte[] Protect(ReadOnlySpan<byte> plaintext)
        {
            // DPAPI reads through a raw pointer, so the input is copied into a pinned array;
            // disposal wipes and unpins that copy once the call is done.
            using var pinned = new PinnedBlob(plaintext);
            var input = pinned.Blob;
            // An empty entropy blob adds no extra entropy; Unprotect passes the same empty blob,
            // which keeps the two calls matched.
            var entropy = new DATA_BLOB();
            var output = new DATA_BLOB();

            try
            {
                // No description is attached. On failure, the exception carries the Win32 error,
                // which is available because the import sets SetLastError.
                if (!CryptProtectData(ref input, szDataDescr: null, ref entropy, nint.Zero, nint.Zero, CryptProtectUiForbidden, out output))
                {
                    throw new CryptographicException(Marshal.GetLastPInvokeError());
                }

                // Copies the OS-owned output into managed memory before finally frees it.
                return output.ToArray();
            }
            finally
            {
                output.Free();
            }
        }

        public static byte[] Unprotect(ReadOnlySpan<byte> protectedBytes)
        {
            using var pinned = new PinnedBlob(protectedBytes);
            var input = pinned.Blob;
            var entropy = new DATA_BLOB();
            var output = new DATA_BLOB();

            try
            {
                if (!CryptUnprotectData(ref input, nint.Zero, ref entropy, nint.Zero, nint.Zero, CryptProtectUiForbidden, out output))
                {
                    throw new CryptographicException(Marshal.GetLastPInvokeError());
                }

                return output.ToArray();
            }
            finally
            {
                output.Free();
            }
        }

        /// <summary>
        /// Sequential layout matches the native blob: a 32-bit length followed by a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DATA_BLOB
        {
            public int cbData;
            public nint pbData;

            public readonly byte[] ToArray()
            {
                // A zero-length or null output yields an empty array instead of a copy.
                if (cbData <= 0 || pbData == nint.Zero)
                {
                    return [];
                }

                var bytes = new byte[cbData];
                Marshal.Copy(pbData, bytes, 0, cbData);
                return bytes;
            }

            public readonly void Free()
            {
                // The OS allocated pbData; LocalFree is required, not optional.
                if (pbData != nint.Zero)
                {
                    _ = LocalFree(pbData);
                }
            }
        }

        /// <summary>
        /// Pins a managed copy of the bytes for the duration of a DPAPI call and zeroes that copy
        /// when disposed.
        /// </summary>
        private sealed class PinnedBlob : IDisposable
        {
            private GCHandle _handle;

            public PinnedBlob(ReadOnlySpan<byte> data)
            {
                // A span cannot be pinned by GCHandle, so it is copied to an array; that copy is
                // the one wiped on disposal.
                var array = data.ToArray();
                _handle = GCHandle.Alloc(array, GCHandleType.Pinned);
                Blob = new DATA_BLOB { cbData = array.Length, pbData = _handle.AddrOfPinnedObject() };
            }

            public DATA_BLOB Blob { get; }

            public void Dispose()
            {
                if (_handle.IsAllocated)
                {
                    // Target is read before Free, because the handle no longer reaches the array
                    // afterwards.
                    if (_handle.Target is byte[] array)
                    {
                        CryptographicOperations.ZeroMemory(array);
                    }

                    _handle.Free();
                }
            }
        }

        /// <summary>
        /// Searching only System32 keeps the loader from picking up a same-named library from the
        /// application directory.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn,
            [MarshalAs(UnmanagedType.LPWStr)] string? szDataDescr,
            ref DATA_BLOB pOptionalEntropy,
            nint pvReserved,
            nint pPromptStruct,
            uint dwFlags,
            out DATA_BLOB pDataOut);

        [DllImport("crypt32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn,
            nint ppszDataDescr,
            ref DATA_BLOB pOptionalEntropy,
            nint pvReserved,
            nint pPromptStruct,
            uint dwFlags,
            out DATA_BLOB pDataOut);

        /// <summary>
        /// Frees the output buffers that DPAPI allocates; the return value is not needed.
        /// </summary>
        [DllImport("kernel32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern nint LocalFree(nint hMem);
    }
}
