/*
 * Suspends and resumes a process together with every descendant, so a paused job's children stop
 * with it. On Windows each process in the tree is suspended with NtSuspendProcess (found through a
 * Toolhelp snapshot of parent ids); elsewhere each is sent SIGSTOP / SIGCONT (descendants found
 * through /proc). Both return false when the root cannot be reached.
 */
using System.Runtime.InteropServices;

namespace Calletec.Infrastructure.Processes;

/// <summary>
/// Both entry points list the whole tree first and then act on each member in turn, root first; a
/// member that exits in between only fails its own call.
/// </summary>
internal static class WindowsProcessTree
{
    /// <summary>
    /// Linux signal numbers passed straight to kill: SigStop cannot be caught or ignored by the
    /// target, and SigCont undoes it.
    /// </summary>
    private const int SigStop = 19;
    private const int SigCont = 18;

    public static bool SuspendTree(int pid) => Apply(pid, suspend: true);

    public static bool ResumeTree(int pid) => Apply(pid, suspend: false);

    /// <summary>
    /// The answer is true only when the root itself was suspended or resumed. Failing descendants
    /// do not change it, and members already acted on stay changed even when the root fails. The
    /// listed exception types, such as a missing native library or an unreadable /proc file, give
    /// false; any other exception propagates.
    /// </summary>
    private static bool Apply(int pid, bool suspend)
    {
        try
        {
            var tree = OperatingSystem.IsWindows() ? WindowsTree(pid) : ProcTree(pid);
            var reachedRoot = false;
            foreach (var member in tree)
            {
                var done = OperatingSystem.IsWindows() ? WindowsApply(member, suspend) : kill(member, suspend ? SigStop : SigCont) == 0;
                // Example: tree [100, 101], root 100 signalled, 101 already gone; reachedRoot
                // becomes true on the first member and stays true, so the result is true.
                reachedRoot |= done && member == pid;
            }

            return reachedRoot;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>The root first, then its descendants, read from /proc/&lt;pid&gt;/task/*/children.</summary>
    private static List<int> ProcTree(int root)
    {
        // Breadth-first: the list is both the result and the queue, so i reaches children added on
        // earlier passes. If root 100's children file reads "101 102", the list becomes [100, 101,
        // 102], then 101's children follow. Contains keeps a pid from being added twice, which
        // also stops the walk from looping.
        var tree = new List<int> { root };
        for (var i = 0; i < tree.Count; i++)
        {
            var taskDir = $"/proc/{tree[i]}/task";
            // A process that has gone, or a system without /proc, is skipped, so the tree can be
            // just the root.
            if (!Directory.Exists(taskDir))
            {
                continue;
            }

            // Each thread has its own children file for the processes it created, so every thread
            // is read to find every child.
            foreach (var task in Directory.EnumerateDirectories(taskDir))
            {
                var childrenFile = Path.Combine(task, "children");
                if (!File.Exists(childrenFile))
                {
                    continue;
                }

                foreach (var part in File.ReadAllText(childrenFile).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(part, out var child) && !tree.Contains(child))
                    {
                        tree.Add(child);
                    }
                }
            }
        }

        return tree;
    }

    private static List<int> WindowsTree(int root)
    {
        var parents = new List<(int Pid, int Parent)>();
        // A failed snapshot, a null or invalid handle, falls back to acting on the root alone.
        var snapshot = CreateToolhelp32Snapshot(0x2, 0);
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1))
        {
            return [root];
        }

        try
        {
            // dwSize must hold the struct's size before the first call, or the enumeration fails.
            var entry = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
            for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
            {
                parents.Add(((int)entry.th32ProcessID, (int)entry.th32ParentProcessID));
            }
        }
        finally
        {
            CloseHandle(snapshot);
        }

        // Same breadth-first walk as ProcTree, over the captured (pid, parent) pairs; the child !=
        // tree[i] test skips an entry listed as its own parent.
        var tree = new List<int> { root };
        for (var i = 0; i < tree.Count; i++)
        {
            foreach (var (child, parent) in parents)
            {
                if (parent == tree[i] && child != tree[i] && !tree.Contains(child))
                {
                    tree.Add(child);
                }
            }
        }

        return tree;
    }

    private static bool WindowsApply(int pid, bool suspend)
    {
        const uint ProcessSuspendResume = 0x0800;
        // A zero handle, for example when access is refused, fails this member only.
        var handle = OpenProcess(ProcessSuspendResume, false, (uint)pid);
        if (handle == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            // The ntdll calls return an NTSTATUS, where 0 is success.
            return (suspend ? NtSuspendProcess(handle) : NtResumeProcess(handle)) == 0;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(IntPtr handle);

    [DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(IntPtr handle);

    /// <summary>
    /// The sequential layout mirrors the native PROCESSENTRY32W field order. The IntPtr field makes
    /// the size differ between 32-bit and 64-bit, which is why dwSize is computed with
    /// Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }
}
