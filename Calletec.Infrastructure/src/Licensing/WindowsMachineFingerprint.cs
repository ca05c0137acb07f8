/*
 * Derives a machine fingerprint by choosing one source string and hashing it. On Windows the
 * source is the first usable value from the firmware SMBIOS type 1 UUID, then the registry
 * MachineGuid, then a platform and core-count string; other platforms go straight to that last
 * string. The two native readers return null on any failure, so the chain falls through instead of
 * throwing. The chosen source is prefixed, hashed with SHA-256, and computed at most once per
 * instance.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Calletec.Core.Licensing;

namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// <see cref="IMachineFingerprint"/> backed by the Windows machine's stable identity.
/// </summary>
/// <remarks>
/// <para>
/// The GUID is only LOCAL DETERMINISTIC MATERIAL, NEVER the published value. Before it is
/// hashed it passes through two gates:
/// </para>
/// <list type="bullet">
///   <item><description>Preference: SMBIOS UUID &gt; Windows <c>MachineGuid</c> &gt; a
///   portable composite.</description></item>
///   <item><description>Identifier guard: the SMBIOS UUID table transports a GUID, so without
///   the guard an all-zero / all-FF sentinel UUID would be treated as an identifier and
///   collapse every affected machine to one fingerprint. Sentinels are rejected
///   and fall through.</description></item>
/// </list>
/// <para>
/// The source is domain-separated (<c>Calletec.Machine.v1</c>) and SHA-256 reduced, so shared
/// code, logs, and the public envelope never carry the raw GUID.
/// </para>
/// </remarks>
public sealed class WindowsMachineFingerprint : IMachineFingerprint
{
    /// <summary>
    /// Changing this prefix changes every derived fingerprint, so machines already bound under the
    /// old value would no longer match.
    /// </summary>
    private const string DomainPrefix = "Calletec.Machine.v1";

    // SMBIOS System Information (Type 1) UUID field: offset 08h, 16 bytes.
    private const int DataOffset = 8;                  // 08h-17h: system UUID bytes
    /// <summary>
    /// With DataOffset, a type 1 structure needs a formatted length of at least 8 + 16 = 24 bytes
    /// to hold the UUID.
    /// </summary>
    private const int UuidLength = 16;

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("kernel32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern uint GetSystemFirmwareTable(
        uint firmwareTableProviderSignature,
        uint firmwareTableId,
        [Out] byte[]? firmwareTableBuffer,
        uint bufferSize);

    /// <summary>
    /// The default Lazy mode is thread-safe, so concurrent first reads of Current run Compute only
    /// once.
    /// </summary>
    private readonly Lazy<string> _current = new(Compute);

    /// <inheritdoc />
    public string Current => _current.Value;

    /// <summary>
    /// The source functions are passed as delegates, so later sources are invoked only when every
    /// earlier one returns null.
    /// </summary>
    private static string Compute() =>
        Derive(OperatingSystem.IsWindows() ? ChooseSource(TryReadSmbiosUuid, TryReadMachineGuid, PortableComposite) : PortableComposite());

    /// <summary>
    /// Precedence: SMBIOS UUID, then Windows <c>MachineGuid</c>, then the
    /// least-durable portable composite.
    /// </summary>
    internal static string ChooseSource(Func<string?> smbiosUuid, Func<string?> machineGuid, Func<string> portable) =>
        smbiosUuid() ?? machineGuid() ?? portable();

    /// <summary>Domain-separates and reduces a source.</summary>
    internal static string Derive(string source) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DomainPrefix + "|" + source))).ToLowerInvariant();

    /// <summary>
    /// For example, this yields "Win32NT|8" on an eight-core Windows machine, so any machines
    /// sharing platform and core count produce the same fingerprint.
    /// </summary>
    private static string PortableComposite() =>
        $"{Environment.OSVersion.Platform}|{Environment.ProcessorCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    [SupportedOSPlatform("windows")]
    private static string? TryReadSmbiosUuid()
    {
        // 'RSMB' signature.
        const uint rawSmbios = 0x52534D42;

        try
        {
            // A null buffer with size 0 asks the firmware API for the required byte count, and a
            // result of 0 means the table is unavailable.
            var size = GetSystemFirmwareTable(rawSmbios, 0, null, 0);
            if (size == 0)
            {
                return null;
            }

            var buffer = new byte[size];
            var readSize = GetSystemFirmwareTable(rawSmbios, 0, buffer, size);
            // Any length larger than the allocated buffer is rejected so the parser never indexes
            // past the array.
            if (readSize == 0 || readSize > size)
            {
                return null;
            }

            // Walk the structure table after the 8-byte raw header,
            // bounded by the returned length.
            return ExtractSmbiosUuid(buffer, (int)readSize);
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Structures are walked in table order, and the first type 1 structure with a meaningful UUID
    /// wins; an end-of-table marker, a header shorter than 4 bytes, or a structure overrunning
    /// length stops the walk with null.
    /// </summary>
    internal static string? ExtractSmbiosUuid(byte[] table, int length)
    {
        if (length <= DataOffset)
        {
            return null;
        }

        var offset = DataOffset;
        while (offset + 4 <= length)
        {
            var type = table[offset];
            var formattedLength = table[offset + 1];

            if (formattedLength < 4 || offset + formattedLength > length || type == 0x7F)
            {
                break;
            }

            // System Information (Type 1), at least 08h-17h present.
            if (type == 1 && offset + DataOffset + UuidLength <= offset + formattedLength)
            {
                var uuid = new byte[UuidLength];
                Array.Copy(table, offset + DataOffset, uuid, 0, UuidLength);

                // Identifier guard: reject the all-zero and all-FF sentinel UUIDs
                // rather than admit a placeholder as a shared identifier.
                if (IsMeaningful(uuid))
                {
                    // The 16 bytes are hex-encoded in table order, giving a 32-character lowercase
                    // string.
                    return Convert.ToHexString(uuid).ToLowerInvariant();
                }
            }

            // Attached string-set: strings are terminated by double-NUL, contiguous after
            // the formatted area of this structure.
            var stringStart = offset + formattedLength;
            var next = stringStart;
            // A structure with no strings has its double NUL at stringStart, so the loop exits at
            // once and next lands two bytes later on the following header.
            while (next + 1 < length && (table[next] != 0 || table[next + 1] != 0))
            {
                next++;
            }

            next += 2;
            // This stops the outer loop if offset would fail to move forward.
            if (next <= offset)
            {
                break;
            }

            offset = next;
        }

        return null;
    }

    /// <summary>True when the UUID bytes are neither the all-zero nor the all-FF sentinel.</summary>
    private static bool IsMeaningful(byte[] uuid)
    {
        // Both flags start true and each byte can only clear them, so one differing byte marks the
        // UUID as meaningful.
        var allZero = true;
        var allFf = true;
        foreach (var b in uuid)
        {
            if (b != 0) allZero = false;
            if (b != 0xFF) allFf = false;
        }

        return !allZero && !allFf;
    }

    [SupportedOSPlatform("windows")]
    private static string? TryReadMachineGuid()
    {
        // HKEY_LOCAL_MACHINE, read as REG_SZ from the 64-bit registry view.
        const int hkeyLocalMachine = unchecked((int)0x80000002);
        const uint rrfRtRegSz = 0x00010002; // RRF_RT_REG_SZ | RRF_SUBKEY_WOW6464KEY

        try
        {
            // The first call passes no buffer so the API reports the needed byte size, including
            // the terminating NUL.
            uint size = 0;
            var status = RegGetValueW(
                hkeyLocalMachine,
                @"SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                rrfRtRegSz,
                out _,
                null,
                ref size);

            if (status != 0 && status != 234 /* ERROR_MORE_DATA */ || size == 0)
            {
                return null;
            }

            // The second call overwrites size with the bytes actually written, which bounds the
            // decode below.
            var buffer = new byte[(int)size];
            status = RegGetValueW(
                hkeyLocalMachine,
                @"SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                rrfRtRegSz,
                out _,
                buffer,
                ref size);

            if (status != 0)
            {
                return null;
            }

            // The value is UTF-16, and the trailing NUL is trimmed so the source string holds only
            // the GUID text.
            var guid = Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0');
            return string.IsNullOrWhiteSpace(guid) ? null : guid;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a Win32 status code directly, where 0 is success, instead of going through the
    /// last-error value.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    private static extern int RegGetValueW(
        nint hkey,
        string subKey,
        string value,
        uint flags,
        out uint type,
        [Out] byte[]? data,
        ref uint dataSize);
}
