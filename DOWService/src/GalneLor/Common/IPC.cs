using System;
using System.ServiceModel;

namespace GalneLor.Common
{
    public class IPC_Parameters
    {
        /// <summary>
        /// Pipe addresses are reachable only from the local machine.
        /// </summary>
        public static readonly string SERVER_ADDRESS = "net.pipe://localhost";
        public static readonly string URL = "PipeIPC";
        public static readonly string PIPE_URL = SERVER_ADDRESS + "/" + URL;

        public static readonly string SERVICE_SERVER_ADDRESS = "net.pipe://localhost";
        public static readonly string SERVICE_URL = "DOWService";
        public static readonly string SERVICE_PIPE_URL = SERVICE_SERVER_ADDRESS + "/" + SERVICE_URL;

        /// <summary>
        /// Relative to a user hive. DowClientChecker prefixes the SID and repeats this literal, so
        /// both must change together.
        /// </summary>
        public const string OFFLINE_KEY_PATH = "SOFTWARE\\velvaza\\GalneLor Client";
        public const string OFFLINE_KEY_NAME = "OfflinePath";
        /// <summary>
        /// SetDirtyFlag writes this as DWORD 1.
        /// </summary>
        public const string OFFLINE_SYNC_FLAG = "NeedsStartupSync";
        public const string OFFLINE_KEY_SYMLINK = "SymbolicLink";


    }

    /// <summary>
    /// Values are spaced out, leaving room between groups. Both sides of the pipe use this type, so
    /// keep existing values unchanged.
    /// </summary>
    public enum ExtensionCommands
    {
        RESERVED = 0,
        FOLDER_INVITE = 10,             //Dossier -> Envoi d'une invitation
        FOLDER_OFFLINE_AVAIL = 20,      //Dossier -> Ouverture du dossier offline
        FILE_LOCK = 30,                 //Fichier -> Verrouillage
        FILE_UNLOCK = 40,               //Fichier -> Déverrouillage
        FILE_RESTORE = 50,              //Fichier -> Restauration en historique
        FILE_CHECKIN = 60,              //Fichier -> Enregistrement 
        FILE_CHECKOUT = 70,             //Fichier -> Extraction
        FILE_UNCHECKOUT = 80,           //Fichier -> Annuler extraction
        FILE_REPORT = 90,               //Fichier -> Politique (Rapport / Verrou / Aucune )
        FILE_SHARE = 95,
        FILE_SHARE_MAIL = 96,
        FOLDER_OFFLINE_CHECK = 100,     //Dossier -> Rendu disponible offline
        FOLDER_OFFLINE_MAP = 110,       //Dossier -> Mapper le dossier
        FOLDER_OFFLINE_UNMAP = 120,     //Dossier -> Ne plus mapper le dossier
        FOLDER_OFFLINE_SYNCHRONIZE = 130, //Dossier -> Synchroniser manuellement le dossier
        ICON_SYNCHRONIZED = 140,        //Icône -> Synchronisé
        ICON_UNSYNCHRONIZED = 150,      //Icône -> Non synchronisé
        SYNCHRONIZATIONRUNNING = 160,   //Synchronisation -> Synchronisation déjà en cours

        FOLDER_OFFLINE_STARTMAPPING=190,//Dossier -> Démarrer le mapping dans le dossier offline
        FOLDER_PUBLISH = 200,           //Dossier -> Publier en partage
        FOLDER_DROPPOINTVALID = 210,    //Dossier -> Valider le dépot de document dans le dossier
        FOLDER_OPENWEBCLIENT = 220,     //Dossier -> Ouvrir le dossier dans le browser
        FOLDER_REMOVE_INVITATION = 230, //Dossier -> Refuser une invitation
        FOLDER_MARK_TO_SYNCHRONIZE = 240,//Dossier -> Marquer pour synchronisation

        DELETE_FOLDER_EVENT=300,        //Event -> Supprimer un dossier (rename, move...)
        CLIENT_OPEN_DASHBOARD = 500       //Open dashboard
    }

    [ServiceContract]
    public interface IPC
    {
        [OperationContract]
        Int64? GetDowId(string path, bool isFile);

        [OperationContract]
        string GetDowUsername(string path);

        [OperationContract]
        ExtensionCommands[] GetAllowedCommands(string path);

        [OperationContract]
        uint GetStatus(ExtensionCommands operation, string path);

    }

    /// <summary>
    /// Implemented by Server and exposed at SERVICE_PIPE_URL.
    /// </summary>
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
