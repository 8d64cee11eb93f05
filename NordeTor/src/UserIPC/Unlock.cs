/*
 * Unlocks the file at the given path on the server through the connection.
 */
using GalneLor.Common;

namespace NordeTor.UserIPC {
  /// <summary>
  ///   Unlock Command
  /// </summary>
  class Unlock : OnlineCommand {
    public Unlock(ICommunicationService con) : base(con) { }

    public override uint Execute(string path) {
      var ce = new ComEntry(path, true);
      var r = Connection.Unlock(ce);

      // Success is 1 only when the result carries no server exception.
      return r.ServerEx == null ? 1u : 0;
    }
  }
}
