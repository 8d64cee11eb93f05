using GalneLor.Common;

namespace NordeTor.UserIPC {
  /// <summary>
  /// Restore command
  /// </summary>
  class Restore : OnlineCommand {
    /// <summary>
    /// Adds no Execute override of its own, so a restore request runs whatever the base command
    /// does.
    /// </summary>
    public Restore(ICommunicationService con) : base(con) { }
  }
}
