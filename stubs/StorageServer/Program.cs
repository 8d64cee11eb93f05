// Stand-in for the storage service the client syncs with, which cannot be had here: WebDAV under
// /probdav (with locks, DeltaV versions, quota and the folder CRC), OAuth under /oauth and REST
// under /rest, on 127.0.0.1. Every answer comes from the files kept in the data folder.
//
//   mono StorageServer.exe --port 8080 --data /tmp/store --user alice:secret
//        [--user bob:pw] [--quota BYTES] [--min-version 1.0.0]
using System;
using System.Collections.Generic;
using System.Threading;

namespace StorageServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string data = null;
            long quota = Server.DEFAULT_QUOTA;
            var minVersion = new Version(0, 0);
            var users = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--quota": quota = long.Parse(args[i + 1]); break;
                    case "--min-version": minVersion = Version.Parse(args[i + 1]); break;
                    case "--user":
                        string[] user = args[i + 1].Split(new[] { ':' }, 2);
                        users[user[0]] = user[1];
                        break;
                }
            }
            if (port == 0 || data == null || users.Count == 0)
            {
                Console.Error.WriteLine("usage: StorageServer --port N --data DIR --user NAME:PASSWORD [--user ...] [--quota BYTES] [--min-version X.Y.Z]");
                return 2;
            }

            var server = new Server(port, data, users, quota, minVersion);
            server.Start();
            Console.WriteLine("Storage server on " + server.BaseUrl + Server.DAV_ROOT + " serving " + data);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
