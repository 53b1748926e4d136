using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using Alphaleonis.Win32.Filesystem;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using AlphaPath = Alphaleonis.Win32.Filesystem.Path;
using AlphaFile = Alphaleonis.Win32.Filesystem.File;
using AlphaDirectory = Alphaleonis.Win32.Filesystem.Directory;
using System.Diagnostics;

namespace DaldeLia
{
  public static partial class Utils
  {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    private const String REGISTRY_TELLEVEX_BASEKEY = @"Software\TelleVex";
    private const String REGISTRY_DENTALCAD_BASEKEY = @"Software\DentalCAD\Tellevex";

    #region Pwd Encode
    const int pwdRandomBytes = 0;

    const string validHex = "0123456789abcdef";

    static IBufferedCipher symCipher = CipherUtilities.GetCipher("AES/ECB/PKCS7PADDING");
    static KeyParameter aesParams = new KeyParameter(Encoding.ASCII.GetBytes("REPLACE_WITH_32_BYTE_SECRET_KEY!"));

    static SecureRandom random = new SecureRandom();

    public static string BytesToHexStr(byte[] bytes)
    {
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < bytes.Length; i++)
      {
        sb.AppendFormat("{0:x2}", bytes[i]);
      }
      return sb.ToString();
    }
    public static byte[] HexStrToBytes(string hexstr)
    {           
      if (string.IsNullOrEmpty(hexstr))
      {
        throw new ArgumentNullException(nameof(hexstr));
      }

      List<byte> buffer = new List<byte>();
      string str = hexstr.Trim().ToLowerInvariant();

      int start = 0;
      if (str.StartsWith("x", StringComparison.OrdinalIgnoreCase)) 
        start = 1;
      else if (str.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) 
        start = 2;

      if (str.Length <= start || (str.Length - start) % 2 > 0)
      {
        throw new ArgumentException($"Invalid hexadecimal input length");
      }

      for (int i = start; i < str.Length; i++)
      {
        if (validHex.IndexOf(str[i]) < 0)
          throw new ArgumentException($"Invalid hexadecimal char: {str[i]}");
      }

      for (int i = start; i < str.Length; i += 2)
      {
        buffer.Add(Byte.Parse(str.Substring(i, 2), System.Globalization.NumberStyles.HexNumber));
      }

      return buffer.ToArray();
    }

