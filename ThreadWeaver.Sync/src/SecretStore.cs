/*
 * Keeps account passwords and keys outside the database, each filed under a target string. Each
 * public call picks a backend by platform. On Windows that is a P/Invoke wrapper over the
 * credential API. Elsewhere it is the secret-tool command, with the secret sent over standard
 * input and the target stored as a lookup attribute. Load tells nothing saved (null) apart from a
 * keyring that couldn't be reached (an exception).
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ThreadWeaver.Sync;

/// <summary>
/// Passwords and keys, kept out of the store. On Windows they go to the Credential Manager; elsewhere
/// to the desktop keyring (the Secret Service, e.g. gnome-keyring), reached through libsecret's
/// secret-tool. Where no keyring answers, Save and Load throw PlatformNotSupportedException, and Delete
/// has nothing to remove.
/// </summary>
public static class SecretStore
{
    /// <summary>
    /// Account 7 gives "ThreadWeaver:account:7", so each account has its own entry.
    /// </summary>
    public static string TargetFor(long accountId) => "ThreadWeaver:account:" + accountId;

    public static void Save(string target, string userName, string secret)
    {
        if (OperatingSystem.IsWindows()) { Windows.Write(target, userName, secret); return; }
        // The secret goes through standard input rather than the argument list, so it never
        // appears on a command line. The label is only for display; lookups match the target
        // attribute.
        SecretTool(secret, "store", "--label=ThreadWeaver " + target + " (" + userName + ")", "target", target);
    }

    /// <summary>The secret saved under target, or null when there isn't one.</summary>
    public static string? Load(string target)
        => OperatingSystem.IsWindows() ? Windows.Read(target) : SecretTool(null, "lookup", "target", target);

    /// <summary>Removes what is saved under target; nothing there is not an error.</summary>
    public static void Delete(string target)
    {
        // On the secret-tool path a missing tool is swallowed, since there is then no keyring that
        // could hold anything.
        if (OperatingSystem.IsWindows()) Windows.Delete(target);
        else try { SecretTool(null, "clear", "target", target); } catch (PlatformNotSupportedException) { }
    }

    /// <summary>Standard output, or null when secret-tool found nothing (exit code 1 and no complaint).</summary>
    private static string? SecretTool(string? input, params string[] args)
    {
        var start = new ProcessStartInfo("secret-tool")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // ArgumentList passes each argument as given, without quoting, so a target or label
        // containing spaces stays one argument.
        foreach (var a in args) start.ArgumentList.Add(a);
        Process process;
        try { process = Process.Start(start)!; }
        catch (Win32Exception) { throw new PlatformNotSupportedException("No keyring to save passwords in: secret-tool (libsecret-tools) isn't installed."); }
        using (process)
        {
            // Standard input is always written and then closed, so a command that reads it sees
            // end of input instead of waiting.
            process.StandardInput.Write(input ?? "");
            process.StandardInput.Close();
            // Both output streams are read concurrently before WaitForExit, so a child that fills
            // one pipe can't block while the other waits to be drained.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            if (process.ExitCode == 0) return output.Result;
            // A nonzero exit with nothing on standard error is read as not found and gives null.
            // Any message there means the keyring service itself failed.
            if (error.Result.Trim().Length == 0) return null;
            throw new PlatformNotSupportedException("No keyring answered: " + error.Result.Trim());
        }
    }

    /// <summary>Generic credentials in the Windows Credential Manager.</summary>
    private static class Windows
    {
        private const int Generic = 1, PersistLocalMachine = 2, NotFound = 1168;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string? Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public nint CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public nint Attributes;
            public string? TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref Credential credential, int flags);
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int flags, out nint credential);
        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);
        [DllImport("advapi32.dll")]
        private static extern void CredFree(nint buffer);

        public static void Write(string target, string userName, string secret)
        {
            // Stored as UTF-16 bytes, which is why Read divides the blob size by 2 to get a
            // character count.
            var blob = Encoding.Unicode.GetBytes(secret);
            // The blob lives in unmanaged memory that the API reads from. The finally frees it
            // whether or not the write succeeds.
            var credential = new Credential
            {
                Type = Generic, TargetName = target, UserName = userName, Persist = PersistLocalMachine,
                CredentialBlobSize = blob.Length, CredentialBlob = Marshal.AllocHGlobal(blob.Length),
            };
            try
            {
                Marshal.Copy(blob, 0, credential.CredentialBlob, blob.Length);
                if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { Marshal.FreeHGlobal(credential.CredentialBlob); }
        }

        public static string? Read(string target)
        {
            if (!CredRead(target, Generic, 0, out var p))
            {
                int error = Marshal.GetLastWin32Error();
                // Only a missing credential maps to null; any other failure is thrown with its
                // Win32 error code.
                return error == NotFound ? null : throw new Win32Exception(error);
            }
            try
            {
                // The API allocated this structure. CredFree in the finally releases it after the
                // string has been copied out.
                var credential = Marshal.PtrToStructure<Credential>(p);
                return Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
            }
            finally { CredFree(p); }
        }

        public static void Delete(string target)
        {
            // Deleting something that isn't there is not an error, as on the secret-tool path.
            if (!CredDelete(target, Generic, 0) && Marshal.GetLastWin32Error() != NotFound)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
