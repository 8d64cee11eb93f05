/*
 * Checks out the file at the given path through the connection's server service.
 */
using GalneLor.Common;

namespace NordeTor.UserIPC {
  /// <summary>
  ///   Check-Out Command
  /// </summary>
  class CheckOut : OnlineCommand {
    public CheckOut(ICommunicationService con) : base(con) { }

    public override uint Execute(string path) {
      var ce = new ComEntry(path, true);
      var r = Connection.CheckOut(ce);

      // Success is 1 only when the result carries no server exception.
      return r.ServerEx == null ? 1u : 0;
    }
  }
}
