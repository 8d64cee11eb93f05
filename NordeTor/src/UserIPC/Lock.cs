/*
 * Locks the file at the given path on the server through the connection.
 */
using GalneLor.Common;

namespace NordeTor.UserIPC {
  /// <summary>
  ///   Lock command
  /// </summary>
  class Lock : OnlineCommand {
    public Lock(ICommunicationService con) : base(con) { }

    public override uint Execute(string path) {
      var ce = new ComEntry(path, true);
      var r = Connection.Lock(ce);

      // 1 when the server returned no exception, otherwise 0.
      return r.ServerEx == null ? 1u : 0;
    }
  }
}
