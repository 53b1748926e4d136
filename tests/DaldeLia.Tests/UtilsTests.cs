using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.CSharp;
using Xunit;

namespace DaldeLia.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void PasswordRoundTripsThroughEncryption()
        {
            var encrypted = Utils.EncryptPwd("s3cret!");

            Assert.Matches("^#[0-9a-f]+#$", encrypted);
            Assert.Equal("s3cret!", Utils.DecryptPwd(encrypted));
            Assert.Equal("Grüße", Utils.DecryptPwd(Utils.EncryptPwd("Grüße")));
            Assert.Throws<ArgumentException>(() => Utils.DecryptPwd(encrypted.Trim('#')));
        }

        [Fact]
        public void HexTextConvertsBothWays()
        {
            Assert.Equal("00ff10", Utils.BytesToHexStr(new byte[] { 0, 255, 16 }));
            Assert.Equal(new byte[] { 0, 255, 16 }, Utils.HexStrToBytes("0x00FF10"));
            Assert.Equal(new byte[] { 10 }, Utils.HexStrToBytes("x0a"));
            Assert.Throws<ArgumentException>(() => Utils.HexStrToBytes("abc"));
            Assert.Throws<ArgumentException>(() => Utils.HexStrToBytes("zz"));
        }

        [Fact]
        public void InitLogDirCreatesTheFolderOrTakesTheFileAppenders()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("DALDELIA_TEST_LOGS", root);

            var dir = Utils.InitLogDir("%DALDELIA_TEST_LOGS%/logs");
            Assert.Equal(Path.Combine(root, "logs"), dir);
            Assert.True(Directory.Exists(dir));

            var appender = new FileAppender { File = Path.Combine(root, "app", "client.log"), Layout = new PatternLayout("%m") };
            appender.ActivateOptions();
            var rootLogger = ((Hierarchy)LogManager.GetRepository(typeof(Utils).Assembly)).Root;
            rootLogger.AddAppender(appender);
            try
            {
                Assert.Equal(Path.Combine(root, "app"), Utils.InitLogDir("%DALDELIA_TEST_LOGS%/logs"));
            }
            finally
            {
                rootLogger.RemoveAppender(appender);
                appender.Close();
            }
        }

        [Fact]
        public void TryDeleteRemovesAFileAndAFolderTree()
        {
            var file = Path.GetTempFileName();
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "file.txt"), "x");

            Assert.True(Utils.TryDelete(file, false, 100));
            Assert.True(Utils.TryDelete(dir, true, 100));
            Assert.False(File.Exists(file));
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void RetrieveLinkerTimestampReadsThePeHeader()
        {
            var pe = new byte[512];
            BitConverter.GetBytes(0x80).CopyTo(pe, 0x3C);
            BitConverter.GetBytes(1700000000).CopyTo(pe, 0x88);
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, pe);

            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), Utils.RetrieveLinkerTimestamp(file));
        }

#if NETFRAMEWORK
        /// <summary>
        /// The test host has no entry assembly, so a small program in a build folder asks instead.
        /// </summary>
        [Fact]
        public void AppBaseDirDropsTheBuildFolders()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var bin = Directory.CreateDirectory(Path.Combine(root, "bin", "Debug", "net48")).FullName;
            foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                File.Copy(dll, Path.Combine(bin, Path.GetFileName(dll)));
            }
            var options = new CompilerParameters(new[] { Path.Combine(bin, "DaldeLia.dll") }, Path.Combine(bin, "probe.exe")) { GenerateExecutable = true };
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options, "class P { static void Main() { System.Console.Write(DaldeLia.Utils.AppBaseDir); } }");
            Assert.Empty(compiled.Errors);

            var probe = Process.Start(new ProcessStartInfo("mono", options.OutputAssembly) { RedirectStandardOutput = true, UseShellExecute = false });
            var output = probe.StandardOutput.ReadToEnd();
            probe.WaitForExit();
            Assert.Equal(root, output);
        }
#endif

        [Fact]
        public void AdjustToProxyPointsHttpAndHttpsAtLocalhost()
        {
            Assert.Equal("http://localhost:8080/docs/1?x=2", Utils.AdjustToProxy("http://server.test/docs/1?x=2", 8080));
            Assert.Equal("https://localhost:8443/docs", Utils.AdjustToProxy("https://server.test:444/docs", 8443));
            Assert.Equal("http://server.test/docs", Utils.AdjustToProxy("http://server.test/docs", 0));
        }
    }
}
