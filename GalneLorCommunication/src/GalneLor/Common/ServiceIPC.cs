/*
 * Defines two WCF service contracts. IPC is served by IPC_Message on PIPE_URL and answers per-path
 * queries and commands. ServiceIPC is what ServiceIPC_Client calls on SERVICE_PIPE_URL to set a
 * user's synchronization state and path, keyed by SID.
 */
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
        uint GetStatus(ExtensionCommands operation, string path);
    }

    [ServiceContract]
    public interface ServiceIPC
    {
        [OperationContract]
        bool SetSynchronizationState(string sid, bool value);

        [OperationContract]
        bool SetSynchronizationPath(string sid, string path);

        [OperationContract]
        bool IsAlive();
    }
}
