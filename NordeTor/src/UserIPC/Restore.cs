using GalneLor.Common;

namespace NordeTor.UserIPC {
  /// <summary>
  /// Restore command
  /// </summary>
  class Restore : OnlineCommand {
    public Restore(ICommunicationService con) : base(con) { }

    public override uint Execute(string path) {
      var ce = new ComEntry(path, true);
      var r = Connection.Restore(ce);

      // 1 when the server restored the version, 0 when it reported an exception.
      return r.ServerEx == null ? 1u : 0;
    }
  }
}
