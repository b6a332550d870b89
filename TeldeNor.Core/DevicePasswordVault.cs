/*
 * Stores device passwords in one file, encrypted with AES-GCM under a key derived from a numeric
 * PIN by PBKDF2. The whole block also passes through the supplied protect callback, with true when
 * writing and false when reading. Unlock decrypts the file and keeps the key, salt and password
 * map in memory until Lock, Disable or Dispose clears them. Remember, Forget and Verify need that
 * unlocked state, and SetPin needs it once the file exists. Each save encrypts the whole map again
 * with a fresh nonce.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TeldeNor.Core;

/// <summary>Optional local PIN vault. The host password is never written in plain text.</summary>
public sealed class DevicePasswordVault(string path, Func<byte[], bool, byte[]> protect) : IDisposable
{
    private const int Header = 45; // version+salt+nonce+tag
    private byte[]? key, salt;
    private Dictionary<string, string> passwords = [];

    public bool Enabled => File.Exists(path);
    public bool Unlocked => key is not null;
    public static bool ValidPin(string pin) => pin.Length == 4 && pin.All(char.IsAsciiDigit);
    /// <summary>
    /// A first byte of 1 marks a six-digit PIN and 2 a four-digit one; with no file the length is
    /// 4.
    /// </summary>
    public int PinLength => !Enabled || ReadBlock()[0] != 1 ? 4 : 6;

    public bool Unlock(string pin)
    {
        if ((pin.Length != 4 && pin.Length != 6) || !pin.All(char.IsAsciiDigit)) return false;
        // Locking first means a failed attempt leaves the vault locked instead of holding the
        // earlier key.
        Lock(); byte[] block = ReadBlock();
        if (pin.Length != (block[0] == 1 ? 6 : 4)) return false;
        byte[] blockSalt = block[1..17];
        byte[] derived = Derive(pin, blockSalt), clear = new byte[block.Length - Header];
        try
        {
            using var aes = new AesGcm(derived, 16);
            // The block holds the salt at bytes 1-16, the nonce at 17-28, the tag at 29-44, and
            // the ciphertext from 45. A wrong PIN fails the tag check and returns false, while bad
            // JSON or more than 24 entries throws.
            aes.Decrypt(block.AsSpan(17, 12), block.AsSpan(Header), block.AsSpan(29, 16), clear);
            var items = JsonSerializer.Deserialize<Dictionary<string, string>>(clear)
                        ?? throw new IOException("Повреждено хранилище паролей.");
            if (items.Count > 24) throw new IOException("Повреждено хранилище паролей.");
            passwords = items; salt = blockSalt; key = derived; return true;
        }
        catch (AuthenticationTagMismatchException) { return false; }
        finally
        {
            // The derived key is wiped unless it became the held key; the decrypted bytes are
            // always wiped.
            if (!ReferenceEquals(key, derived)) CryptographicOperations.ZeroMemory(derived);
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    public void SetPin(string pin)
    {
        // Only four digits are accepted here, and Save writes version 2 by default, so a new PIN
        // turns a six-digit vault into a four-digit one.
        if (!ValidPin(pin)) throw new ArgumentException("PIN должен содержать четыре цифры.", nameof(pin));
        if (Enabled && !Unlocked) throw new InvalidOperationException("Сначала разблокируйте приложение.");
        byte[] newSalt = RandomNumberGenerator.GetBytes(16), newKey = Derive(pin, newSalt);
        // The old key is wiped only after the file is saved under the new one. If Save throws, the
        // previous key stays and newKey is wiped.
        try { Save(passwords, newKey, newSalt); if (key is not null) CryptographicOperations.ZeroMemory(key); key = newKey; salt = newSalt; }
        finally { if (!ReferenceEquals(key, newKey)) CryptographicOperations.ZeroMemory(newKey); }
    }

    public string? Get(string id) => Unlocked ? passwords.GetValueOrDefault(id) : null;

    public bool Verify(string pin)
    {
        if (key is null || salt is null || pin.Length != PinLength
            || !pin.All(char.IsAsciiDigit)) return false;
        // The key is derived again with the held salt and compared in constant time; the file is
        // not read.
        byte[] check = Derive(pin, salt);
        try { return CryptographicOperations.FixedTimeEquals(key, check); }
        finally { CryptographicOperations.ZeroMemory(check); }
    }

    public void Remember(string id, string password)
    {
        if (key is null || salt is null) throw new InvalidOperationException("Разблокируйте сохранённые пароли.");
        Relay.DeviceId(id);
        if (Relay.IsCode(password)) throw new ArgumentException("Одноразовый код не сохраняется.", nameof(password));
        Relay.ValidateCredential(password);
        var next = new Dictionary<string, string>(passwords);
        next.Remove(id);
        // Removing the id first means an update does not count toward the limit. With 24 others
        // present, the first key the dictionary enumerates is evicted.
        if (next.Count >= 24) next.Remove(next.Keys.First());
        next.Add(id, password);
        // The version byte keeps the current PIN length, and the map is replaced only after the
        // save succeeds.
        Save(next, key, salt, (byte)(PinLength == 6 ? 1 : 2)); passwords = next;
    }

    public void Forget(string id)
    {
        if (key is null || salt is null || !passwords.ContainsKey(id)) return;
        var next = new Dictionary<string, string>(passwords); next.Remove(id);
        Save(next, key, salt, (byte)(PinLength == 6 ? 1 : 2)); passwords = next;
    }

    /// <summary>
    /// Deletes the file, then clears the key and passwords from memory.
    /// </summary>
    public void Disable() { if (!Unlocked) throw new InvalidOperationException("Разблокируйте приложение."); File.Delete(path); Lock(); }
    public void Lock() { if (key is not null) CryptographicOperations.ZeroMemory(key); key = salt = null; passwords.Clear(); }
    public void Dispose() => Lock();

    /// <summary>
    /// 600,000 rounds of PBKDF2-SHA256 produce a 32-byte AES-256 key.
    /// </summary>
    private static byte[] Derive(string pin, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(pin, salt, 600_000, HashAlgorithmName.SHA256, 32);

    private byte[] ReadBlock()
    {
        long length = new FileInfo(path).Length;
        // The raw size is checked before the protect callback runs.
        if (length is < Header or > 20_000) throw new IOException("Повреждено хранилище паролей.");
        byte[] block = protect(File.ReadAllBytes(path), false);
        if (block.Length < Header || block[0] is not (1 or 2)) throw new IOException("Неизвестный формат хранилища паролей.");
        return block;
    }
    private void Save(Dictionary<string, string> items, byte[] encryptionKey, byte[] encryptionSalt, byte version = 2)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(items), block = new byte[Header + json.Length];
        // The temporary name is fixed, and finally deletes it whether or not the move took place;
        // the plaintext JSON is wiped.
        string temp = path + ".tmp";
        try
        {
            block[0] = version; encryptionSalt.CopyTo(block, 1); RandomNumberGenerator.Fill(block.AsSpan(17, 12));
            using var aes = new AesGcm(encryptionKey, 16);
            aes.Encrypt(block.AsSpan(17, 12), json, block.AsSpan(Header), block.AsSpan(29, 16));
            File.WriteAllBytes(temp, protect(block, true)); File.Move(temp, path, true);
        }
        finally { CryptographicOperations.ZeroMemory(json); File.Delete(temp); }
    }
}
