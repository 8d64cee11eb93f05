/*
 * Decides for one synchronized entry whether the local copy must be pushed, the remote copy
 * pulled, both sides are in conflict, or nothing needs doing. CompareCeMd first handles an entry
 * that the server knows but that was never pulled. Otherwise it passes the remote change time and
 * the three stored timestamps to CompareTimes, which compares each side's current time against
 * that side's last synchronization time.
 */
using GalneLor.Common;
using GalneLor.Data.Database;
using System;

namespace GalneLor.Offline {
    public class CompareHelper {
        /// <summary>
        ///  Gleicht das Änderungsdatum der entfernten Datei mit den Änderungsdatum und Synchronisierungszeitpunkten des Datenbankeintrags ab.
        /// </summary>
        /// <param name="ce">Information über die entfernte Datei</param>
        /// <param name="md">Datenbankeintrag</param>
        public static ETimeCompare CompareCeMd(string logSource, ComEntry ce, MetaData md) {
            // An entry with a server id but no remote synchronization time has never been pulled,
            // so it is pulled without comparing any times.
            if (md.DowId != null && md.LastSynchronizationRemote == null) {
                return ETimeCompare.PULL;
                // … do not check if the time are equal (is not possible)
            }
            return CompareTimes(logSource, ce.changeDate, md.LastSynchronizationRemote,
                md.LastModified, md.LastSynchronizationLocal);
        }

        private static ETimeCompare CompareTimes(string logSource, DateTime remoteChangedTime, DateTime? lastSynchronizationRemote, DateTime? lastModified, DateTime? lastSynchronizationLocal) {
            // These comparisons are lifted nullable comparisons: two nulls count as equal, and
            // null against a value counts as changed. Example: local modified 10:05, local sync
            // 10:00, remote change 9:00, remote sync 9:00 gives PUSH; with a remote change of 9:30
            // it gives CONFLICT.
            if (lastModified != lastSynchronizationLocal) {
                if (remoteChangedTime != lastSynchronizationRemote) {
                    Logging.Log.Trace(logSource,
                        "CONFLICT detected: last modified local:  " + "md = " + lastModified
                        + " <<===>> " + lastSynchronizationLocal);
                    Logging.Log.Trace(logSource,
                        "CONFLICT detected: last modified remote: " + "md = " + remoteChangedTime
                        + " <<===>> " + lastSynchronizationRemote);
                    return ETimeCompare.CONFLICT;
                }
            }
            if (lastModified != lastSynchronizationLocal) {
                return ETimeCompare.PUSH;
            }
            if (remoteChangedTime != lastSynchronizationRemote || lastSynchronizationRemote == null) {
                return ETimeCompare.PULL;
            }
            return ETimeCompare.EQUAL;
        }
    }
}
