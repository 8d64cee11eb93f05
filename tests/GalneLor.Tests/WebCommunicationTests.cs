using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using GalneLor.Common;
using GalneLor.Common.ServerData;
using GalneLor.WebCommunication;
using RalraRo.Rest.Json;
using Xunit;

namespace GalneLor.Tests
{
    /// <summary>
    /// The storage server stand-in on a free loopback port with an empty data folder, and a
    /// client for it as the connections make one.
    /// </summary>
    public sealed class StorageServerFixture : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));
        public static readonly string StartPath = Path.Combine(Path.GetTempPath(), "Sync");
        public readonly string RootUrl;
        private readonly StorageServer.Server _server;

        public StorageServerFixture(long quota = StorageServer.Server.DEFAULT_QUOTA)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new StorageServer.Server(port, Data, new Dictionary<string, string> { ["alice"] = "secret", ["bob"] = "pw" }, quota, new Version(2, 0));
            _server.Start();
            RootUrl = _server.BaseUrl + StorageServer.Server.DAV_ROOT;
        }

        public WebCommunicationService Client(string login = "alice", string password = "secret")
        {
            return new WebCommunicationService(login, password, "test", RootUrl, StartPath);
        }

        /// <summary>
        /// Puts a file with the content at the path (below the root) through the client.
        /// </summary>
        public void Upload(WebCommunicationService client, string path, string content)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, content);
            Assert.Null(client.Upload(new ComEntry(RootUrl + path, true), file, null, false, false, false).ServerEx);
            File.Delete(file);
        }

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(Data, true);
        }
    }

    public class WebCommunicationTests : IDisposable
    {
        private readonly StorageServerFixture _store = new StorageServerFixture();
        private readonly WebCommunicationService _client;
        private readonly string _local = Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid().ToString("N"));

        public WebCommunicationTests()
        {
            _client = _store.Client();
            Directory.CreateDirectory(_local);
        }

        public void Dispose()
        {
            _store.Dispose();
            Directory.Delete(_local, true);
        }

        private string Url(string path)
        {
            return _store.RootUrl + path;
        }

        private EntryServerInfo Upload(string path, string content, WebCommunicationService client = null)
        {
            string file = Path.Combine(_local, Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, content);
            EntryServerInfo info = null;
            Result result = (client ?? _client).Upload(new ComEntry(Url(path), true), file, i => info = i, false, true, false);
            Assert.Null(result.ServerEx);
            return info;
        }

        [Fact]
        public void DirListsTheFolderWithItsFilesAndSubfolders()
        {
            Assert.Equal(0, _client.MkDir(new ComEntry(Url("/docs"), false)).code);
            Assert.Equal(0, _client.MkDir(new ComEntry(Url("/docs/sub folder"), false)).code);
            Upload("/docs/report #1.txt", "hello");

            var entries = new List<ComEntry>();
            Result result = _client.Dir(new ComEntry(Url("/docs"), false), entries);

            Assert.Equal(0, result.code);
            string docs = Path.Combine(StorageServerFixture.StartPath, "docs");
            Assert.Equal(new[] { docs, Path.Combine(docs, "report #1.txt"), Path.Combine(docs, "sub folder") }, entries.Select(e => e.url).OrderBy(u => u));
            ComEntry file = entries.Single(e => e.isfile);
            Assert.Equal(5, file.fileSize);
            Assert.NotNull(file.hash);
            Assert.True(file.id > 0);
            Assert.Equal(2, entries.Count(e => !e.isfile && e.id > 0));
        }

        [Fact]
        public void UploadedFileExistsAndDownloadsWithTheSameBytes()
        {
            EntryServerInfo uploaded = Upload("/a.txt", "content äö");
            Assert.False(uploaded.HasError);
            Assert.True(uploaded.DowId > 0);

            var exists = new ComEntry(Url("/a.txt"), true);
            Assert.Equal(0, _client.Exists(exists).code);
            Assert.Equal(uploaded.DowId, exists.id);

            string target = Path.Combine(_local, "download.txt");
            EntryServerInfo downloaded = null;
            var done = new ManualResetEvent(false);
            _client.Download(new ComEntry(Url("/a.txt"), true), target, i => { downloaded = i; done.Set(); });
            Assert.True(done.WaitOne(10000));
            Assert.False(downloaded.HasError);
            Assert.Equal(uploaded.DowId, downloaded.DowId);
            Assert.Equal("content äö", File.ReadAllText(target));

            Stream range = null;
            _client.Download(new ComEntry(Url("/a.txt"), true), new Range(2, 4), ref range);
            Assert.Equal("nte", new StreamReader(range).ReadToEnd());
        }

        [Fact]
        public void MoveAndDeleteKeepTheIdAndRemoveTheElement()
        {
            long id = (long)Upload("/a.txt", "a").DowId;
            _client.MkDir(new ComEntry(Url("/folder"), false));

            var destination = new ComEntry(id, Url("/folder/b.txt"), true);
            Assert.Equal(0, _client.Move(new ComEntry(id, Url("/a.txt"), true), destination).code);
            var moved = new ComEntry(Url("/folder/b.txt"), true);
            _client.Exists(moved);
            Assert.Equal(id, moved.id);
            Assert.Equal(404, _client.Exists(new ComEntry(Url("/a.txt"), true)).code);

            Assert.Equal(0, _client.Delete(new ComEntry(Url("/folder"), false)).code);
            Result missing = _client.Exists(new ComEntry(Url("/folder/b.txt"), true));
            Assert.Equal(404, missing.code);
            Assert.Equal(ServerExceptionType.NotFound, missing.ServerEx.Code);
        }

        [Fact]
        public void LockRefusesAnotherUsersUploadUntilUnlocked()
        {
            Upload("/a.txt", "a");
            var entry = new ComEntry(Url("/a.txt"), true);
            Assert.Null(_client.Lock(entry).ServerEx);
            Assert.False(string.IsNullOrEmpty(entry.locktoken));

            WebCommunicationService bob = _store.Client("bob", "pw");
            string lockedFile = null, owner = null;
            bob.FileLocked += (s, file, by) => { lockedFile = file; owner = by; };
            Result refused = bob.Lock(new ComEntry(Url("/a.txt"), true));
            Assert.Equal(ServerExceptionType.Locked, refused.ServerEx.Code);
            Assert.Equal(Url("/a.txt"), lockedFile);
            Assert.Equal("alice", owner);
            // without its own lock first, the upload itself is refused
            bob.UseExtension = false;
            Assert.Equal(ServerExceptionType.Locked, Upload("/a.txt", "by bob", bob).ServerException.Code);

            Assert.Equal(0, _client.Unlock(entry).code);
            Assert.False(Upload("/a.txt", "by bob", bob).HasError);
        }

        [Fact]
        public void CheckOutOffersCheckInAndUnCheckOutRestoresTheContent()
        {
            Upload("/a.txt", "checked in");
            var entry = new ComEntry(Url("/a.txt"), true);
            ComEntryOptions[] options = null;
            _client.GetOptions(entry, ref options);
            Assert.Contains(ComEntryOptions.CHECKOUT, options);
            Assert.Contains(ComEntryOptions.LOCK, options);

            Assert.Equal(0, _client.CheckOut(entry).code);
            Assert.Equal(409, _store.Client("bob", "pw").CheckOut(new ComEntry(Url("/a.txt"), true)).code);
            _client.GetOptions(entry, ref options);
            Assert.Contains(ComEntryOptions.CHECKIN, options);
            Assert.Contains(ComEntryOptions.UNCHECKOUT, options);
            Assert.DoesNotContain(ComEntryOptions.CHECKOUT, options);

            Upload("/a.txt", "changed");
            Assert.Equal(0, _client.UnCheckOut(entry).code);
            Stream content = null;
            _client.Download(entry, new Range(0, 100), ref content);
            Assert.Equal("checked in", new StreamReader(content).ReadToEnd());
            Assert.Equal(409, _client.CheckIn(entry).code);
        }

        [Fact]
        public void RefreshReportsANewCrcAfterAnUpload()
        {
            _client.MkDir(new ComEntry(Url("/docs"), false));
            var root = new List<ComEntry> { new ComEntry(Url(""), false) };
            Assert.Null(_client.Refresh(root, true).ServerEx);
            long before = _client.connInfo.Crc;

            Upload("/docs/a.txt", "a");
            var folders = new List<ComEntry> { new ComEntry(Url("/docs"), false), new ComEntry(Url("/gone"), false) };
            Assert.Null(_client.Refresh(folders, false).ServerEx);

            Assert.NotEqual(before, _client.connInfo.Crc);
            Assert.True(folders[0].id > 0);
            Assert.Equal(0, folders[1].id);
        }

        [Fact]
        public void ReportListsVersionsAndRestoreBringsOneBack()
        {
            Upload("/a.txt", "first");
            Upload("/a.txt", "second");
            Upload("/a.txt", "third");

            var versions = new List<FileVersion>();
            Assert.Null(_client.Report(new ComEntry(Url("/a.txt"), true), ref versions).ServerEx);
            Assert.Equal(new[] { "1", "2" }, versions.Select(v => v.Label));
            Assert.Equal("alice", versions[0].Creator);
            Assert.Equal(5, versions[0].FileSize);

            // restoring version 1 by its id
            Assert.Equal(0, _client.Restore(versions[0].ComEntry).code);
            Stream content = null;
            _client.Download(new ComEntry(Url("/a.txt"), true), new Range(0, 100), ref content);
            Assert.Equal("first", new StreamReader(content).ReadToEnd());
        }

        [Fact]
        public void QuotaCountsTheStoredBytes()
        {
            Upload("/a.txt", "12345");
            QuotaInfo quota = null;
            Result result = null;
            var done = new ManualResetEvent(false);
            _client.GetQuota((r, q) => { result = r; quota = q; done.Set(); });
            Assert.True(done.WaitOne(10000));
            Assert.Null(result.ServerEx);
            Assert.Equal(5, quota.BytesUsed);
            Assert.Equal(StorageServer.Server.DEFAULT_QUOTA, quota.TotalBytes);
        }

        [Fact]
        public void RestGivesElementInfoAndTheClientVersionState()
        {
            _client.MkDir(new ComEntry(Url("/docs"), false));
            var folder = new ComEntry(Url("/docs"), false);
            _client.Exists(folder);

            Result info = _client.GetInfo(folder);
            Assert.Null(info.ServerEx);
            Assert.Equal("docs", ((ElementInfo)info.obj).Name);
            Assert.Equal(@"1\docs", folder.oldname);
            Assert.Equal(ServerExceptionType.NotFound, _client.GetInfo(new ComEntry(1, Url(""), false)).ServerEx.Code);

            // a connection set after a REST call is the one the next REST call uses
            WebCommunicationService other = _store.Client("alice", "wrong");
            Assert.NotNull(other.GetInfo(folder).ServerEx);
            other.connInfo = new ConnectionInfo("alice", "secret", "test", _store.RootUrl, StorageServerFixture.StartPath);
            Assert.Null(other.GetInfo(folder).ServerEx);

            var rest = new RalraRo.Rest.RestService(_store.RootUrl.Replace("/probdav", ""), "alice", "secret");
            Assert.Equal(ClientVersionState.OK, rest.CheckWindowsClientVersion("2.1").State);
            Assert.Equal(ClientVersionState.INVALID, rest.CheckWindowsClientVersion("1.9").State);
        }

        [Fact]
        public void CommandsSendWellFormedXmlAndTakeTheAnswersOfOtherServers()
        {
            // a server that parses the PROPFIND body gets well-formed XML
            var propfind = new CannedRequest("<D:multistatus xmlns:D='DAV:'/>");
            new PropfindProbe(_client.connInfo).Send(propfind);
            var body = new XmlDocument();
            body.LoadXml(propfind.Sent);
            Assert.Equal("DAV:", body.DocumentElement.NamespaceURI);

            // the newest version of a version tree has an empty successor set
            string tree = "<D:multistatus xmlns:D='DAV:'>" + Version("1", "<D:href>/probdav/a.txt?version=2</D:href>") + Version("2", "") + "</D:multistatus>";
            var report = new ReportProbe(_client.connInfo);
            report.Send(new CannedRequest(tree));
            Assert.Equal(new[] { "1", "2" }, ((List<FileVersion>)report.GetResult()).Select(v => v.Label));

            // an OPTIONS answer without Allow offers nothing
            var options = new OptionsProbe(_client.connInfo);
            options.Send(new CannedRequest(""));
            Assert.Empty((ComEntryOptions[])options.GetResult());
        }

        private static string Version(string number, string successors)
        {
            return "<D:response><D:propstat><D:prop><D:version-name>" + number + "</D:version-name><D:creator-displayname>alice</D:creator-displayname>"
                + "<D:label-name-set><D:label-name>" + number + "</D:label-name></D:label-name-set><D:successor-set>" + successors + "</D:successor-set>"
                + "</D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response>";
        }

        /// <summary>
        /// A request that keeps the body it is given and answers with the given body and no
        /// headers, as another server may.
        /// </summary>
        private sealed class CannedRequest : WebRequest
        {
            private readonly MemoryStream _sent = new MemoryStream();
            private readonly string _answer;

            public CannedRequest(string answer)
            {
                _answer = answer;
            }

            public string Sent => Encoding.UTF8.GetString(_sent.ToArray());

            public override WebHeaderCollection Headers { get; set; } = new WebHeaderCollection();

            public override Stream GetRequestStream() => _sent;

            public override WebResponse GetResponse() => new CannedResponse(_answer);
        }

        private sealed class CannedResponse : WebResponse
        {
            private readonly string _body;

            public CannedResponse(string body)
            {
                _body = body;
            }

            public override WebHeaderCollection Headers { get; } = new WebHeaderCollection();

            public override Stream GetResponseStream() => new MemoryStream(Encoding.UTF8.GetBytes(_body));

            public override void Close()
            {
            }
        }

        private sealed class PropfindProbe : PropfindDav
        {
            public PropfindProbe(ConnectionInfo connInfo) : base(connInfo, new List<ComEntry>(), false, 1) { }

            public void Send(WebRequest request) => DoSend(request);
        }

        private sealed class ReportProbe : ReportDav
        {
            public ReportProbe(ConnectionInfo connInfo) : base(connInfo) { }

            public void Send(WebRequest request) => DoSend(request);
        }

        private sealed class OptionsProbe : OptionsDav
        {
            public OptionsProbe(ConnectionInfo connInfo) : base(connInfo) { }

            public void Send(WebRequest request) => DoSend(request);
        }
    }
}
