using System;
using System.IO;
using System.Net;
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Logging;
using Microsoft.Win32;
using Xunit;

namespace GalneLor.Tests
{
    public class CommonTests
    {
        [Fact]
        public void OfflinePathConverterMapsPathsAndUrls()
        {
            string root = Path.Combine(Path.GetTempPath(), "Sync");
            var converter = new OfflinePathConverter(root, "https://storage.example/probdav/home");
            Assert.Equal(@"\docs\a.txt", converter.AbsoluteToRelative(Path.Combine(root, "docs", "a.txt")));
            Assert.Null(converter.AbsoluteToRelative(Path.Combine(Path.GetTempPath(), "Other", "a.txt")));
            Assert.Equal("https://storage.example/probdav/home/docs/a.txt", converter.GetUrlFromPath(Path.Combine(root.ToUpper(), "docs", "a.txt")));
            Assert.Equal("https://storage.example/probdav/home", converter.GetUrlFromPath(root + Path.DirectorySeparatorChar));
            Assert.Equal(Path.Combine(root, "docs"), converter.GetPathFromUrl("https://storage.example/probdav/home/docs/"));
            Assert.Equal(@"\docs\a.txt", converter.GetRelativePathFromUrl("https://storage.example/probdav/home/docs/a.txt"));
            Assert.Equal(Path.Combine(root, "docs", "a.txt"), converter.RelativeToAbsolute(@"\docs\a.txt"));
            Assert.Equal(root, converter.RelativeToAbsolute(@"\"));
            Assert.Equal(@"\docs", converter.GetRelativeParentPath(@"\docs\a.txt"));
        }

        [Fact]
        public void RegistryHelperCreatesDefaultsAndRenamesKeys()
        {
            string parent = @"SOFTWARE\velvaza\GalneLor Tests " + Guid.NewGuid().ToString("N");
            string node = parent + @"\Connections";
            Registry.CurrentUser.CreateSubKey(node).Close();
            try
            {
                Assert.Null(RegistryHelper.GetValue(node, DOWRegistryKeys.Url));
                Assert.Equal("https://a", RegistryHelper.GetValue(node, DOWRegistryKeys.Url, "https://a"));
                // the default was written back
                Assert.Equal("https://a", RegistryHelper.GetValue(node, DOWRegistryKeys.Url, "https://b"));
                Assert.True(RegistryHelper.ChangeValue(node, DOWRegistryKeys.ProxyLogin, null));
                Assert.Equal("", RegistryHelper.GetValue(node, DOWRegistryKeys.ProxyLogin));
                Assert.False(RegistryHelper.ChangeValue(parent + @"\Missing", DOWRegistryKeys.Login, "x"));

                using (RegistryKey parentKey = Registry.CurrentUser.OpenSubKey(parent, true))
                {
                    RegistryHelper.RenameSubKey(parentKey, "Connections", "Renamed");
                    Assert.Null(parentKey.OpenSubKey("Connections"));
                }
                Assert.Equal("https://a", RegistryHelper.GetValue(parent + @"\Renamed", DOWRegistryKeys.Url));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(parent, false);
            }
        }

        [Fact]
        public void AesEncryptorRoundTrips()
        {
            string encrypted = AESEncryptor.Encrypt("pässwörd 123");
            Assert.NotEqual("pässwörd 123", encrypted);
            Assert.Equal("pässwörd 123", AESEncryptor.Decrypt(encrypted));
        }

        [Fact]
        public void ServerExceptionMapsCodesToWarnings()
        {
            Assert.Equal(ServerExceptionType.Conflict, ServerException.GetExType(409));
            Assert.Equal(ServerExceptionType.Unknown, ServerException.GetExType(418));
            Assert.Equal(7100, new ServerException("upload failed (7100)").GetNumericCode());
            Assert.Null(new ServerException("upload failed (abc)").GetNumericCode());
            Assert.Equal(WarningEnum.ConnectionLost, new ServerException("x", ServerExceptionType.ServiceNotAvailable).GetWarning());
            Assert.Equal(WarningEnum.ConnectionLost, ServerException.CreateFromException(new WebException("down")).GetWarning());
            Assert.Null(new ServerException("x").GetWarning());

            Warning warning = Warning.GetFromException(new ServerException("full", ServerExceptionType.QuotaExceeded), "upload", @"\a.txt");
            Assert.Equal(WarningEnum.QuotaExceeded, warning.Type);
            Assert.Equal(507, warning.ErrorCode);
            Assert.True(warning.IsError);
            Assert.Equal(WarningEnum.PathTooLong, Warning.GetFromException(new System.IO.PathTooLongException(), "m", "e").Type);
        }

        [Fact]
        public void LogWritesThroughTheConfiguredAppenders()
        {
            Log.Write("TestSource", LogLevel.Info, "hello appender", @"\a.txt", 409, 7);
            Assert.Contains("TestSource - hello appender; \\a.txt; Code 409; ID 7", Log.Appender.Notification);
            Assert.EndsWith("Logs", Log.LogPath);
            Assert.Throws<ArgumentOutOfRangeException>(() => Log.Write("TestSource", (LogLevel)5, "x"));
        }
    }
}
