using System;
using System.Collections.Generic;
using System.Linq;
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Data;
using GalneLor.Tools;
using Microsoft.Win32;
using Moq;
using Xunit;

namespace GalneLor.Tests
{
    /// <summary>
    /// The client's accounts in the registry. UiConnection itself holds WPF windows and does not
    /// load under Mono, so the manager gets its accounts from a factory of the test.
    /// </summary>
    [Collection("engine")]
    public class ClientTests : IDisposable
    {
        private const string CONNECTIONS = @"SOFTWARE\velvaza\GalneLor Client\Connections";

        private class AccountFactory : UiConnectionFactory
        {
            public override IUiConnection Create(string key)
            {
                return Account(key);
            }
        }

        private static IUiConnection Account(string key)
        {
            var account = new Mock<IUiConnection>();
            account.SetupProperty(a => a.Key, key);
            return account.Object;
        }

        public ClientTests()
        {
            Dispose();
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(CONNECTIONS, false);
        }

        [Fact]
        public async void TheManagerLoadsTheAccountsOfTheRegistryAndDeletesOne()
        {
            ConnectionRegistryHelper.CheckAndCreateKey(Account("1"), "K");
            ConnectionRegistryHelper.CheckAndCreateKey(Account("2"), "L");
            var manager = new UiConnectionManager(Common.Data.FileSystemService, new AccountFactory(), new EventPublisher());
            Assert.Empty(manager.Connections);

            manager.Start();
            Assert.Equal(new[] { "1", "2" }, manager.Connections.Select(c => c.Key).OrderBy(k => k));

            await manager.DeleteConnection(manager.Connections.First(c => c.Key == "1"));
            Assert.Equal(new[] { "2" }, ConnectionRegistryHelper.GetConnections());
            Assert.Equal(new[] { "2" }, manager.Connections.Select(c => c.Key));

            ConnectionRegistryHelper.CheckAndCreateKey(Account("3"), "M");
            manager.RefreshConnections();
            Assert.Equal(new[] { "2", "3" }, manager.Connections.Select(c => c.Key).OrderBy(k => k));
        }

        [Fact]
        public void LoginAndPasswordAreReadAsTheAccountWritesThem()
        {
            IUiConnection account = Account("1");
            ConnectionRegistryHelper.CheckAndCreateKey(account, "K");
            ConnectionRegistryHelper.ChangeValue(account, DOWRegistryKeys.Login, "alice");
            ConnectionRegistryHelper.ChangeValue(account, DOWRegistryKeys.PasswordEncrypted, AESEncryptor.Encrypt("s3cret ä"));
            ConnectionInfo info = ConnectionRegistryHelper.ReadConnectionInfo(account);
            Assert.Equal("alice", info.login);
            Assert.Equal("s3cret ä", info.password);

            // a password of the old kind, in plain text, is moved into PasswordEncrypted
            ConnectionRegistryHelper.ChangeValue(account, DOWRegistryKeys.Password, "old");
            Assert.Equal("old", ConnectionRegistryHelper.ReadConnectionInfo(account).password);
            Assert.Equal("", ConnectionRegistryHelper.GetValue(account, DOWRegistryKeys.Password));
            Assert.Equal("old", AESEncryptor.Decrypt((string)ConnectionRegistryHelper.GetValue(account, DOWRegistryKeys.PasswordEncrypted)));
        }

        [Fact]
        public void FirstRunStoresTheDefaultSyncFolderBeforeItExists()
        {
            string stored = RegistryHelper.SettingOfflinePath;
            if (stored != null)
                RegistryHelper.DeleteValue(DOWRegistryKeys.OfflinePath);
            try
            {
                string expected = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DOW");
                Assert.False(System.IO.Directory.Exists(expected));
                var options = new ViewModel.AdvancedOptions(new Mock<IUiConnectionManager>().Object, Common.Data.FileSystemService);
                Assert.Equal(expected, options.OfflinePath);
                Assert.Equal(expected, RegistryHelper.SettingOfflinePath);
            }
            finally
            {
                RegistryHelper.SettingOfflinePath = stored;
            }
        }

        [Fact]
        public void TheFolderTreeCountsADeletedFolderAsUnmapped()
        {
            string start = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tree-" + Guid.NewGuid().ToString("N"));
            var conn = new Offline.OfflineConnectionImpl(new WebCommunication.WebCommunicationService(), "tree", "alice", "secret", "http://127.0.0.1/probdav", start);
            var account = new Mock<IUiConnection>();
            account.Setup(a => a.CacheConnection).Returns(conn);
            var folder = new Mock<FolderTree.Model.IFolder>();
            folder.Setup(f => f.FullPath).Returns("docs");
            var repository = new FolderTree.Model.WebDavRepository(account.Object);

            var mapped = new Dictionary<string, Data.Database.MetaData> { [@"\docs"] = new Data.Database.MetaData() };
            Assert.True(repository.IsMapped(mapped, folder.Object));
            mapped[@"\docs"].IsDeleted = true;
            Assert.False(repository.IsMapped(mapped, folder.Object));
        }
    }
}
