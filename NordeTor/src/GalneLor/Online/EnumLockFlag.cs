using GalneLor.Common;
using GalneLor.Data;

namespace GalneLor.Online 
{
    public enum EnumLockFlag {
        /// <summary>
        /// Each flag's position is its value, so inserting or reordering shifts every later flag.
        /// </summary>
        LockFlagReserved ,        // inside a reserve section. (during Rmv / add in the shadow db)
        LockFlagWritting ,        // someone is writtint on the DB... : wait !
        LockFlagDisconnect ,      // pls can we stop ?
        LockFlagManualHold ,      // pls, stay hand, a manual purge need to be maid
        LockFlagMainThread ,      // the main thread is running don't run an other instance....
        LockFlagEraseDir ,        // remove dir s
        LockFlagRefresh ,         // Refresh shall stop....
        LockFlagOffline ,         // Flag to tell we are in OffLine
        cNone ,                   // an entry holds no lock
        cDelete ,                 // lock taken on the server for a delete
        /// <summary>
        /// Keep last: it marks the end of the list, so new flags go above it.
        /// </summary>
        LockFlagLastEnd           // Stop item don't move....
    }
}
