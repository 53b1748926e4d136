using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;

using Path = Alphaleonis.Win32.Filesystem.Path;
using Directory = Alphaleonis.Win32.Filesystem.Directory;

using Microsoft.Win32;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;


namespace DaldeLia
{
	/// <summary>
	/// Class Utils
	/// </summary>
	public class Utils
	{
		//#################################
		#region Logger
		//#################################

		// log4net logger.
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#endregion

		//#################################
		#region Encyrption of TelleVex Passwords
		//#################################

		/// <summary>
		/// Base key for TelleVex RegistryKey
		/// </summary>
		const string REGISTRY_TELLEVEX_BASEKEY = @"Software\TelleVex";

		/// <summary>
		/// Base key for DentalCAD RegistryKey
		/// </summary>
		const string REGISTRY_DENTALCAD_BASEKEY = @"Software\DentalCAD\Tellevex";

		/// <summary>
		/// Encrypt/Decrypt object
		/// </summary>
		static IBufferedCipher symCipher = CipherUtilities.GetCipher("AES/ECB/PKCS7PADDING");

		/// <summary>
		/// Encryption key
		/// </summary>
		static KeyParameter aesParams = new KeyParameter(Encoding.ASCII.GetBytes("REPLACE_WITH_32_BYTE_SECRET_KEY!"));

		/// <summary>
		/// Random object
		/// </summary>
		static SecureRandom random = new SecureRandom();

		/// <summary>
		/// Flag : To determines if the crypted password must be crypted with clear random leader.
		///        Should be never used: To let reading and writing as before
		/// </summary>
		private const int pwdRandomBytes = 0;

		/// <summary>
		/// Hexadecimal valid caracters
		/// </summary>
		private const string validHex = "0123456789abcdef";

		/// <summary>
		/// Convert a table of byte in a hex string.
		/// </summary>
		/// <param name="bytes">array of byte</param>
		/// <returns>converted hex string</returns>
		public static string BytesToHexStr(byte[] bytes)
		{
			var hex = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++)
			{
				hex.AppendFormat("{0:x2}", bytes[i]);
			}
			return hex.ToString();
		}


		/// <summary>
		/// Convert a hexa string into an array of bytes
		/// </summary>
		/// <param name="hexstr">hex string</param>
		/// <returns>converted array ob bytes</returns>
		public static byte[] HexStrToBytes(string hexstr)
		{
			if (string.IsNullOrEmpty(hexstr))
			{
				throw new ArgumentNullException(@"hexstr");
			}

			List<byte> ret = new List<byte>();
			string hexparam = hexstr.Trim().ToLowerInvariant();

			// Hex prefix
			int offset = 0;
			if (hexparam.StartsWith(@"x"))
			{
				offset = 1;
			}
			else if (hexparam.StartsWith(@"0x"))
			{
				offset = 2;
			}

			// Check Values
			if ((hexparam.Length <= offset) || ((hexparam.Length - offset) % 2 > 0))
			{
				throw new ArgumentException(@"Invalid hexadecimal input length");
			}

			for (int i = offset; i < hexparam.Length; ++i)
			{
				if (validHex.IndexOf(hexparam[i]) < 0)
				{
					throw new ArgumentException(@"Invalid hexadecimal char: " + hexparam[i]);
				}
			}

			for (int i = offset; i < hexparam.Length; i += 2)
			{
				ret.Add(byte.Parse(hexparam.Substring(i, 2), System.Globalization.NumberStyles.HexNumber));
			}

			// done
			return ret.ToArray();
		}


		/// <summary>
		/// Get a user preference as a string. Exception if path is null
		/// </summary>
		/// <param name="name">key name</param>
		/// <returns>preference value null if not exists</returns>
		public static string GetDentalCadPreference(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException(@"name");
			}

