/*
 * Checks in the file at the given path through the connection's server service.
 */
using GalneLor.Common;

namespace NordeTor.UserIPC {
  /// <summary>
  ///   Check-In command
  /// </summary>
  class CheckIn : OnlineCommand {
    public CheckIn(ICommunicationService con) : base(con) { }

    public override uint Execute(string path) {
      var ce = new ComEntry(path, true);
      var r = Connection.CheckIn(ce);

      // 1 when the server returned no exception, otherwise 0.
      return r.ServerEx == null ? 1u : 0;
    }
  }
}
