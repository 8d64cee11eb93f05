using GalneLor.Data.Database;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using c = GalneLor.Common;

namespace GalneLor.Offline.MetaDataEvent
{
    /// <summary>
    /// Interface for a helper implementation of the FileSystemWatcher functionality.
    /// </summary>
    public interface IMDEventHelper : ISyncStatusNotifier
    {
        /// <summary>
        /// Gets the list of MetaData that has been in conflict during the last synchronization.
        /// </summary>
        List<ConflictObject> DataInConflict { get; }

        /// <summary>
        /// Gets the list of registered file system events.
        /// </summary>
        ObservableCollection<MDEvent> EventQueue { get; }

        /// <summary>
        /// Gets the list of ignored file system events (e.g.: move operations of synchronized data).
        /// </summary>
        List<MDEvent> IgnoreQueue { get; }

        /// <summary>
        /// Gets the semaphore for the IgnoreQueue.
        /// </summary>
        Semaphore IgnoreQueueSemaphore { get; }

        /// <summary>
        /// Gets the semaphore for the EventQueue.
        /// </summary>
        Semaphore QueueSemaphore { get; }


        /// <summary>
        /// Adds an Change Event to the EventQueue to be processed later.
        /// </summary>
        void AddChangeEvent(string path, c.ComEntry ce);

        /// <summary>
        /// Adds an Change Event to the EventQueue to be processed later.
        /// </summary>
        void AddChangeEvent(string path, bool isFile);

        /// <summary>
        /// Adds an Create Event to the EventQueue to be processed later.
        /// </summary>
        void AddCreateEvent(string path, c.ComEntry ce);

        /// <summary>
        /// Adds an Create Event to the EventQueue to be processed later.
        /// </summary>
        void AddCreateEvent(string path, bool isFile);

        /// <summary>
        /// Adds an Delete Event to the EventQueue to be processed later.
        /// </summary>
        void AddDeleteEvent(string path, c.ComEntry ce);

        /// <summary>
        /// Adds an Delete Event to the EventQueue to be processed later.
        /// </summary>
        void AddDeleteEvent(string path, bool isFile);

        /// <summary>
        /// Queues an event without taking QueueSemaphore, so the caller is responsible for
        /// synchronizing. oldPath applies to moves.
        /// </summary>
        void AddEventIgnoreSemaphore(MetaDataEventType type, string newPath, bool isFile, c.ComEntry ce = null, string oldPath = null);

        /// <summary>
        /// Adds an event to the IgnoreQueue. This event is ignored when the FileSystemWatcher indicates
        /// its occurrence.
        /// </summary>
        void AddIgnoreEvent(MetaDataEventType type, string path);

        /// <summary>
        /// Adds an Move Event to the EventQueue to be processed later.
        /// </summary>
        void AddMoveEvent(string newPath, string oldPath, c.ComEntry ce);

        /// <summary>
        /// Adds an Move Event to the EventQueue to be processed later.
        /// </summary>
        void AddMoveEvent(string newPath, string oldPath, bool isFile);

        /// <summary>
        /// Adds an event to the queue, that does not have to be resent but should only update the meta data from the server.
        /// </summary>
        void AddSynchEvent(string path);

        /// <summary>
        /// Adds a permanent ignore event.
        /// </summary>
        void AddPermanentIgnoreEvent(MetaDataEventType type, string path);

        /// <summary>
        /// Clears all old events (create events on existing files, etc.)
        /// </summary>
        void ClearOldEvents();

        /// <summary>
        /// Deregister and register the events. If new folders exists, they are included in the watching process.
        /// </summary>
        void DeregisterEvents();

        /// <summary>
        /// Checks whether this event should be ignored.
        /// </summary>
        bool IsIgnored(MetaDataEventType type, string path, DateTime? timestamp = null);

        /// <summary>
        /// Starts processing all events in the EventQueue.
        /// </summary>
        bool ProcessQueue(bool ignoreConflicts = false, IDOWContext context = null);

        /// <summary>
        /// Registers the events of the FileSystemWatcher for detecting external changes, and registers events for internally
        /// synchronized data.
        /// </summary>
        void RegisterEvents();

        /// <summary>
        /// Removes an event from the ignore queue if the occurrence should not be ignored.
        /// </summary>
        void RemoveIgnoreEvent(MetaDataEventType type, string path);

        /// <summary>
        /// Removes a permanent ignore event.
        /// </summary>
        void RemovePermanentIgnoreEvent(MetaDataEventType type, string path);

        void TerminatePermanentIgnoreEvent(MetaDataEventType type, string path, DateTime time);
    }
}
