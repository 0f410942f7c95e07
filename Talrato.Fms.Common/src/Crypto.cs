/*
 * Supplies the database connection string and the text encryption and hashing helpers for FMS
 * code. On Windows, ConnectionStringUtil builds the connection string from this class's
 * IConnectionStringConsumer settings: registry key and value name, default host, database, user
 * and password. Elsewhere the string is a fixed TCP one on port 3306 aimed at Host. Encrypt and
 * Decrypt give PasswordHasher the EncryptionKey, and Hash forwards to its SHA-256 helper.
 */
using System.Runtime.InteropServices;
using Talrato.Common;

namespace Talrato.Fms.Common;

public class Crypto : IConnectionStringConsumer
{
    public string RegistryKey
    {
        get { return @"SOFTWARE\Talrato Technologies\SCC Manager"; }
    }

    public string RegistryValueDb
    {
        get { return "DatabaseName"; }
    }
    
    public bool Use32BitHive
    {
        get { return false; }
    }

    public string EncryptionKey
    {
        get { return new string(new char[] { 'K', 'E', 'Y', '_', 'P', 'L', 'A', 'C', 'E', 'H', 'O', 'L', 'D', 'E', 'R' }); }
    }

    public string DefaultHost
    {
        get { return @"(LocalDb)\MSSQLLocalDB"; }
    }

    public string DefaultDatabase
    {
        get { return "SCC"; }
    }

    public string DefaultUsername
    {
        get { return "SccUser"; }
    }

    public string DefaultPassword
    {
        get { return "PASSWORD_PLACEHOLDER"; }
    }

    public bool DefaultWindowsAuthentication
    {
        get { return false; }
    }

    public static string GetConnectionString()
    {
        // The platform is checked again on every call, because Windows queries RuntimeInformation
        // each time.
        if (Windows)
        {
            return ConnectionStringUtil.GetConnectionString(new Crypto()) + "Encrypt=false";
        }
        else
        {
            // This branch ignores every registry and default setting above, and only the server
            // can vary: with FMS_HOST unset it is 172.17.0.1.
            return
                "protocol=tcp;server=" + Host + ";port=3306;database=FMS;user=app";
        }
    }

    public static string Encrypt(string text)
    {
        // A new instance is built only to read the key; the static helpers hold no state.
        return PasswordHasher.Encrypt(text, new Crypto().EncryptionKey);
    }

    public static string Decrypt(string cipherText)
    {
        return PasswordHasher.Decrypt(cipherText, new Crypto().EncryptionKey);
    }

    public static string Hash(string text)
    {
        return PasswordHasher.GenerateSHA256String(text);
    }

    public static string Hash(byte[] bytes)
    {
        return PasswordHasher.GenerateSHA256String(bytes);
    }

    /// <summary>
    /// The host of the database and of the session service on Linux: FMS_HOST, else 172.17.0.1.
    /// </summary>
    public static string Host
    {
        get { return System.Environment.GetEnvironmentVariable("FMS_HOST") ?? "172.17.0.1"; }
    }

    public static bool Windows
    {
        get { return RuntimeInformation.IsOSPlatform(OSPlatform.Windows); }
    }
}
