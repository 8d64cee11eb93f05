/*
 * WCF contract that IPC_Client calls over the named pipe to ask per-path questions: an id, a user
 * name, allowed commands and a command status.
 */
using System;
using System.ServiceModel;

namespace GalneLor.Common
{
    [ServiceContract]
    public interface IPC
    {
        [OperationContract]
        long? GetDowId(string path, bool isFile);

        [OperationContract]
        string GetDowUsername(string path);

        [OperationContract]
        ExtensionCommands[] GetAllowedCommands(string path);

        [OperationContract]
        UInt32 GetStatus(ExtensionCommands operation, string path);
    }
}