    public static String GetEncryptedDentalCadPreferenceOrFallback(String encryptedName, String fallbackName)
    {
      if (String.IsNullOrEmpty(encryptedName))
      {
        throw new ArgumentNullException("encryptedName");
      }

      try
      {
        using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(REGISTRY_DENTALCAD_BASEKEY))
        {
          if (regKey == null)
          {
            return null;
          }            

          if (!(regKey.GetValue(encryptedName) is byte[] value))
          {
            return GetDentalCadPreference(fallbackName);
          }
          var raw = ProtectedData.Unprotect(value, ProtectedDataEntropy, DataProtectionScope.CurrentUser);
          return Encoding.UTF8.GetString(raw);
        }
      }
      catch (Exception ex)
      {
        log.Error($"Unable to decrypt credentials: {ex}");
        return GetDentalCadPreference(fallbackName);
      }
    }

    public static String GetDentalCadPreference(String name)
    {
      if (String.IsNullOrEmpty(name))
      {
        throw new ArgumentNullException("name");
      }

      using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(REGISTRY_DENTALCAD_BASEKEY))
      {
        if (regKey == null)
        {
          return null;
        }

        Object obj = regKey.GetValue(name);
        if (obj != null)
        {
          return obj.ToString();
        }
        else
        {
          return null;
        }
      }
    }


    public static String GetUserPreference(String module, String name)
    {
      if (String.IsNullOrEmpty(module))
      {
        throw new ArgumentNullException("module");
      }

      if (String.IsNullOrEmpty(name))
      {
        throw new ArgumentNullException("name");
      }

      using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(REGISTRY_TELLEVEX_BASEKEY + @"\" + module))
      {
        if (regKey == null)
        {
          return null;
        }

        Object obj = regKey.GetValue(name);
        if (obj != null)
        {
          return obj.ToString();
        }
        else
        {
          return null;
        }
      }
    }

    public static void SetUserPreference(String module, String name, String value)
    {
      if (String.IsNullOrEmpty(module))
        throw new ArgumentNullException(nameof(module));
      if (String.IsNullOrEmpty(name))
        throw new ArgumentNullException(nameof(name));
      
      RegistryKey regKey = null;
      try
      {
        regKey = Registry.CurrentUser.OpenSubKey(REGISTRY_TELLEVEX_BASEKEY + @"\" + module, true);
        if (regKey == null && value != null)
        {
          regKey = Registry.CurrentUser.CreateSubKey(REGISTRY_TELLEVEX_BASEKEY + @"\" + module);
        }
        if (regKey != null)
        {
          if (value != null)
          {
            regKey.SetValue(name, value);
          }
          else
          {
            regKey.DeleteValue(name, false);
          }
        }
      }
      finally
      {
        if (regKey != null)
        {
          regKey.Dispose();
        }
      }
    }

    public static string EncryptPwd(String password)
    {
      if (String.IsNullOrEmpty(password))
        throw new ArgumentNullException("password");

      // the cipher objects are probably not thread safe
      lock (symCipher)
      {
        symCipher.Init(true, aesParams);
        byte[] realPwd = Encoding.UTF8.GetBytes("#" + password + "#");
        byte[] result = symCipher.DoFinal(realPwd);

        return "#" + BytesToHexStr(result) + "#"; //wrap around with #
      }
    }

    public static String DecryptPwd(String encrypted)
    {
      if (String.IsNullOrEmpty(encrypted))
        throw new ArgumentNullException(nameof(encrypted));

      if (encrypted.Length <= 2 || encrypted[0] != '#' || encrypted[encrypted.Length - 1] != '#')
        throw new ArgumentException(nameof(encrypted));

      // the cipher objects are probably not thread safe
      lock (symCipher)
      {
        symCipher.Init(false, aesParams);
        string work = Encoding.UTF8.GetString(symCipher.DoFinal(HexStrToBytes(encrypted.Substring(1, encrypted.Length - 2))));
        if (work.Length <= 2 || work[0] != '#' || work[work.Length - 1] != '#')
          throw new ArgumentException("Decryption failed", nameof(encrypted));
        else
          return work.Substring(1, work.Length - 2);
      }
    }

    #endregion

    public static DateTime RetrieveLinkerTimestamp(string filePath)
    {
      byte[] buffer = new byte[2048];
      int read = 0;
      FileStream s = null;
      try
      {
        s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        read = s.Read(buffer, 0, 2048);
      }
      finally
      {
        if (s != null)
          s.Close();
      }
        
      // e_lfanew: 60 pointer to pe header

      int peHeader = 0;
      int linkerTimestamp = 0;
      if (0x3C + 4 < read)
      {
        peHeader = BitConverter.ToInt32(buffer, 0x3C);
 
        // offset of intField = 4, 1 int = 4 bytes 
        // => linkerTimestamp = peHeader + 8
        peHeader += 0x08;
      }
      if (peHeader > 0 && (peHeader + 4) < read)
      {
        linkerTimestamp = BitConverter.ToInt32(buffer, peHeader);
      }

      return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(linkerTimestamp);
    }

    public static String InitLogDir(String defaultDir)
    {
      String logDir = ".";
      try
      {
        if (!string.IsNullOrEmpty(defaultDir))
        {
          logDir = AlphaPath.GetLongPath(Environment.ExpandEnvironmentVariables(defaultDir));
        }

        var fileAppender = ((Hierarchy)log4net.LogManager.GetRepository()).Root.Appenders.OfType<FileAppender>().FirstOrDefault();
        if (fileAppender != null && !string.IsNullOrEmpty(fileAppender.File))
        {
          logDir = AlphaPath.GetLongPath(AlphaPath.GetDirectoryName(fileAppender.File));
        }
      }
      catch
      {
        //ignore
      }

      try
      {
        if (!AlphaDirectory.Exists(logDir))
        {
          AlphaDirectory.CreateDirectory(logDir);
        }
      }
      catch
      {
        //ignore
      }

      return logDir;
    }

    public static bool TryDelete(string name, bool directory, int timeout)
    {
      int millis = 10;
      do
      {
        try
        {
          if (directory)
          {
            if (AlphaDirectory.Exists(name))
              AlphaDirectory.Delete(name, true);
            //check again
            if (!AlphaDirectory.Exists(name))
              return true;
          }
          else
          {
            if (AlphaFile.Exists(name))
              AlphaFile.Delete(name);
            //check again
            if (!AlphaFile.Exists(name))
              return true;
          }
        }
        catch (IOException ex)
        {
          if (millis >= timeout) // not more reliable (outdated error?), but timeout is reached
          {
            log.Error($"Try to delete failed for {millis} milliseconds: {name} {ex.Message}");
            return false;
          }
          
        }
        int wait = Math.Min(millis, (timeout - millis));
        if (wait <= 0)
            break;
        millis += wait;
        Thread.Sleep(wait);

      }
      while (millis <= timeout);

      log.Error($"Try to delete failed for {millis} milliseconds: {name}");
      return false;
    }

    private static string _AppBaseDirCache;

    public static string AppBaseDir
    {
      get
      {
        if (!string.IsNullOrWhiteSpace(_AppBaseDirCache))
        {
          return _AppBaseDirCache;
        }
#if NETFRAMEWORK
        string path = Assembly.GetEntryAssembly()?.Location;
#else
        string path = Environment.ProcessPath;
#endif
        if (!string.IsNullOrWhiteSpace(path))
        {
          _AppBaseDirCache = CutFromDir(Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(path), cutFromAppDir);
        }
        return _AppBaseDirCache;
      }
    }

    private static string CutFromDir(string dir, string[] cutParts)
    {
      if (!string.IsNullOrWhiteSpace(dir))
        dir = Alphaleonis.Win32.Filesystem.Path.GetFullPath(dir);

      while (!string.IsNullOrWhiteSpace(dir))
      {
        // ignore platform-specific and config-specific folder names
        var last = Alphaleonis.Win32.Filesystem.Path.GetFileName(dir);
        if (string.IsNullOrWhiteSpace(last) || !cutParts.Any(x => String.Equals(x, last, StringComparison.InvariantCultureIgnoreCase)))
          break;

        // remove last folder
        dir = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(dir);
      }
      return dir;
    }        

    private static byte[] ProtectedDataEntropy { get; } = Encoding.UTF8.GetBytes("welnodor-credentials");

    private static readonly string[] cutFromAppDir =
      new string[]{
        "bin",
        "publish",
        "Debug",
        "Release",
        "Debug64",
        "Release64",

        "net48",
        "x64",
        "x86",
        "win-x64",
        "win-x86",
        "win10-x64",
        "win10-x86",
        "net6.0-windows",
        "Debug64NET6",
        "Release64NET6",
        "DebugNET6",
        "ReleaseNET6",
        "net7.0-windows",
        "Debug64NET7",
        "Release64NET7",
        "DebugNET7",
        "ReleaseNET7",
        "net8.0-windows",
        "Debug64NET8",
        "Release64NET8",
        "DebugNET8",
        "ReleaseNET8",
        "net9.0-windows",
        "Debug64NET9",
        "Release64NET9",
        "DebugNET9",
        "ReleaseNET9",
        "net10.0-windows",
        "net10.0",
        "Debug64NET10",
        "Release64NET10",
        "DebugNET10",
        "ReleaseNET10",

        "Debug64VS2019",
        "Release64VS2019",
        "DebugVS2019",
        "ReleaseVS2019",
        "DebugWithDentalBase",
        "ReleaseWithDentalBase",
        "DebugWithDentalBase64",
        "ReleaseWithDentalBase64"
      };

  }
}
