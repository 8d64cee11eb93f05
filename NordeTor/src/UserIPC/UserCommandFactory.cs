using GalneLor.Common;
namespace NordeTor.UserIPC {
  /// <summary>
  ///   User command factory
  /// </summary>
  class UserCommandFactory {
    /// <summary>
    /// No public constructor for the factory
    /// </summary>
    UserCommandFactory() { }

    /// <summary>
    ///   Factory method
    /// </summary>
    /// <param name="comm">The communication service layer</param>
    /// <param name="cmd">command code</param>
    /// <returns>the ready command</returns>
    internal static IExCommand MakeCommand(ICommunicationService comm, ExtensionCommands cmd) {
      // Every supported code maps to an OnlineCommand subclass, so the result is never null when
      // this returns.
      OnlineCommand command = null;

      switch (cmd) {
      case ExtensionCommands.FILE_CHECKIN:
        command = new CheckIn(comm);
        break;
      case ExtensionCommands.FILE_CHECKOUT:
        command = new CheckOut(comm);
        break;
      case ExtensionCommands.FILE_LOCK:
        command = new Lock(comm);
        break;
      case ExtensionCommands.FILE_UNLOCK:
        command = new Unlock(comm);
        break;
      case ExtensionCommands.FILE_RESTORE:
        command = new Restore(comm);
        break;
      default:
        // Codes without a case throw here instead of returning a null command.
        throw new DOWException("Not implemented");
      }

      return command;
    }
  }
}
