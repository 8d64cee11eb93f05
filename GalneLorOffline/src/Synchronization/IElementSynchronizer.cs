using GalneLor.Common;
using GalneLor.Data.Database;
using System;
using System.Collections.Generic;

namespace GalneLor.Offline.Synchronization
{
    public interface IElementSynchronizer
    {
        /// <summary>
        /// Clears applied operations.
        /// </summary>
        void Clear();

        /// <summary>
        /// Synchronizes an element using its MetaData.
        /// </summary>
        ElementSynchronizerResult Synchronize(IDOWContext ctx, MetaData md);

        /// <summary>
        /// Synchronizes an element using a ComEntry element.
        /// </summary>
        /// <param name="ce">a ComEntry Object which contains information (e.g. the most current information) about the data, which should be synchronized</param>
        ElementSynchronizerResult Synchronize(IDOWContext ctx, ComEntry ce);

        /// <summary>
        /// Synchronizes a parent folder, if he was changed using the MetaData.
        /// </summary>
        /// <param name="md">the MetaData object which should be synchronized</param>
        ElementSynchronizerResult SynchronizeParentOfMappedFolder(IDOWContext ctx, MetaData md);

        /// <summary>
        /// Solves conflicts depending on their solution. This method should be called after user input.
        /// </summary>
        void SolveConflicts(List<ConflictObject> conflicts);
    }
}