			using (RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey(REGISTRY_DENTALCAD_BASEKEY))
			{
				if (settingsKey == null)
				{
					return null;
				}
				object value = settingsKey.GetValue(name, null);
				if (value != null)
				{
					return value.ToString();
				}
				return null;
			}
		}


		/// <summary>
		/// Get a user preference as a string. Exception if path is null
		/// </summary>
		/// <param name="module">module name</param>
		/// <param name="name">key name</param>
		/// <returns>preference value null if not exists</returns>
		public static string GetUserPreference(string module, string name)
		{
			if (string.IsNullOrEmpty(module))
			{
				throw new ArgumentNullException(@"module");
			}
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException(@"name");
			}

			using (RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey(@"Software\TelleVex\" + module))
			{
				if (settingsKey == null)
				{
					return null;
				}

				object value = settingsKey.GetValue(name, null);
				if (value != null)
				{
					return value.ToString();
				}
				return null;
			}
		}


		/// <summary>
		/// Set a user preference as a string. If value is null, the key is removed. Exception if key is null
		/// </summary>
		/// <param name="module">module name</param>
		/// <param name="name">key name</param>
		/// <param name="value">preference value</param>
		public static void SetUserPreference(string module, string name, string value)
		{
			if (string.IsNullOrEmpty(module))
			{
				throw new ArgumentNullException(@"module");
			}
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException(@"name");
			}

			RegistryKey settingsKey = null;
			try
			{
				settingsKey = Registry.CurrentUser.OpenSubKey(@"Software\TelleVex\" + module, true);
				if ((settingsKey == null) && (value != null))
				{
					settingsKey = Registry.CurrentUser.CreateSubKey(@"Software\TelleVex\" + module);
				}

				if (settingsKey != null)
				{
					if (value != null)
					{
						// Update or create key
						settingsKey.SetValue(name, value);
					}
					else
					{
						// No value: delete key
						settingsKey.DeleteValue(name, false);
					}
				}
			}
			finally
			{
				if (settingsKey != null)
				{
					settingsKey.Dispose();
				}
			}
		}


		//-----------------------------------------------------------------
		public static string EncryptPwd(string password)
		{
			if (string.IsNullOrEmpty(password))
			{
				throw new ArgumentNullException(@"password");
			}

			lock (symCipher)
			{
				// Init
				symCipher.Init(true, aesParams);

				byte[] randomNoise = null;

				// Encrypt
				byte[] encPassword = symCipher.DoFinal(Encoding.ASCII.GetBytes(@"#" + password + @"#"));

				// Build result string
				if (randomNoise != null)
					return @"#" + Utils.BytesToHexStr(randomNoise) + Utils.BytesToHexStr(encPassword) + @"#";
				return @"#" + Utils.BytesToHexStr(encPassword) + @"#";
			}
		}


		//-----------------------------------------------------------------
		public static string DecryptPwd(string encrypted)
		{
			if (string.IsNullOrEmpty(encrypted))
			{
				throw new ArgumentNullException(@"encrypted");
			}
			if ((encrypted.Length <= 2) ||
				(!encrypted.StartsWith(@"#")) ||
				(!encrypted.EndsWith(@"#")))
			{
				throw new ArgumentException(@"encrypted");
			}

			string decrypted;
			lock (symCipher)
			{
				// Init
				symCipher.Init(false, aesParams);

				// Decrypt
				decrypted = Encoding.ASCII.GetString(symCipher.DoFinal(Utils.HexStrToBytes(encrypted.Substring(1, encrypted.Length - 2))));

				// Or clear password starts with the salt string.
				if ((decrypted.Length <= 2) ||
					(decrypted[0] != @"#"[0]) ||
					(decrypted[decrypted.Length - 1] != @"#"[0]))
				{
					throw new ArgumentException(@"Decryption failed", @"encrypted");
				}
			}

			// decrypted = "#somepassword#"
			return decrypted.Substring(1, decrypted.Length - 2);
		}

		#endregion

		//#################################
		#region net Utils
		//#################################

		#region Adjust Url To Proxy

		/// <summary>
		/// Adjust a url to local proxy if specified.
		/// </summary>
		/// <param name="url">adjusted url</param>
		/// <param name="localProxyPort">local proxy indicated by its port. 0, if none</param>
		/// <returns>adjusted url if local proxy is specified</returns>
		public static string AdjustToProxy(string url, int localProxyPort)
		{
			if ((localProxyPort > 0) && (localProxyPort < 65536))
			{
				if (url.StartsWith("http://"))
				{
					url = @"http://localhost:" + localProxyPort + url.Substring(url.IndexOf('/', 8)); // docId se trouve ensuite
					log.Debug(@"URL adjusted to use proxy at http://localhost:" + localProxyPort);
				}
				else if (url.StartsWith("https://"))
				{
					url = @"https://localhost:" + localProxyPort + url.Substring(url.IndexOf('/', 9)); // docId se trouve ensuite
					log.Debug(@"URL adjusted to use proxy at https://localhost:" + localProxyPort);
				}
				else
				{
					log.Debug(@"Cannot adjusted url to use proxy at https://localhost:" + localProxyPort);
				}

				log.Debug(@"using url  " + url);
			}

			return url;
		}



		#endregion

		#endregion

		//#################################
		#region File and Log Utils

		/// <summary>
		/// Retrieve the linker timestamp of an executable file
		/// </summary>
		/// <param name="filePath">absolute file path</param>
		/// <returns>file timestamp</returns>
		public static DateTime RetrieveLinkerTimestamp(string filePath)
		{
			const int linkerTimestampOffset = 8; // Linker Timestamp offset from PE Header
			const int relocationTableOffsetOffset = 60; // Relocation Table Offset from DOS header x3C

			// Read from endExecutable file
			byte[] buffer = new byte[2048];
			FileStream stream = null;

			try
			{
				stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
				stream.Read(buffer, 0, 2048);
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
				}
			}

			// C Style pointer arithemetic backwards to craft an int
			int relocationOffset = BitConverter.ToInt32(buffer, relocationTableOffsetOffset);
			int linkerOffset = relocationOffset + linkerTimestampOffset;
			int secondsSince1970 = BitConverter.ToInt32(buffer, linkerOffset); // convert to a datetime
			DateTime linkerTimestamp = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(secondsSince1970);

			return linkerTimestamp.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(linkerTimestamp).Hours);
		}


		/// <summary>
		/// Init Log Directory. 
		/// If LogDir is defined, use the value, 
		/// else if first appender is a file appender, use its directory
		/// else use current directory.
		/// </summary>
		/// <param name="defaultDir">defaut directory</param>
		/// <returns>created/existing directory</returns>
		public static string InitLogDir(string defaultDir)
		{
			string logDir = ".";

			try
			{
				// Dir param set?
				if (!string.IsNullOrEmpty(defaultDir))
				{
					logDir = Path.GetLongPath(Environment.ExpandEnvironmentVariables(defaultDir));
				}

				// else depends on main application appender.
				var appender = ((Hierarchy)LogManager.GetRepository()).Root.Appenders.OfType<FileAppender>().FirstOrDefault();
				if ((null != appender) && !string.IsNullOrEmpty(appender.File))
				{
					logDir = Path.GetLongPath(Path.GetDirectoryName(appender.File));
				}
			}
			catch
			{
				// If exceptions: (re)aussing alive might be the best we can do to log and show.
			}

			try
			{
				// If no directory: create it
				if (!Directory.Exists(logDir))
				{
					Directory.CreateDirectory(logDir);
				}
			}
			catch
			{
				// If exceptions: (re)aussing alive might be the best we can do to log and show.
			}

			return logDir;
		}



		#endregion


	}
}
