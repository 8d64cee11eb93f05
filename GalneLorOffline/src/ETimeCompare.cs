/*
 * Declares four named outcomes for a time comparison: EQUAL, PUSH, PULL and CONFLICT.
 */
using GalneLor.Offline.Synchronization;
using GalneLor.Logging;
using GalneLor.Offline.MetaDataEvent;
using GalneLor.Data;
using GalneLor.Common;
using c = GalneLor.Common;
using d = GalneLor.Offline;
using GalneLor.Common.Synchronization;
using GalneLor.Common.Tools;
using GalneLor.Data.Database;

namespace GalneLor.Offline
{
    public enum ETimeCompare
    {
        EQUAL,
        PUSH,
        PULL,
        CONFLICT
    }
}
