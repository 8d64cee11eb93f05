/*
 * Defines the abstract base for every connection kind: it extends ConnectionInfo with quota
 * counters, a communication service and a set of events that the hosting application subscribes
 * to. Commands arriving from the file explorer (share, drop point, web client, version history,
 * invite, mark for synchronization) each only raise their matching event and report through the
 * return value whether any handler was attached. File-lock notices from the communication service
 * are relayed through FileLocked once the full constructor has subscribed to them. Subclasses
 * supply construction, connect and disconnect, path and URL mapping and the online or offline
 * typing, while equality rests on name plus ConType.
 */
using System;
using System.Runtime.Serialization;
using GalneLor.Common;
using GalneLor.Common.Messages;

namespace GalneLor.Data
{
    // L'abstraction même de la notion de connexion
    // Astuce : pour définir une nouvelle connexion il suffit de dériver cette classe, mais attention, il y a des choses à faire
    // dans les constructeurs, il faut appeler le constructeur de Connection, puis régler le ConType comme il convient
    [DataContractAttribute(Namespace = "http://schemas.datacontract.org/2004/07/GalneLor.Data")]
    [KnownType(typeof(OnlineConnection))]
    [KnownType(typeof(OfflineConnection))]
    public abstract class Connection : ConnectionInfo
    {
        public int loaded { get; set; }

        public long QuotaAvailable { get; set; }
        public long QuotaUsed { get; set; }

        public delegate void ShareSelectedEventHandler(Connection sender, string url, bool isFile, bool asMail);
        public event ShareSelectedEventHandler ShareSelected;

        public delegate void CreateDroppointEventHandler(Connection sender, string url);
        public event CreateDroppointEventHandler CreateDroppointSelected;

        public delegate void OpenWebclientSelectedEventHandler(Connection sender, string url);
        public event OpenWebclientSelectedEventHandler OpenWebclientSelected;

        public delegate void VersionHistorySelectedEventHandler(Connection sender, string url);
        public event VersionHistorySelectedEventHandler VersionHistorySelected;

        public delegate void InviteSelectedEventHandler(Connection sender, string url);
        public event InviteSelectedEventHandler InviteSelected;

        public delegate void FileLockedEventHandler(object sender, string file, string owner);
        public event FileLockedEventHandler FileLocked;

        public delegate void ShowMessageEventHandler(object sender, ConnectionMessage message, object parameter);

        public event ShowMessageEventHandler ShowMessage;

        public delegate void MarkFolderToSynchronizeEventHandler(Connection sender, string url);
        public event MarkFolderToSynchronizeEventHandler MarkFolderToSynchronize;

        /// <summary>
        /// Public so outside code can push a message through the connection; when nobody subscribed
        /// to ShowMessage, the message is dropped silently.
        /// </summary>
        public void OnShowMessage(ConnectionMessage message, object parameter)
        {
            if (ShowMessage != null)
                ShowMessage(this, message, parameter);
        }

        /// <summary>
        /// The handler is copied to a local first so a subscriber removed between the null test and
        /// the call cannot cause a NullReferenceException.
        /// </summary>
        protected void OnFileLocked(string file, string owner)
        {
            FileLockedEventHandler handler = FileLocked;
            if (handler != null)
                handler(this, file, owner);
        }

        public delegate void MappingAskedEventHandler(Connection sender, string path);
        public event MappingAskedEventHandler MappingAsked;

        public ICommunicationService Communication { get; set; }
        public bool NeedsStartUpSynch { get; set; }
                
        public string LogSource { get; set; }

        /// <summary>
        /// ConnectionFactory.Create calls this on a registered prototype instance to build a fresh
        /// connection of the same concrete type, so every subclass must return a new object rather
        /// than itself.
        /// </summary>
        public abstract Connection ConnectionBuilder(ICommunicationService communication, string connName, string _login, string _pass, string _rootUrl, string _rootPath, int _timeout = 100000);
        
