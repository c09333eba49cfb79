/*
 * Saved logins, kept in credentials.dat in the settings folder. The whole list is serialized to
 * JSON and never written in plain text: on Windows DPAPI protects it for the current user; on other
 * systems AES-GCM encrypts it with a random key kept in credentials.key beside it, readable by the
 * owner alone.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalvotia.Services;

public sealed partial class CredentialEntry : ObservableObject
{
    /// <summary>
    /// A random GUID in 32 hex digits, set when the entry is created and kept through
    /// serialization.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// A change to Title also raises a change for DisplayName, so bound views refresh the shown
    /// name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string _title = "";

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _notes = "";
    /// <summary>
    /// Defaults to the creation time; the store itself never updates it.
    /// </summary>
    [ObservableProperty] private DateTime _updated = DateTime.Now;

    public string DisplayName => string.IsNullOrWhiteSpace(Title) ? "Новая запись" : Title;
}

public sealed class CredentialStore
{
    public static CredentialStore Instance { get; } = new();

    /// <summary>
    /// On systems other than Windows, the saved file is laid out as a 12-byte nonce, then a 16-byte
    /// tag, then the ciphertext.
    /// </summary>
    const int NonceSize = 12;
    const int TagSize = 16;

    public string FilePath => JsonFile.PathOf("credentials.dat");

    string KeyPath => JsonFile.PathOf("credentials.key");

    /// <summary>
    /// Held in memory. Add changes only this list, while Remove and Save write the file.
    /// </summary>
    public List<CredentialEntry> Items { get; private set; } = new();

    /// <summary>
    /// Any failure leaves an empty list: a missing or damaged file, a failed DPAPI call, or an
    /// AES-GCM tag that does not verify.
    /// </summary>
    public void Load()
    {
        try
        {
            Items = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<CredentialEntry>>(Unprotect(File.ReadAllBytes(FilePath))) ?? new()
                : new();
        }
        catch
        {
            Items = new();
        }
    }

    /// <summary>
    /// Adds a blank entry but writes nothing; the entry is persisted on the next Save.
    /// </summary>
    public CredentialEntry Add()
    {
        var entry = new CredentialEntry();
        Items.Add(entry);
        return entry;
    }

    public void Remove(CredentialEntry entry)
    {
        Items.Remove(entry);
        Save();
    }

    /// <summary>
    /// Encrypts and rewrites the whole list each time, creating the settings folder first if
    /// needed.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllBytes(FilePath, Protect(JsonSerializer.SerializeToUtf8Bytes(Items)));
    }

    byte[] Protect(byte[] plain)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

        // A fresh random nonce is drawn on every save, so the same key never encrypts twice with
        // one nonce.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // For example, 100 bytes of JSON produce a file of 12 + 16 + 100 = 128 bytes.
        var result = new byte[NonceSize + TagSize + plain.Length];
        using var aes = new AesGcm(ReadOrCreateKey(), TagSize);
        aes.Encrypt(nonce, plain, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
        nonce.CopyTo(result, 0);
        return result;
    }

    byte[] Unprotect(byte[] data)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

        // Splits the same layout apart; Decrypt throws if the tag does not match, and Load catches
        // that.
        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(ReadOrCreateKey(), TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    /// <summary>
    /// Returns a 32-byte AES-256 key. If the key file is missing, a new key is created, and data
    /// saved under an older key can then no longer be decrypted.
    /// </summary>
    byte[] ReadOrCreateKey()
    {
        if (File.Exists(KeyPath)) return File.ReadAllBytes(KeyPath);
        var key = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        File.WriteAllBytes(KeyPath, key);
        // Restricts the key file to owner read and write right after it is written.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(KeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
