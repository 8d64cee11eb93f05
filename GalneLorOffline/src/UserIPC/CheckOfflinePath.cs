/*
 * Answers whether a path is a mapped folder by looking up its database entry.
 */
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Data.Database;
using System;

namespace GalneLor.Offline.UserIPC
{
    internal class CheckOfflinePath : AOfflinePath
    {
        protected ICommunicationService communication { get; private set; }
        protected OfflinePathConverter pathConverter { get; private set; }

        public CheckOfflinePath(ICommunicationService comm, OfflinePathConverter converter)
        {
            communication = comm;
            pathConverter = converter;
        }

        /// <summary>
        /// The absolute path is turned into the root-relative form the database stores; SET comes
        /// back only for an existing entry flagged as mapped folder, UNSET for a missing or any
        /// other entry.
        /// </summary>
        public override UInt32 Execute(String path)
        {
            try
            {
                //check whether path is directory and is MappedFolder
                MetaData metaData = dbhelper.GetMetaDataByPath(context, pathConverter.AbsoluteToRelative(path));
                if (metaData != null && metaData.IsMappedFolder)
                {
                    return (UInt32)ExtensionCommandReturnCodes.SET;
                }
                else
                {
                    return (UInt32)ExtensionCommandReturnCodes.UNSET;
                }
            }
            finally
            {
                // The connection is closed after every lookup, whichever code is returned.
                context.Connection.Close();
            }
        }
    }
}