        /// <summary>
        /// Both sides get a trailing slash and are lowered before comparing, so "a/b" matches a
        /// rootUrl of "A/B/"; a null url throws because EndsWith is called on it.
        /// </summary>
        public bool IsRootUrl(string url)
        {
            if (!url.EndsWith("/")) url += "/";
            string r = rootUrl;
            if (!r.EndsWith("/")) r += "/";
            if (url.ToLower().Equals(r.ToLower()))
                return true;
            return false;
        }
               
        
        // invocations venant de l'explorateur
        public uint ShowVersionHistory(string url)
        {
            if (VersionHistorySelected != null)
            {
                VersionHistorySelected(this, url);
                return 1;
            }
            return 0;
        }

        public uint Share(string url, bool isFile, bool asMail)
        {
            if (ShareSelected != null)
            {
                ShareSelected(this, url, isFile, asMail);
                return 1;
            }
            return 0;
        }

        public uint CreateDroppoint(string url)
        {
            if (CreateDroppointSelected != null)
            {
                CreateDroppointSelected(this, url);
                return 1;
            }
            return 0;
        }

        public uint OpenWebclient(string url)
        {
            if (OpenWebclientSelected != null)
            {
                OpenWebclientSelected(this, url);
                return 1;
            }
            return 0;
        }

        public uint MarkFolderToSych(string url)
        {
            if (MarkFolderToSynchronize != null)
            {
                MarkFolderToSynchronize(this, url);
                return 1;
            }
            return 0;
        }



        /// <summary>
        /// Unlike the other explorer entry points this returns nothing, so the caller cannot learn
        /// whether a MappingAsked handler existed.
        /// </summary>
        public void OpenTreeView(string path)
        {
            if (MappingAsked != null)
                MappingAsked(this, path);
        }

        /// <summary>
        /// The path is converted to a URL before the handler check, so GetUrlFromPath runs even
        /// when no InviteSelected handler is attached and 0 is returned.
        /// </summary>
        public uint InviteToPath(string path)
        {
            string url = GetUrlFromPath(path);
            if (InviteSelected != null)
            {
                InviteSelected(this, url);
                return 1;
            }
            return 0;
        }
        
        // prérequis de cette classe : savoir dire si un chemin est à l'interieur de son arbrorescence propre
        public abstract bool DoesPathBelongToConnection(string path);

        /// <summary>
        /// Two connections are equal when their names match exactly (case-sensitive) and their
        /// ConType is the same; ConnectionFactory.Delete relies on this through List.Remove.
        /// </summary>
        public override bool Equals(object _obj)
        {
            if (_obj == null)
                return false;

            Connection p = _obj as Connection;
            if ((Object)p == null)
                return false;

            return (this.name.Equals(p.name) && this.ConType == p.ConType);
        }

        /// <summary>
        /// Defers to the object overload, so the result is false whenever p is not also a
        /// Connection.
        /// </summary>
        public bool Equals(ComEntry p)
        {
            return Equals((object)p);
        }

        /// <summary>
        /// Hashes the concatenation of name and ConType, which keeps equal connections on equal
        /// hash codes as Equals requires.
        /// </summary>
        public override int GetHashCode()
        {
            return ((name + ConType).GetHashCode());
        }


        public abstract int Connect();
        public abstract int Disconnect(bool hard);

        /**
            Typage du connection
        */
        public abstract IOfflineType GetOfflineExt();
        public abstract IOnlineType GetOnlineExt();

        public abstract string GetUrlFromPath(string path);
        public abstract string GetPathFromUrl(string path);

        /// <summary>
        /// Leaves Communication null and subscribes to nothing, so a connection built this way
        /// never relays FileLocked.
        /// </summary>
        protected Connection()
        {
        }

        /// <summary>
        /// The base receives login and password before the name, in ConnectionInfo's own order;
        /// timeout is accepted but not passed on. Communication must be non-null, since its
        /// FileLocked event is subscribed at once.
        /// </summary>
        protected Connection(ICommunicationService communication, string connName, string login, string pass, string rootUrl, string rootPath, int timeout)
            : base(login, pass, connName, rootUrl, rootPath)
        {
            Communication = communication;
            Communication.FileLocked += Communication_FileLocked;
        }

        void Communication_FileLocked(object sender, string file, string owner)
        {
            OnFileLocked(file, owner);
        }
    }
}
