using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TeldeNor.Core;
using ComponentModel = System.ComponentModel;

namespace TeldeNor.Windows;

/// Desktop-owned relay policy. The one-time code is never stored in the
/// profile; the optional password is stored only as its salted hash under a
/// current-user DPAPI envelope.
internal sealed class RelayAccess
{
    private readonly object sync = new();
    private readonly string? path;
    private readonly Queue<DateTime> failures = [];
    private Profile profile;
    private string code = "";
    private DateTime until;

    internal string Key => profile.Key;

    internal bool Enabled { get { lock (sync) return profile.PasswordHash is not null; } }

    internal RelayAccess(string? path)
    {
        this.path = path;
        profile = path is not null && File.Exists(path) ? Read(path)
            : new(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), null, null);
        if (path is not null && !File.Exists(path)) Save(profile);
        Rotate();
    }

    internal (string Code, int Ttl) Current()
    {
        lock (sync)
        {
            var now = DateTime.UtcNow;
            if (until <= now) Rotate();
            return (code, Math.Max(0, (int)Math.Ceiling((until - now).TotalSeconds)));
        }
    }

    internal void Rotate()
    {
        lock (sync)
        {
            string next;
            do { next = RandomNumberGenerator.GetInt32(10_000).ToString("D4", CultureInfo.InvariantCulture); }
            while (next == code);
            code = next;
            until = DateTime.UtcNow.AddMinutes(10);
        }
    }

    internal AccessPath Verify(string credential)
    {
        lock (sync)
        {
            var now = DateTime.UtcNow;
            while (failures.TryPeek(out var old) && old <= now.AddMinutes(-5)) failures.Dequeue();
            if (failures.Count >= 5) return AccessPath.Denied;
            if (Relay.IsCode(credential) && until > now
                && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(credential),
                    Encoding.ASCII.GetBytes(code))) return AccessPath.Attended;
            if (credential.Length is >= 16 and <= Relay.MaximumPasswordLength && profile.Salt is { } salt && profile.PasswordHash is { } expected)
            {
                var hash = PasswordHash(credential, salt);
                try { if (CryptographicOperations.FixedTimeEquals(hash, expected)) return AccessPath.Unattended; }
                finally { CryptographicOperations.ZeroMemory(hash); }
            }
            failures.Enqueue(now);
            return AccessPath.Denied;
        }
    }

    internal void Enable(string password)
    {
        if (password.Length is < 16 or > Relay.MaximumPasswordLength || string.IsNullOrWhiteSpace(password))
            throw new FormatException("Укажите отдельный пароль из 16–128 символов.");
        var salt = RandomNumberGenerator.GetBytes(32);
        var hash = PasswordHash(password, salt);
        lock (sync)
        {
            var next = profile with { Salt = salt, PasswordHash = hash };
            Save(next);
            profile = next;
        }
    }

    internal void Disable()
    {
        lock (sync)
        {
            var next = profile with { Salt = null, PasswordHash = null };
            Save(next);
            profile = next;
        }
    }

    private static byte[] PasswordHash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 600_000, HashAlgorithmName.SHA256, 32);

    private static Profile Read(string path)
    {
        var plain = Transform(File.ReadAllBytes(path), false);
        try
        {
            var p = JsonSerializer.Deserialize<Profile>(plain);
            if (p is null || p.Key.Length != 64 || (p.Salt is null) != (p.PasswordHash is null))
                throw new InvalidDataException("Повреждён профиль TeldeNor.");
            return p;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private void Save(Profile next)
    {
        if (path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(next);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temp, Transform(plain, true)); File.Move(temp, path, true); }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    internal static byte[] Transform(byte[] bytes, bool protect)
    {
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        Blob output = default;
        try
        {
            var input = new Blob { Count = bytes.Length, Data = pin.AddrOfPinnedObject() };
            var ok = protect
                ? CryptProtectData(ref input, null, 0, 0, 0, 1, out output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output);
            if (!ok) throw new ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[output.Count];
            Marshal.Copy(output.Data, result, 0, output.Count);
            return result;
        }
        finally
        {
            if (output.Data != 0) LocalFree(output.Data);
            pin.Free();
        }
    }

    private record Profile(string Key, byte[]? Salt, byte[]? PasswordHash);

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Count;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string? description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, uint flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, uint flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr data);
}
