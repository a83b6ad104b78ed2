/*
 * Builds a per-machine identifier and a display name for license requests. GetDeviceId first tries
 * the Windows MachineGuid value, read from the 64-bit registry view through advapi32 calls, and
 * falls back to Unity's SystemInfo.deviceUniqueIdentifier when that lookup returns nothing. It
 * then adds a fixed prefix and returns the lowercase hex SHA-256 of the text, so callers only ever
 * see the hash. GetDeviceName trims the machine name and caps its length.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public static class DeviceIdentity
{
    /// <summary>
    /// Predefined root handle for the local-machine hive; it is passed straight to RegOpenKeyEx and
    /// never closed itself.
    /// </summary>
    private static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
    private const int KEY_READ = 0x00020019;
    /// <summary>
    /// Selects the 64-bit registry view, so a 32-bit process reads the same key as a 64-bit one
    /// instead of a redirected copy.
    /// </summary>
    private const int KEY_WOW64_64KEY = 0x0100;
    private const int ERROR_SUCCESS = 0;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegOpenKeyEx(
        UIntPtr hKey,
        string subKey,
        uint options,
        int samDesired,
        out IntPtr phkResult);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueEx(
        IntPtr hKey,
        string valueName,
        IntPtr reserved,
        out uint type,
        byte[] data,
        ref uint dataSize);

    [DllImport("advapi32.dll")]
    private static extern int RegCloseKey(IntPtr hKey);

    public static string GetDeviceId()
    {
        string source = TryGetWindowsMachineGuid();

        if (string.IsNullOrWhiteSpace(source))
        {
            source = SystemInfo.deviceUniqueIdentifier;
        }

        if (string.IsNullOrWhiteSpace(source))
        {
            // Throws instead of hashing an empty source, which would give every such machine the
            // same id; the LicenseManager callers catch this.
            throw new InvalidOperationException("HyperLap could not create a stable device identity.");
        }

        // Changing this prefix changes the id produced on every machine; Trim makes surrounding
        // whitespace in the source irrelevant.
        string salted = "HyperLap.Device.v1|" + source.Trim();

        using (SHA256 sha = SHA256.Create())
        {
            byte[] bytes = Encoding.UTF8.GetBytes(salted);
            byte[] hash = sha.ComputeHash(bytes);

            // The 32 hash bytes become 64 hex characters, two per byte; for example, byte 0x0A is
            // written as "0a".
            StringBuilder sb = new StringBuilder(hash.Length * 2);

            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }

            return sb.ToString();
        }
    }

    public static string GetDeviceName()
    {
        string name = Environment.MachineName;

        if (string.IsNullOrWhiteSpace(name))
        {
            return "HyperLap PC";
        }

        name = name.Trim();

        if (name.Length > 120)
        {
            name = name.Substring(0, 120);
        }

        return name;
    }

    private static string TryGetWindowsMachineGuid()
    {
        IntPtr keyHandle = IntPtr.Zero;

        try
        {
            int openResult = RegOpenKeyEx(
                HKEY_LOCAL_MACHINE,
                @"SOFTWARE\Microsoft\Cryptography",
                0,
                KEY_READ | KEY_WOW64_64KEY,
                out keyHandle);

            if (openResult != ERROR_SUCCESS)
            {
                Debug.LogWarning("[License] Could not open Windows MachineGuid registry key.");
                return null;
            }

            uint valueType;
            // The first query passes a null buffer with size 0, so it only fills dataSize with the
            // value's byte length for the allocation below.
            uint dataSize = 0;

            int sizeResult = RegQueryValueEx(
                keyHandle,
                "MachineGuid",
                IntPtr.Zero,
                out valueType,
                null,
                ref dataSize);

            if (sizeResult != ERROR_SUCCESS || dataSize == 0)
            {
                Debug.LogWarning("[License] Could not determine Windows MachineGuid size.");
                return null;
            }

            byte[] data = new byte[dataSize];

            int dataResult = RegQueryValueEx(
                keyHandle,
                "MachineGuid",
                IntPtr.Zero,
                out valueType,
                data,
                ref dataSize);

            if (dataResult != ERROR_SUCCESS)
            {
                Debug.LogWarning("[License] Could not read Windows MachineGuid.");
                return null;
            }

            // The value is a UTF-16 string whose byte count includes its terminating null, so NUL
            // characters are trimmed before whitespace.
            string guid = Encoding.Unicode.GetString(data).TrimEnd('\0').Trim();

            if (string.IsNullOrWhiteSpace(guid))
            {
                return null;
            }

            return guid;
        }
        catch (Exception e)
        {
            // Any exception, for example the native library being unavailable, yields null so
            // GetDeviceId moves on to Unity's identifier.
            Debug.LogWarning("[License] Windows device identity lookup failed: " + e.GetType().Name);
            return null;
        }
        finally
        {
            // The finally block runs after each return in the try, and the key is closed only if
            // the open call gave back a handle.
            if (keyHandle != IntPtr.Zero)
            {
                RegCloseKey(keyHandle);
            }
        }
    }
}
