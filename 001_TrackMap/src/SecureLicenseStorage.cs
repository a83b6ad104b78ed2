/*
 * Keeps one license key on disk, encrypted for the current Windows user with DPAPI through Crypt32
 * P/Invoke. Saving wraps the trimmed key and a UTC timestamp in JSON, encrypts the UTF-8 bytes and
 * overwrites a single file under Application.persistentDataPath. Loading reverses these steps. A
 * load that finds an empty file, undecryptable data or a blank key deletes the file and returns
 * false, so a bad file does not linger.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

public static class SecureLicenseStorage
{
    private const string FileName = "hyperlap-license.dat";

    /// <summary>
    /// Standard DPAPI flag that makes the call fail rather than show any prompt.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn,
        string szDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DATA_BLOB pDataOut);

    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn,
        IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DATA_BLOB pDataOut);

    [DllImport("Kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Field order and types match the Win32 DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    [Serializable]
    private class StoredLicenseData
    {
        public string licenseKey;
        public string savedAtUtc;
    }

    private static string StoragePath
    {
        get
        {
            return Path.Combine(Application.persistentDataPath, FileName);
        }
    }

    /// <summary>
    /// Checks only that the file exists, not that it can be decrypted.
    /// </summary>
    public static bool HasStoredLicense()
    {
        return File.Exists(StoragePath);
    }

    public static bool TryLoadLicenseKey(out string licenseKey)
    {
        // licenseKey is null on every path that returns false.
        licenseKey = null;

        if (!File.Exists(StoragePath))
        {
            return false;
        }

        try
        {
            byte[] encryptedBytes = File.ReadAllBytes(StoragePath);

            if (encryptedBytes == null || encryptedBytes.Length == 0)
            {
                DeleteStoredLicense();
                return false;
            }

            // DpapiUnprotect throws on failure, including data protected under another Windows
            // user. The catch below then removes the file.
            byte[] decryptedBytes = Unprotect(encryptedBytes);
            string json = Encoding.UTF8.GetString(decryptedBytes);

            StoredLicenseData storedData = JsonUtility.FromJson<StoredLicenseData>(json);

            if (storedData == null || string.IsNullOrWhiteSpace(storedData.licenseKey))
            {
                DeleteStoredLicense();
                return false;
            }

            licenseKey = storedData.licenseKey.Trim();
            return true;
        }
        catch (Exception exception)
        {
            // Logs only the exception type, so no key material reaches the log.
            Debug.LogWarning($"[License] Stored license data could not be read. {exception.GetType().Name}");
            DeleteStoredLicense();
            return false;
        }
    }

    public static bool SaveLicenseKey(string licenseKey)
    {
        // A blank key is rejected without touching any existing file.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return false;
        }

        try
        {
            StoredLicenseData storedData = new StoredLicenseData
            {
                licenseKey = licenseKey.Trim(),
                savedAtUtc = DateTime.UtcNow.ToString("O")
            };

            string json = JsonUtility.ToJson(storedData);
            byte[] plainBytes = Encoding.UTF8.GetBytes(json);
            byte[] encryptedBytes = Protect(plainBytes);

            string directoryPath = Path.GetDirectoryName(StoragePath);

            if (!string.IsNullOrWhiteSpace(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // Replaces any previously stored key.
            File.WriteAllBytes(StoragePath, encryptedBytes);
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError($"[License] Could not securely store license data. {exception.GetType().Name}");
            return false;
        }
    }

    public static void DeleteStoredLicense()
    {
        // Errors are logged and swallowed, so callers such as TryLoadLicenseKey never throw from
        // here.
        try
        {
            if (File.Exists(StoragePath))
            {
                File.Delete(StoragePath);
            }
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[License] Could not delete stored license data. {exception.GetType().Name}");
        }
    }

    private static byte[] Protect(byte[] data)
    {
        return DpapiProtect(data);
    }

    private static byte[] Unprotect(byte[] data)
    {
        return DpapiUnprotect(data);
    }

    private static byte[] DpapiProtect(byte[] data)
    {
        DATA_BLOB inputBlob = CreateBlob(data);
        DATA_BLOB outputBlob = new DATA_BLOB();

        try
        {
            // The description string is stored inside the encrypted blob. Passing no entropy means
            // only the user scope protects the data.
            bool success = CryptProtectData(
                ref inputBlob,
                "HyperLap License",
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero,
                CRYPTPROTECT_UI_FORBIDDEN,
                ref outputBlob);

            if (!success)
            {
                throw new InvalidOperationException("Windows DPAPI encryption failed.");
            }

            // The data is copied into a managed array before the finally block frees the native
            // buffer.
            return CopyBlob(outputBlob);
        }
        finally
        {
            // The input was allocated with AllocHGlobal and is freed with FreeHGlobal. The DPAPI
            // output must be released with LocalFree.
            FreeInputBlob(inputBlob);

            if (outputBlob.pbData != IntPtr.Zero)
            {
                LocalFree(outputBlob.pbData);
            }
        }
    }

    private static byte[] DpapiUnprotect(byte[] data)
    {
        DATA_BLOB inputBlob = CreateBlob(data);
        DATA_BLOB outputBlob = new DATA_BLOB();

        try
        {
            bool success = CryptUnprotectData(
                ref inputBlob,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero,
                CRYPTPROTECT_UI_FORBIDDEN,
                ref outputBlob);

            if (!success)
            {
                throw new InvalidOperationException("Windows DPAPI decryption failed.");
            }

            return CopyBlob(outputBlob);
        }
        finally
        {
            FreeInputBlob(inputBlob);

            if (outputBlob.pbData != IntPtr.Zero)
            {
                LocalFree(outputBlob.pbData);
            }
        }
    }

    private static DATA_BLOB CreateBlob(byte[] data)
    {
        // Copies the managed bytes into unmanaged memory that the caller must release with
        // FreeInputBlob.
        DATA_BLOB blob = new DATA_BLOB
        {
            cbData = data.Length,
            pbData = Marshal.AllocHGlobal(data.Length)
        };

        Marshal.Copy(data, 0, blob.pbData, data.Length);
        return blob;
    }

    private static byte[] CopyBlob(DATA_BLOB blob)
    {
        byte[] result = new byte[blob.cbData];
        Marshal.Copy(blob.pbData, result, 0, blob.cbData);
        return result;
    }

    private static void FreeInputBlob(DATA_BLOB blob)
    {
        if (blob.pbData != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(blob.pbData);
        }
    }
}
