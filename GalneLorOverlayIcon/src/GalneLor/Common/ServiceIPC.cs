/*
 * WCF contract with per-sid calls that set a synchronization state or path, each returning a bool,
 * plus an IsAlive check.
 */
using System.ServiceModel;

namespace GalneLor.Common
{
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
