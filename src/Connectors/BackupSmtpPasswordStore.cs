/*
 * Keeps one password in a file encrypted with Windows DPAPI for the current user and a fixed
 * entropy value, so only the same Windows account can read it back. Load, Save and Clear each work
 * directly on the file at the path set in the constructor, and nothing is cached between calls. A
 * missing file means no password is stored.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Core.Connectors;

internal sealed class BackupSmtpPasswordStore
{
    /// <summary>
    /// Unprotect needs exactly these bytes again, so changing them makes every previously saved
    /// file unreadable.
    /// </summary>
    private static readonly byte[] entropy = Encoding.UTF8.GetBytes("FenvaNor.BackupSmtp.backup@sender.example.v1");
    private readonly string path;

    public BackupSmtpPasswordStore() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FenvaNor",
        "BackupSmtp",
        "password.dat"))
    {
    }

    internal BackupSmtpPasswordStore(string path)
    {
        this.path = path;
    }

    public string Load()
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var protectedBytes = File.ReadAllBytes(path);
        // Throws CryptographicException when the file is damaged or was written by another user;
        // Load lets it propagate to the caller.
        var bytes = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
        try
        {
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            Array.Clear(bytes, 0, bytes.Length);
        }
    }

    public void Save(string password)
    {
        var plain = Encoding.UTF8.GetBytes(password);
        byte[] protectedBytes;
        try
        {
            protectedBytes = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
        }
        finally
        {
            Array.Clear(plain, 0, plain.Length);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path));

        // The data is written to a uniquely named sibling file first and then swapped in, so a
        // half-written file never sits at path.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, protectedBytes);
            if (File.Exists(path))
            {
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
        finally
        {
            // If the write or the swap fails, the leftover temporary file is removed here; after a
            // successful swap it no longer exists.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public void Clear()
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
