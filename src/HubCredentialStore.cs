/*
 * Persists the hub credential as JSON in a per-user store picked at runtime. On Windows it is a
 * generic Credential Manager entry, reached through Advapi32 P/Invoke; on any other OS it is an
 * AES-GCM encrypted file under the user's application data folder. Load returns null when nothing
 * usable is stored, so a missing entry and an undecryptable file both look like "not enrolled".
 * The file key is derived from the machine id and user name, not stored, so the file only decrypts
 * for the same login on the same machine.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alnorel.QMonitor.Hub;

/// <summary>Hub credential (API key + data).</summary>
public sealed record HubCredential(string ClientId, string ApiKey, string UserEmail, string HubName, DateTime ExpiresAt);

/// <summary>
/// Storage of the <see cref="HubCredential"/>: secure store of the operating system. On Windows it uses the Credential Manager
/// (DPAPI, bound to the local user); on Linux it uses an AES-GCM file (0600) keyed to the user and machine.
/// </summary>
public class HubCredentialStore
{
    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet; SaveLinux creates it.
    /// The property is virtual so a subclass can point the file elsewhere.
    /// </summary>
    protected virtual string LinuxFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "qmonitorhub", "credential.enc");

    /// <summary>Credential of the current user, or <c>null</c> when not enrolled yet.</summary>
    public virtual HubCredential? Load() => OperatingSystem.IsWindows() ? LoadWindows() : LoadLinux();

    /// <summary>Saves (or overwrites) the credential.</summary>
    public virtual void Save(HubCredential credential)
    {
        if (OperatingSystem.IsWindows()) SaveWindows(credential);
        else SaveLinux(credential);
    }

    /// <summary>Removes the stored credential.</summary>
    public virtual void Delete()
    {
        // Deleting when nothing is stored does nothing on either path: the CredDelete result is
        // ignored, and the file is removed only if it exists.
        if (OperatingSystem.IsWindows()) CredDelete(Target, GenericType, 0);
        else if (File.Exists(LinuxFile)) File.Delete(LinuxFile);
    }

    #region  Windows Credential Manager

    private const string Target = "QMonitorHub";
    private const int GenericType = 1;      // CRED_TYPE_GENERIC
    private const int PersistLocalMachine = 2; // CRED_PERSIST_LOCAL_MACHINE (per user)

    /// <summary>
    /// Field order and types mirror the native CREDENTIALW layout for sequential marshaling, so
    /// reordering or retyping a field corrupts reads and writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("Advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("Advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("Advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("Advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    private HubCredential? LoadWindows()
    {
        if (!CredRead(Target, GenericType, 0, out IntPtr ptr))
            return null;
        try
        {
            var cred = Marshal.PtrToStructure<Credential>(ptr);
            // CredentialBlobSize counts bytes, and the blob was written as UTF-16, so it is halved
            // to get characters: a 200-byte blob yields 100 chars.
            string json = Marshal.PtrToStringUni(cred.CredentialBlob, (int)cred.CredentialBlobSize / sizeof(char))!;
            return JsonSerializer.Deserialize<HubCredential>(json);
        }
        finally
        {
            // The string is copied out before this runs, so releasing the buffer allocated by
            // CredRead here leaves the returned credential intact.
            CredFree(ptr);
        }
    }

    private void SaveWindows(HubCredential credential)
    {
        byte[] blob = Encoding.Unicode.GetBytes(JsonSerializer.Serialize(credential));
        // The native struct needs a pointer to the blob, so the bytes are copied to unmanaged
        // memory, which the finally block frees whether or not the write succeeds.
        IntPtr ptr = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, ptr, blob.Length);
            var cred = new Credential
            {
                Type = GenericType,
                TargetName = Target,
                UserName = credential.HubName,
                CredentialBlob = ptr,
                CredentialBlobSize = (uint)blob.Length,
                Persist = PersistLocalMachine,
            };
            if (!CredWrite(ref cred, 0))
                throw new InvalidOperationException($"Could not save the hub key in the Windows Credential Manager (error {Marshal.GetLastWin32Error()}).");
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    #endregion

    #region  File on Linux

    private HubCredential? LoadLinux()
    {
        if (!File.Exists(LinuxFile))
            return null;
        try
        {
            byte[] enc = File.ReadAllBytes(LinuxFile);
            // The file layout is a 12-byte nonce, a 16-byte tag, then ciphertext, so anything
            // under 28 bytes cannot hold a header; a 100-byte file leaves 72 bytes of ciphertext.
            if (enc.Length < 12 + 16)
                return null;
            byte[] nonce = enc[..12], auth = enc[12..28], data = enc[28..];
            var plain = new byte[data.Length];
            using var aes = new AesGcm(LinuxKey(), 16);
            // Throws CryptographicException when the tag does not verify, for example after a
            // machine-id or user-name change; the catch below turns that into null.
            aes.Decrypt(nonce, data, auth, plain);
            return JsonSerializer.Deserialize<HubCredential>(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return null; // unreadable or corrupt file (for example another user's): it is not on this login
        }
    }

    [UnsupportedOSPlatform("windows")]
    private void SaveLinux(HubCredential credential)
    {
        string dir = Path.GetDirectoryName(LinuxFile)!;
        Directory.CreateDirectory(dir);
        // Applied even when the directory already exists, so it is forced to owner-only access
        // (0700).
        File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(credential);
        // The key is identical on every save, so each save draws a fresh random nonce.
        byte[] nonce = RandomNumberGenerator.GetBytes(12), auth = new byte[16], data = new byte[plain.Length];
        using (var aes = new AesGcm(LinuxKey(), 16))
            aes.Encrypt(nonce, plain, data, auth);

        // Writing to a sibling temp file and then renaming it over the target means a reader sees
        // either the old or the new complete file.
        string tmp = LinuxFile + ".tmp";
        using (var stream = new FileStream(tmp, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
        {
            stream.Write(nonce);
            stream.Write(auth);
            stream.Write(data);
        }
        // UnixCreateMode only applies when the file is created, so this also resets a leftover
        // temp file to 0600.
        File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(tmp, LinuxFile, overwrite: true);
    }

    /// <summary>Machine identity + login, hashed with SHA-256 (no secret of its own: its value is binding the file to the login on that machine).</summary>
    private static byte[] LinuxKey()
    {
        // Uses the first machine-id file that exists, falling back to the machine name when
        // neither does.
        string machine = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.Where(File.Exists)
                             .Select(f => File.ReadAllText(f).Trim()).FirstOrDefault()
                         ?? Environment.MachineName;
        // Changing the prefix, the machine id or the user name changes the key, so existing files
        // stop decrypting and Load reports not enrolled.
        return SHA256.HashData(Encoding.UTF8.GetBytes("QMonitorHub-v1:" + machine + ":" + Environment.UserName));
    }

    #endregion
}
