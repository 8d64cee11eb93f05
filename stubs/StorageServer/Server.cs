// Part of the storage server stand-in (see Program.cs): the HTTP side. A successful WebDAV
// request is answered with 200 (the client counts only 200 as success), element ids travel in
// X-DOWID, a folder's CRC in X-DOWCRC.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StorageServer
{
    public class Server
    {
        public const string DAV_ROOT = "/probdav";
        public const long DEFAULT_QUOTA = 1L << 30;
        private const string DOW_NS = "urn:GalneLor:";

        private readonly HttpListener listener = new HttpListener();
        private readonly Store store;
        private readonly Dictionary<string, string> users;
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly long quota;
        private readonly Version minVersion;
        private readonly object sync = new object();

        public string BaseUrl { get; }

        public Server(int port, string dataDir, Dictionary<string, string> users, long quota, Version minVersion)
        {
            store = new Store(dataDir);
            this.users = users;
            this.quota = quota;
            this.minVersion = minVersion;
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = Uri.UnescapeDataString(context.Request.RawUrl.Split('?')[0]);
                lock (sync)
                {
                    if (path == DAV_ROOT || path.StartsWith(DAV_ROOT + "/", StringComparison.Ordinal))
                        HandleDav(context, "/" + path.Substring(DAV_ROOT.Length).Trim('/'));
                    else if (path == "/oauth/token")
                        HandleToken(context);
                    else if (path.StartsWith("/rest/", StringComparison.Ordinal))
                        HandleRest(context, path.Substring("/rest/".Length).Trim('/').Split('/'));
                    else
                        response.StatusCode = 404;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 500;
            }
            try
            {
                // What a handler left unread would be taken for the next request on the connection.
                context.Request.InputStream.CopyTo(Stream.Null);
                response.Close();
            }
            catch (Exception)
            {
            }
        }

        #region WebDAV

        private string Authenticate(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(new[] { ':' }, 2);
            string password;
            return pair.Length == 2 && users.TryGetValue(pair[0], out password) && password == pair[1] ? pair[0] : null;
        }

        private void HandleDav(HttpListenerContext context, string path)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string user = Authenticate(request);
            if (user == null)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"probdav\"");
                return;
            }

            Element element = store.Get(path);
            string method = request.HttpMethod;
            if (element == null && method != "PUT" && method != "MKCOL")
            {
                response.StatusCode = 404;
                return;
            }
            if (element != null)
                response.AddHeader("X-DOWID", element.Id.ToString());

            switch (method)
            {
                case "OPTIONS": Options(response, element); break;
                case "PROPFIND": Propfind(request, response, element); break;
                case "PROPPATCH": Proppatch(request, response, element, user); break;
                case "GET":
                case "HEAD": Get(request, response, element, method == "GET"); break;
                case "PUT": Put(request, response, path, element, user); break;
                case "MKCOL": Mkcol(response, path, element); break;
                case "DELETE": Delete(response, element, user); break;
                case "MOVE": Move(request, response, element, user); break;
                case "LOCK": Lock(response, element, user); break;
                case "UNLOCK": Unlock(request, response, element, user); break;
                case "VERSION-CONTROL":
                case "CHECKOUT":
                case "CHECKIN":
                case "UNCHECKOUT": DeltaV(response, method, element, user); break;
                case "REPORT": Report(response, element); break;
                default: response.StatusCode = 405; break;
            }
        }

        /// <summary>
        /// A lock or checkout of another user refuses writes.
        /// </summary>
        private static bool LockedByOther(Element element, string user)
        {
            return element != null && element.Lock != null && element.Lock.Owner != user;
        }

        private void Options(HttpListenerResponse response, Element element)
        {
            string allow;
            if (element.IsFolder)
                allow = "OPTIONS,HEAD,PROPFIND,PROPPATCH,PUT,MKCOL" + (element.Path == "/" ? "" : ",DELETE,MOVE,PUBLISH");
            else
                allow = "OPTIONS,GET,HEAD,PROPFIND,PROPPATCH,PUT,DELETE,MOVE,VERSION-CONTROL,PUBLISH"
                    + (element.Lock == null ? ", LOCK" : ",UNLOCK")
                    + (element.CheckedOutBy == null ? ", CHECKOUT" : ", CHECKIN,UNCHECKOUT");
            response.AddHeader("Allow", allow);
        }

        private void Propfind(HttpListenerRequest request, HttpListenerResponse response, Element element)
        {
            string body = new StreamReader(request.InputStream).ReadToEnd();
            var elements = new List<Element> { element };
            if (element.IsFolder && request.Headers["Depth"] != "0")
                elements.AddRange(store.Children(element));
            if (element.IsFolder)
                response.AddHeader("X-DOWCRC", store.FolderCrc(element).ToString());

            WriteMultistatus(response, xml =>
            {
                foreach (Element e in elements)
                {
                    xml.WriteStartElement("D", "response", "DAV:");
                    xml.WriteElementString("D", "href", "DAV:", Href(e.Path, e.IsFolder));
                    xml.WriteStartElement("D", "propstat", "DAV:");
                    xml.WriteStartElement("D", "prop", "DAV:");
                    WriteProps(xml, e, body.Contains("quota-available-bytes") && e == element);
                    xml.WriteEndElement();
                    xml.WriteElementString("D", "status", "DAV:", "HTTP/1.1 200 OK");
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                }
            });
        }

        private void WriteProps(XmlWriter xml, Element e, bool withQuota)
        {
            string local = store.LocalPath(e.Path);
            DateTime modified = e.IsFolder ? Directory.GetLastWriteTimeUtc(local) : File.GetLastWriteTimeUtc(local);
            string created;
            if (!e.Props.TryGetValue("dow_creationdate", out created))
                created = (e.IsFolder ? Directory.GetCreationTimeUtc(local) : File.GetCreationTimeUtc(local)).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            xml.WriteElementString("D", "creationdate", "DAV:", created);
            xml.WriteElementString("D", "getlastmodified", "DAV:", modified.ToString("r", CultureInfo.InvariantCulture));
            string lastWriteTime;
            if (e.Props.TryGetValue("lastwritetime", out lastWriteTime))
                xml.WriteElementString("D", "lastwritetime", "DAV:", lastWriteTime);
            xml.WriteElementString("D", "oid", "DAV:", e.Id.ToString());
            xml.WriteStartElement("D", "resourcetype", "DAV:");
            if (e.IsFolder)
                xml.WriteElementString("D", "collection", "DAV:", "");
            xml.WriteEndElement();
            if (!e.IsFolder)
            {
                xml.WriteElementString("D", "getcontentlength", "DAV:", new FileInfo(local).Length.ToString());
                xml.WriteElementString("D", "ETag", "DAV:", e.ETag);
            }
            if (withQuota)
            {
                long used = store.UsedBytes();
                xml.WriteElementString("D", "quota-available-bytes", "DAV:", Math.Max(0, quota - used).ToString());
                xml.WriteElementString("D", "quota-used-bytes", "DAV:", used.ToString());
            }
        }

        /// <summary>
        /// Stores the properties that are set; getcontentlength is the file's own and stays.
        /// </summary>
        private void Proppatch(HttpListenerRequest request, HttpListenerResponse response, Element element, string user)
        {
            if (LockedByOther(element, user))
            {
                response.StatusCode = 423;
                return;
            }
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(request.InputStream);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("D", "DAV:");
            foreach (XmlNode prop in doc.SelectNodes("//D:set/D:prop/*", ns))
            {
                if (prop.LocalName != "getcontentlength")
                    element.Props[prop.LocalName] = prop.InnerText;
            }
            store.Save();
        }

        /// <summary>
        /// GET and HEAD of a file, or with a Label header of that version of it; GET honours a
        /// byte range.
        /// </summary>
        private void Get(HttpListenerRequest request, HttpListenerResponse response, Element element, bool withBody)
        {
            string file = store.LocalPath(element.Path);
            string etag = element.ETag;
            string label = request.Headers["Label"];
            if (label != null)
            {
                FileVersionInfo version = element.Versions.FirstOrDefault(v => v.Number.ToString() == label);
                if (version == null)
                {
                    response.StatusCode = 404;
                    return;
                }
                file = store.VersionPath(version.Id);
                etag = version.ETag;
                response.Headers["X-DOWID"] = version.Id.ToString();
            }
            if (element.IsFolder)
            {
                response.AddHeader("Last-Modified", Directory.GetLastWriteTimeUtc(file).ToString("r", CultureInfo.InvariantCulture));
                if (withBody)
                    response.StatusCode = 405;
                return;
            }

            response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(file).ToString("r", CultureInfo.InvariantCulture));
            response.AddHeader("ETag", etag);
            response.ContentType = "application/octet-stream";
            using (FileStream stream = File.OpenRead(file))
            {
                long start = 0, end = stream.Length - 1;
                string range = request.Headers["Range"];
                if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal))
                {
                    string[] bounds = range.Substring(6).Split('-');
                    start = long.Parse(bounds[0]);
                    if (bounds[1].Length > 0)
                        end = Math.Min(end, long.Parse(bounds[1]));
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + stream.Length);
                }
                response.ContentLength64 = Math.Max(0, end - start + 1);
                if (!withBody)
                    return;
                stream.Position = start;
                CopyBytes(stream, response.OutputStream, end - start + 1);
            }
        }

        private void Put(HttpListenerRequest request, HttpListenerResponse response, string path, Element element, string user)
        {
            Element parent = store.Get(Store.ParentOf(path));
            long length;
            if (!long.TryParse(request.Headers["X-DOWFILELENGTH"], out length))
                length = request.ContentLength64;
            if (path == "/" || (element != null && element.IsFolder))
                response.StatusCode = 405;
            else if (parent == null || !parent.IsFolder)
                response.StatusCode = 409;
            else if (LockedByOther(element, user))
                response.StatusCode = 423;
            else if (element != null && element.CheckedOutBy != null && element.CheckedOutBy != user)
                response.StatusCode = 409;
            else if (store.UsedBytes() - (element == null ? 0 : new FileInfo(store.LocalPath(path)).Length) + length > quota)
                response.StatusCode = 507;
            if (response.StatusCode != 200)
                return;

            string local = store.LocalPath(path);
            string upload = local + ".upload";
            using (FileStream stream = File.Create(upload))
                request.InputStream.CopyTo(stream);
            if (element == null)
                element = store.Add(path, false);
            else
                store.KeepVersion(element);
            File.Copy(upload, local, true);
            File.Delete(upload);
            element.ETag = Store.Hash(local);
            element.Writer = user;
            store.Save();
            response.Headers["X-DOWID"] = element.Id.ToString();
            response.AddHeader("ETag", element.ETag);
        }

        private void Mkcol(HttpListenerResponse response, string path, Element element)
        {
            Element parent = store.Get(Store.ParentOf(path));
            if (element != null)
                response.StatusCode = 405;
            else if (parent == null || !parent.IsFolder)
                response.StatusCode = 409;
            else
            {
                Directory.CreateDirectory(store.LocalPath(path));
                element = store.Add(path, true);
                store.Save();
                response.AddHeader("X-DOWID", element.Id.ToString());
            }
        }

        private void Delete(HttpListenerResponse response, Element element, string user)
        {
            if (element.Path == "/")
                response.StatusCode = 403;
            else if (store.Subtree(element).Any(e => LockedByOther(e, user)))
                response.StatusCode = 423;
            else
            {
                string local = store.LocalPath(element.Path);
                if (element.IsFolder)
                    Directory.Delete(local, true);
                else
                    File.Delete(local);
                store.Remove(element);
                store.Save();
            }
        }

        /// <summary>
        /// A move onto the element's own path restores a version: the one whose id
        /// X-DOWID-DESTINATION names, or the latest for 0. The content it replaces is kept as a
        /// version too.
        /// </summary>
        private void Move(HttpListenerRequest request, HttpListenerResponse response, Element element, string user)
        {
            string destination = request.Headers["Destination"];
            if (destination == null)
            {
                response.StatusCode = 400;
                return;
            }
            string destinationPath = Uri.UnescapeDataString(new Uri(destination).AbsolutePath);
            if (!destinationPath.StartsWith(DAV_ROOT, StringComparison.Ordinal))
            {
                response.StatusCode = 502;
                return;
            }
            destinationPath = "/" + destinationPath.Substring(DAV_ROOT.Length).Trim('/');
            if (store.Subtree(element).Any(e => LockedByOther(e, user)))
            {
                response.StatusCode = 423;
                return;
            }

            if (destinationPath == element.Path)
            {
                long versionId;
                long.TryParse(request.Headers["X-DOWID-DESTINATION"], out versionId);
                FileVersionInfo version = versionId == 0 || versionId == element.Id
                    ? element.Versions.OrderBy(v => v.Number).LastOrDefault()
                    : element.Versions.FirstOrDefault(v => v.Id == versionId);
                if (element.IsFolder || version == null)
                {
                    response.StatusCode = 404;
                    return;
                }
                string versionFile = store.VersionPath(version.Id);
                store.KeepVersion(element);
                File.Copy(versionFile, store.LocalPath(element.Path), true);
                element.ETag = version.ETag;
                element.Writer = user;
                store.Save();
                return;
            }

            Element parent = store.Get(Store.ParentOf(destinationPath));
            if (element.Path == "/" || destinationPath.StartsWith(element.Path + "/", StringComparison.Ordinal))
                response.StatusCode = 403;
            else if (store.Get(destinationPath) != null)
                response.StatusCode = 412;
            else if (parent == null || !parent.IsFolder)
                response.StatusCode = 409;
            else
            {
                if (element.IsFolder)
                    Directory.Move(store.LocalPath(element.Path), store.LocalPath(destinationPath));
                else
                    File.Move(store.LocalPath(element.Path), store.LocalPath(destinationPath));
                store.Rename(element, destinationPath);
                store.Save();
            }
        }

        private void Lock(HttpListenerResponse response, Element element, string user)
        {
            if (LockedByOther(element, user))
                response.StatusCode = 423;
            else
            {
                if (element.Lock == null)
                    element.Lock = new LockInfo { Token = "opaquelocktoken:" + Guid.NewGuid(), Owner = user };
                store.Save();
                response.AddHeader("Lock-Token", "<" + element.Lock.Token + ">");
            }
            WriteXml(response, xml =>
            {
                xml.WriteStartElement("D", "prop", "DAV:");
                xml.WriteStartElement("D", "lockdiscovery", "DAV:");
                xml.WriteStartElement("D", "activelock", "DAV:");
                xml.WriteElementString("D", "owner", "DAV:", element.Lock.Owner);
                xml.WriteStartElement("D", "locktoken", "DAV:");
                xml.WriteElementString("D", "href", "DAV:", element.Lock.Owner == user ? element.Lock.Token : "");
                xml.WriteEndElement();
                xml.WriteEndElement();
                xml.WriteEndElement();
                xml.WriteEndElement();
            });
        }

        /// <summary>
        /// The lock goes with its token, or for its own owner without one.
        /// </summary>
        private void Unlock(HttpListenerRequest request, HttpListenerResponse response, Element element, string user)
        {
            string token = request.Headers["Lock-Token"]?.Trim('<', '>', ' ');
            if (element.Lock == null)
                response.StatusCode = 409;
            else if (element.Lock.Owner != user && element.Lock.Token != token)
                response.StatusCode = 423;
            else
            {
                element.Lock = null;
                store.Save();
            }
        }

        /// <summary>
        /// Every file is under version control. CHECKOUT keeps the content of that moment, which
        /// UNCHECKOUT brings back; CHECKIN keeps the content as a version.
        /// </summary>
        private void DeltaV(HttpListenerResponse response, string method, Element element, string user)
        {
            if (element.IsFolder)
            {
                response.StatusCode = 405;
                return;
            }
            string checkoutCopy = store.VersionPath(element.Id) + ".checkout";
            switch (method)
            {
                case "CHECKOUT":
                    if (element.CheckedOutBy != null)
                    {
                        response.StatusCode = 409;
                        return;
                    }
                    File.Copy(store.LocalPath(element.Path), checkoutCopy, true);
                    element.Props["checkout-etag"] = element.ETag;
                    element.CheckedOutBy = user;
                    break;
                case "CHECKIN":
                case "UNCHECKOUT":
                    if (element.CheckedOutBy != user)
                    {
                        response.StatusCode = 409;
                        return;
                    }
                    if (method == "CHECKIN")
                        store.KeepVersion(element);
                    else
                    {
                        File.Copy(checkoutCopy, store.LocalPath(element.Path), true);
                        element.ETag = element.Props["checkout-etag"];
                    }
                    File.Delete(checkoutCopy);
                    element.Props.Remove("checkout-etag");
                    element.CheckedOutBy = null;
                    break;
            }
            store.Save();
        }

        /// <summary>
        /// The version tree, oldest first; each version's successor is the next one, the last
        /// one's is the file itself.
        /// </summary>
        private void Report(HttpListenerResponse response, Element element)
        {
            List<FileVersionInfo> versions = element.Versions.OrderBy(v => v.Number).ToList();
            WriteMultistatus(response, xml =>
            {
                for (int i = 0; i < versions.Count; i++)
                {
                    string successor = i + 1 < versions.Count ? Href(element.Path, false) + "?version=" + versions[i + 1].Number : Href(element.Path, false);
                    xml.WriteStartElement("D", "response", "DAV:");
                    xml.WriteElementString("D", "href", "DAV:", Href(element.Path, false) + "?version=" + versions[i].Number);
                    xml.WriteStartElement("D", "propstat", "DAV:");
                    xml.WriteStartElement("D", "prop", "DAV:");
                    xml.WriteElementString("D", "version-name", "DAV:", versions[i].Number.ToString());
                    xml.WriteElementString("D", "creator-displayname", "DAV:", versions[i].Creator ?? "");
                    xml.WriteStartElement("D", "label-name-set", "DAV:");
                    xml.WriteElementString("D", "label-name", "DAV:", versions[i].Number.ToString());
                    xml.WriteEndElement();
                    xml.WriteStartElement("D", "successor-set", "DAV:");
                    xml.WriteElementString("D", "href", "DAV:", successor);
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    xml.WriteElementString("D", "status", "DAV:", "HTTP/1.1 200 OK");
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                }
            });
        }

        private static string Href(string path, bool isFolder)
        {
            string href = DAV_ROOT + string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
            return isFolder && !href.EndsWith("/") ? href + "/" : href;
        }

        private static void WriteMultistatus(HttpListenerResponse response, Action<XmlWriter> writeResponses)
        {
            WriteXml(response, xml =>
            {
                xml.WriteStartElement("D", "multistatus", "DAV:");
                xml.WriteAttributeString("xmlns", "DOW", null, DOW_NS);
                writeResponses(xml);
                xml.WriteEndElement();
            });
        }

        private static void WriteXml(HttpListenerResponse response, Action<XmlWriter> write)
        {
            var buffer = new MemoryStream();
            using (XmlWriter xml = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                write(xml);
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = buffer.Length;
            buffer.WriteTo(response.OutputStream);
        }

        private static void CopyBytes(Stream source, Stream target, long count)
        {
            var buffer = new byte[81920];
            int read;
            while (count > 0 && (read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) > 0)
            {
                target.Write(buffer, 0, read);
                count -= read;
            }
        }

        #endregion

        #region OAuth and REST

        /// <summary>
        /// The password grant against the users given at start; the client's own credentials are
        /// not checked.
        /// </summary>
        private void HandleToken(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            if (request.HttpMethod != "POST" || request.QueryString["grant_type"] != "password")
            {
                WriteJson(context.Response, 400, new JObject { ["error"] = "unsupported_grant_type" });
                return;
            }
            var form = System.Web.HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
            string password;
            if (form["username"] == null || !users.TryGetValue(form["username"], out password) || password != form["password"])
            {
                WriteJson(context.Response, 401, new JObject { ["error"] = "invalid_grant" });
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = form["username"];
            WriteJson(context.Response, 200, new JObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = 3600, ["scope"] = "read write" });
        }

        private void HandleRest(HttpListenerContext context, string[] parts)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string method = request.HttpMethod;

            if (parts.Length == 2 && parts[0] == "public" && parts[1] == "windowsClientVersion")
            {
                Version version;
                bool valid = Version.TryParse(request.QueryString["version"], out version) && version >= minVersion;
                WriteJson(response, 200, new JObject { ["state"] = valid ? "OK" : "INVALID", ["expireDate"] = null });
                return;
            }

            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !tokens.ContainsKey(header.Substring(7)))
            {
                WriteJson(response, 401, new JObject { ["error"] = "invalid_token" });
                return;
            }

            long id;
            if (parts.Length < 2 || !long.TryParse(parts[1], out id))
            {
                response.StatusCode = 404;
                return;
            }

            if (parts[0] == "droppoints")
            {
                Element owner = store.Elements.Values.FirstOrDefault(e => e.Droppoint != null && Convert.ToInt64(e.Droppoint["id"]) == id);
                if (owner == null)
                    response.StatusCode = 404;
                else if (method == "PUT")
                {
                    UpdateDroppoint(owner, request);
                    WriteJson(response, 200, JObject.FromObject(owner.Droppoint));
                }
                else if (method == "DELETE")
                {
                    owner.Droppoint = null;
                    store.Save();
                }
                else
                    response.StatusCode = 405;
                return;
            }

            Element element = store.GetById(id);
            if (element == null || (parts[0] == "files") == element.IsFolder || (parts[0] != "files" && parts[0] != "folders"))
            {
                response.StatusCode = 404;
                return;
            }
            string action = parts.Length > 2 ? parts[2] : "";
            if (action == "" && method == "GET")
            {
                Element parent = element.ParentPath == null ? null : store.Get(element.ParentPath);
                WriteJson(response, 200, new JObject
                {
                    ["id"] = element.Id,
                    ["name"] = element.Name,
                    ["parent"] = parent == null ? null : new JObject { ["id"] = parent.Id, ["name"] = parent.Name }
                });
            }
            else if (action == "path" && method == "GET")
                WriteJson(response, 200, new JObject { ["id"] = element.Id, ["name"] = element.Name, ["path"] = element.Path });
            else if (action == "publish" && method == "GET")
            {
                if (element.Publish == null)
                    response.StatusCode = 404;
                else
                    WriteJson(response, 200, JObject.FromObject(element.Publish));
            }
            else if (action == "publish" && method == "PUT")
            {
                JObject body = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                element.Publish = new Dictionary<string, object>
                {
                    ["passwordEnabled"] = (bool?)body["passwordEnabled"] ?? false,
                    ["password"] = (string)body["password"],
                    ["expirationDate"] = (long?)body["expirationDate"],
                    ["url"] = BaseUrl + "/public/" + Guid.NewGuid().ToString("N")
                };
                store.Save();
                WriteJson(response, 200, new JObject { ["id"] = element.Id, ["sharedLink"] = JObject.FromObject(element.Publish) });
            }
            else if (action == "droppoint" && element.IsFolder && method == "GET")
            {
                if (element.Droppoint == null)
                    response.StatusCode = 404;
                else
                    WriteJson(response, 200, JObject.FromObject(element.Droppoint));
            }
            else if (action == "droppoint" && element.IsFolder && method == "POST")
            {
                element.Droppoint = new Dictionary<string, object> { ["id"] = store.NextId++, ["url"] = BaseUrl + "/droppoint/" + Guid.NewGuid().ToString("N") };
                UpdateDroppoint(element, request);
                WriteJson(response, 200, JObject.FromObject(element.Droppoint));
            }
            else
                response.StatusCode = 405;
        }

        private void UpdateDroppoint(Element element, HttpListenerRequest request)
        {
            JObject body = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
            element.Droppoint["name"] = (string)body["name"];
            element.Droppoint["sendEmail"] = (bool?)body["sendEmail"] ?? false;
            store.Save();
        }

        private static void WriteJson(HttpListenerResponse response, int status, JObject json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        #endregion
    }
}
