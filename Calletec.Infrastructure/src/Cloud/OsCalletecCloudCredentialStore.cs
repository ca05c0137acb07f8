/*
 * Keeps three short secrets as UTF-8 text on the owner's device: the cloud bearer token, the
 * account address and the install id. Each public call checks the operating system. On Windows
 * each value lives in its own generic credential, named by the base target or the base target plus
 * a suffix. Elsewhere each lives in its own file under the app data root, passed through
 * ISecretProtector. Reads answer false instead of throwing when nothing usable is stored, except
 * an unexpected Windows error on the install id. The first unexpected read failure of each
 * instance adds one line to a diagnostics log, and byte buffers holding clear text are zeroed
 * after use.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Keeps the Calletec Cloud sign-in on the owner's device with the operating system's own
/// vault: Windows Credential Manager on Windows, a file protected by the secret protector
/// elsewhere.
/// </summary>
public sealed class OsCalletecCloudCredentialStore : ICalletecCloudCredentialStore
{
    /// <summary>The Windows Credential Manager target the sign-in is kept under.</summary>
    public const string WindowsTargetName = "Calletec/SecureCloud";

    // Written to the diagnostics folder when a stored sign-in could not be read back, so a
    // device that looks signed out can be told from one that never signed in.
    internal const string ReadFailureLogName = "cloud-credential.log";

    // Win32 ERROR_NOT_FOUND: no such credential.
    private const int ErrorNotFound = 1168;

    /// <summary>Suffixed to the main Windows Credential Manager target for the account address.</summary>
    private const string AccountSuffix = "/Account";

    /// <summary>Suffixed to the main Windows Credential Manager target for the install id.</summary>
    private const string InstallSuffix = "/Install";

    private readonly string _directory;
    private readonly string _diagnostics;
    private readonly ISecretProtector _protector;
    private readonly string _windowsTarget;
    /// <summary>
    /// Stays 0 until a read failure has been written up, then becomes 1. It is swapped atomically
    /// in NoteReadFailure, so concurrent readers produce at most one log line per instance.
    /// </summary>
    private int _readFailureNoted;

    public OsCalletecCloudCredentialStore(IAppDataPaths paths, ISecretProtector protector)
        : this(paths, protector, WindowsTargetName)
    {
    }

    /// <summary>
    /// The base target also names the account and install credentials by suffix, so a different
    /// target here moves all three together. File and log paths hang off paths.Root, and nothing on
    /// disk is created until a write or a noted failure.
    /// </summary>
    internal OsCalletecCloudCredentialStore(IAppDataPaths paths, ISecretProtector protector, string windowsTarget)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(protector);
        ArgumentException.ThrowIfNullOrWhiteSpace(windowsTarget);
        _directory = Path.Combine(paths.Root, "secrets", "calletec-cloud");
        _diagnostics = Path.Combine(paths.Root, "diagnostics");
        _protector = protector;
        _windowsTarget = windowsTarget;
    }

    /// <summary>
    /// Performs a full read on every access and throws the token away, so a failing store can write
    /// the one diagnostics line even when only presence was asked.
    /// </summary>
    public bool HasBearerToken => TryReadBearerToken(out _);

    /// <summary>
    /// Takes the Calletec Cloud sign-in off this computer: the log-in key, the account address
    /// and the install id.
    /// </summary>
    public static void ClearWindowsSignIn(string windowsTarget = WindowsTargetName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(windowsTarget);
        // Static, so sign-out can happen without building a store. Unlike Clear, it also removes
        // the install id, and off Windows each Delete returns without doing anything.
        WindowsCredentialVault.Delete(windowsTarget);
        WindowsCredentialVault.Delete(windowsTarget + AccountSuffix);
        WindowsCredentialVault.Delete(windowsTarget + InstallSuffix);
    }

    public bool TryReadBearerToken(out string? token)
    {
        if (OperatingSystem.IsWindows())
        {
            return TryReadWindows(_windowsTarget, out token);
        }

        // False here covers both a missing file and one that could not be opened or decrypted;
        // only the second case is noted in the log.
        return TryReadProtectedFile(path: BearerPath(), out token);
    }

    public void StoreBearerToken(string token)
    {
        // A blank token is refused up front because every read treats blank text as nothing
        // stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        if (OperatingSystem.IsWindows())
        {
            // CredWrite replaces any credential already under the same target and type, so storing
            // again overwrites the old token.
            WindowsCredentialVault.Write(_windowsTarget, token);
            return;
        }

        WriteProtectedFile(path: BearerPath(), token);
    }

    public void Clear()
    {
        // Removes the token and the account on either backend but keeps the install id, so a later
        // TryReadInstallId on this install still finds the same id.
        if (OperatingSystem.IsWindows())
        {
            WindowsCredentialVault.Delete(_windowsTarget);
            WindowsCredentialVault.Delete(AccountTarget());
            return;
        }

        DeleteProtectedFile(path: BearerPath());
        DeleteProtectedFile(path: AccountPath());
    }

    public bool TryReadInstallId(out string? installId)
    {
        if (OperatingSystem.IsWindows())
        {
            // Calls the vault directly rather than through TryReadWindows, so an unexpected error
            // is thrown as IOException instead of being logged and answered as false.
            if (WindowsCredentialVault.TryRead(InstallTarget(), out installId, out var error))
            {
                return true;
            }

            // No install id on record yet is not a failure.
            if (error is 0 or ErrorNotFound)
            {
                return false;
            }

            throw new IOException(
                $"The Calletec Cloud install id could not be read from Windows Credential Manager (error {error.ToString(CultureInfo.InvariantCulture)}).");
        }

        // Off Windows the install id takes the same quiet path as the token: any read failure
        // answers false and may be logged.
        return TryReadProtectedFile(path: InstallPath(), out installId);
    }

    public void StoreInstallId(string installId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installId);
        if (OperatingSystem.IsWindows())
        {
            WindowsCredentialVault.Write(InstallTarget(), installId);
            return;
        }

        WriteProtectedFile(path: InstallPath(), installId);
    }

    public bool TryReadAccount(out string? account)
    {
        if (OperatingSystem.IsWindows())
        {
            return TryReadWindows(AccountTarget(), out account);
        }

        return TryReadProtectedFile(path: AccountPath(), out account);
    }

    public void StoreAccount(string? account)
    {
        // Null or blank means no account, so the stored one is deleted rather than overwritten, on
        // both backends.
        if (OperatingSystem.IsWindows())
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                WindowsCredentialVault.Delete(AccountTarget());
                return;
            }

            WindowsCredentialVault.Write(AccountTarget(), account);
            return;
        }

        if (string.IsNullOrWhiteSpace(account))
        {
            DeleteProtectedFile(path: AccountPath());
            return;
        }

        WriteProtectedFile(path: AccountPath(), account);
    }

    /// <summary>
    /// CredRead fails with 1168 when the target does not exist, which answers false with no log
    /// line. Any other nonzero code also answers false but is written up once. A blank credential
    /// comes back false with error 0 and is likewise not logged.
    /// </summary>
    private bool TryReadWindows(string target, out string? value)
    {
        var answered = WindowsCredentialVault.TryRead(target, out value, out var error);
        // "No such credential" and a read that gave no reason mean nothing is on record;
        // neither is a failure worth reporting.
        if (!answered && error is not 0 and not ErrorNotFound)
        {
            NoteReadFailure(where: "Windows Credential Manager", error: "error " +
                error.ToString(CultureInfo.InvariantCulture));
        }

        return answered;
    }

    /// <summary>
    /// Each of these answers false: no file, zero bytes, or clear text that is blank. Unprotect
    /// failures and file errors of the three caught types are noted once and also answer false. The
    /// out value stays null on every false path.
    /// </summary>
    private bool TryReadProtectedFile(string path, out string? token)
    {
        token = null;
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var protectedBytes = File.ReadAllBytes(path);
            if (protectedBytes.Length == 0)
            {
                return false;
            }

            var clear = _protector.Unprotect(protectedBytes);
            try
            {
                var text = Encoding.UTF8.GetString(clear);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return false;
                }

                token = text;
                return true;
            }
            finally
            {
                // Wipes the decrypted bytes whether or not a token was produced. The returned
                // string is an ordinary managed string and is not wiped.
                CryptographicOperations.ZeroMemory(clear);
            }
        }
        catch (CryptographicException exception)
        {
            NoteReadFailure(where: "the protected file", exception.GetType().Name);
            return false;
        }
        catch (IOException exception)
        {
            NoteReadFailure(where: "the protected file", exception.GetType().Name);
            return false;
        }
        catch (UnauthorizedAccessException exception)
        {
            NoteReadFailure(where: "the protected file", exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Records, once per instance, that a stored sign-in could not be read back, so a device
    /// that looks signed out can be told from one that never signed in.
    /// </summary>
    private void NoteReadFailure(string where, string error)
    {
        // Exchange hands back the old value, so the first caller sees 0 and writes while every
        // later caller sees 1 and returns, even if that first write failed.
        if (Interlocked.Exchange(ref _readFailureNoted, 1) != 0)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(_diagnostics);
            var path = Path.Combine(_diagnostics, ReadFailureLogName);
            // Each line carries a round-trip UTC timestamp, the place read from and only an error
            // code or exception type name, never the stored text.
            File.AppendAllText(path,
                $"{DateTimeOffset.UtcNow:O} The Calletec Cloud sign-in could not be read from {where} " +
                $"({error}). Calletec treats this computer as signed out.{System.Environment.NewLine}");
        }
        catch (IOException)
        {
            // A diagnostic line that cannot be written does not change the answer the
            // caller asked for.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Unlike the reads, this lets protector and file errors reach the caller. The whole file is
    /// overwritten each time, and the clear bytes are wiped once protected.
    /// </summary>
    private void WriteProtectedFile(string path, string token)
    {
        Directory.CreateDirectory(_directory);
        var clear = Encoding.UTF8.GetBytes(token);
        try
        {
            var protectedBytes = _protector.Protect(clear);
            File.WriteAllBytes(path, protectedBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    /// <summary>
    /// Swallows the two caught exception types, so Clear and StoreAccount go on to the next file
    /// when one delete fails.
    /// </summary>
    private static void DeleteProtectedFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // A file that cannot be deleted now is left for a later retry.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// One file per value in the secrets folder, matching the three Windows targets.
    /// </summary>
    private string BearerPath() => Path.Combine(_directory, "bearer.bin");

    private string AccountPath() => Path.Combine(_directory, "account.bin");

    private string InstallPath() => Path.Combine(_directory, "install.bin");

    /// <summary>
    /// For a base target T, the other two credentials are T/Account and T/Install.
    /// </summary>
    private string AccountTarget() => _windowsTarget + AccountSuffix;

    private string InstallTarget() => _windowsTarget + InstallSuffix;

    // Generic credentials in Windows Credential Manager, through advapi32.
    private static class WindowsCredentialVault
    {
        /// <summary>
        /// Write, read and delete all pass this same credential type, so a credential of another
        /// type under the same name is never touched.
        /// </summary>
        private const uint CredTypeGeneric = 1;
        private const uint CredPersistLocalMachine = 2;

        /// <summary>
        /// SetLastError lets Marshal.GetLastPInvokeError report why a call failed, and loading of
        /// the library is restricted to System32.
        /// </summary>
        [DllImport("advapi32.dll",
            EntryPoint = "CredWriteW",
            CharSet = CharSet.Unicode,
            SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

        [DllImport("advapi32.dll",
            EntryPoint = "CredReadW",
            CharSet = CharSet.Unicode,
            SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool CredRead(
            string targetName,
            uint type,
            uint flags,
            out IntPtr credential);

        [DllImport("advapi32.dll",
            EntryPoint = "CredDeleteW",
            CharSet = CharSet.Unicode,
            SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool CredDelete(string targetName, uint type, uint flags);

        [DllImport("advapi32.dll",
            EntryPoint = "CredFree",
            SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern void CredFree(IntPtr credential);

        public static bool TryRead(string target, out string? token, out int error)
        {
            token = null;
            error = 0;
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            if (!CredRead(target, CredTypeGeneric, 0, out var pointer))
            {
                // Read straight after the failed call, before any other interop can overwrite it.
                error = Marshal.GetLastPInvokeError();
                return false;
            }

            try
            {
                var credential = Marshal.PtrToStructure<CREDENTIAL>(pointer);
                // A credential that exists but holds no bytes answers false with error 0, which
                // callers treat as nothing stored.
                if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
                {
                    // A blank credential is nothing to read, not a failure to report.
                    return false;
                }

                // Checked, so a size above int.MaxValue throws OverflowException instead of
                // wrapping to a negative array length.
                var length = checked((int)credential.CredentialBlobSize);
                var blob = new byte[length];
                Marshal.Copy(credential.CredentialBlob, blob, 0, length);
                try
                {
                    var text = Encoding.UTF8.GetString(blob);
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return false;
                    }

                    token = text;
                    return true;
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(blob);
                }
            }
            finally
            {
                // The buffer from CredRead belongs to the system. It is freed on every path once
                // the read succeeded, including the blank and whitespace returns.
                CredFree(pointer);
            }
        }

        public static void Write(string target, string token)
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Windows Credential Manager is only available on Windows.");
            }

            var blob = Encoding.UTF8.GetBytes(token);
            // CredentialBlob is a pointer, so the UTF-8 bytes are copied into unmanaged memory
            // that the finally block frees.
            var buffer = Marshal.AllocHGlobal(blob.Length);
            try
            {
                Marshal.Copy(blob, 0, buffer, blob.Length);
                // UserName and Comment are fixed labels; only the target and the blob vary between
                // the three stored values.
                var credential = new CREDENTIAL
                {
                    Type = CredTypeGeneric,
                    TargetName = target,
                    CredentialBlobSize = (uint)blob.Length,
                    CredentialBlob = buffer,
                    Persist = CredPersistLocalMachine,
                    UserName = "owner",
                    Comment = "Calletec Cloud",
                };

                // A refused write surfaces as an exception that does not carry the Win32 error
                // code.
                if (!CredWrite(ref credential, 0))
                {
                    throw new InvalidOperationException("The OS credential store refused to save the Calletec Cloud sign-in.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(blob);
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static void Delete(string target)
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            // A missing credential is the state the caller asked for, not an error.
            CredDelete(target, CredTypeGeneric, 0);
        }

        /// <summary>
        /// Field order and types follow the native CREDENTIALW layout that CredRead returns and
        /// CredWrite expects. LastWritten is 64 bits to match the native timestamp, and reordering
        /// any field would misread the structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string Comment;
            public long LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }
    }
}
