/*
 * Holds process-wide static state for the client: endpoint and update URLs, a Unity container, the
 * warnings list, the developer mode and the main data model. InitializeDependencies fills the
 * container, and Resolve can only return what it registered, so it has to run first. Init stores
 * the data model, creates the updater and the warnings collection, reads the developer mode from
 * the registry and hooks network and power events that only write trace lines. Exit passes
 * shutdown on to the data model when one has been set.
 */
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Data;
using GalneLor.Logging;
using GalneLor.Tools;
using Unity;
using Unity.Lifetime;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;

namespace GalneLor.Data
{
    /// <summary>
    /// Enthält alle globalen, statischen Variablen und Methoden
    /// </summary>
    static class Global
    {
        public static string LOG_SOURCE = "CLIENT";

        //adressen für den endpoint
        public static string EndpointURL = "https://storage.galnelor.example";

        /// <summary>
        /// Private, so other code reaches registrations only through Resolve.
        /// </summary>
        private static IUnityContainer UnityContainer { get; } = new UnityContainer();
        /// <summary>
        /// Taken once when the class is initialized and shared by UpdateFolder and the container
        /// registrations below.
        /// </summary>
        private static IFileSystemService _fileSystemService = Common.Data.FileSystemService;

        public static string MainURL = "https://www.galnelor.example";
        public static string UpdateInfoURL32 = "/downloads/GalneLorUpdates/GalneLorUpdate.xml";
        public static string UpdateInfoURL64 = "/downloads/GalneLorUpdates/GalneLorUpdate64.xml";
        
        public static ObservableCollection<Common.Warning> Warnings { get; private set; }
        public static TimeSpan WarningTimeout = new TimeSpan(0,1,0);
        public static TimeSpan WarningInterval = new TimeSpan(0,1,0);

        /// <summary>
        /// Entwicklermodus. Default: Normales Release - Developer: in Registry auf "DEV" gesetzt
        /// </summary>
        public static DeveloperMode DevMode { get; set; }
        public static UpdateTool Updater { get; private set; }

        public static MainDataModel MainDM { get; set; }
        public static Window OptionsWindow { get; set; }

        /// <summary>
        /// Each read rebuilds the path "updates" under the main directory and creates that folder
        /// when it is missing, so even a plain read can touch the disk.
        /// </summary>
        public static string UpdateFolder
        {
            get
            {
                string folder = Common.Data.MainDirectory;
                string updateFolder = System.IO.Path.Combine(folder, "updates");
                if (!_fileSystemService.ExistsDirectory(updateFolder))
                {
                    _fileSystemService.CreateDirectory(updateFolder);
                }
                return updateFolder;
            }
        }

        /// <summary>
        /// Initializes the global state.
        /// </summary>
        public static void Init(MainDataModel mdm)
        {
            MainDM = mdm;

            //Init other stuff
            Updater = new UpdateTool();
            // Warnings stays null until this line runs, so HandleConflict must not be called
            // before Init.
            Warnings = new ObservableCollection<Common.Warning>();
            // Reading the mode here means a registry change only takes effect on the next Init or
            // RefreshDevMode call.
            RefreshDevMode();

            // log context changes
            RegisterContextLog();
        }

        /// <summary>
        /// Shuts Down!
        /// </summary>
        public static void Exit()
        {
            if (MainDM != null)
            {
                MainDM.Shutdown();
            }
        }

        /// <summary>
        /// Works only after InitializeDependencies; asking for an unregistered interface makes
        /// Unity try to build it and fail.
        /// </summary>
        public static T Resolve<T>()
        {
            return UnityContainer.Resolve<T>();
        }

        public static void InitializeDependencies()
        {
            // The same publisher instance goes into the container and into the
            // UiConnectionManager, so events that manager publishes reach subscribers who resolve
            // EventPublisher.
            EventPublisher eventPublisher = new EventPublisher();
            UnityContainer.RegisterInstance(eventPublisher);
            
            UnityContainer.RegisterInstance(_fileSystemService, new ContainerControlledLifetimeManager()); 
            UnityContainer.RegisterInstance<IUiConnectionManager>(new UiConnectionManager(_fileSystemService, new UiConnectionFactory(), eventPublisher), new ContainerControlledLifetimeManager());

            // The REST client is bound to EndpointURL; the other two constructor arguments are
            // passed as null.
            UnityContainer.RegisterInstance(new RalraRo.Rest.RestService(EndpointURL, null, null));
        }

        /// <summary>
        /// Refreshes DevMode 
        /// </summary>
        public static void RefreshDevMode()
        {
            // Resetting to Production first means a removed or changed registry value falls back
            // to the release mode on refresh.
            DevMode = DeveloperMode.Production; //Default: Normales Release

            //Dev-Modus aus Registry lesen
            object mode = RegistryHelper.GetValue(DOWRegistryKeys.DeveloperMode);
            // The comparison is exact and case-sensitive, so a value such as "dev" keeps
            // Production.
            if (mode != null && mode.ToString().Equals("DEV"))
            { //DEV in der Registry -> aktiviere developer mode
                DevMode =  DeveloperMode.Developer;
            }

        }

        /// <summary>
        /// Marks every warning whose identifier matches as handled, skipping warnings with a null
        /// identifier; with no match nothing changes. TaskbarIconHelper.GetWarningLevel ignores
        /// handled warnings, so this clears their effect on the tray icon.
        /// </summary>
        public static void HandleConflict(string identifier)
        {
            foreach(var warning in Warnings.Where(w => w.Identifier != null && w.Identifier.Equals(identifier)))
            {
                warning.Handled = true;
            }
        }

        private static void RegisterContextLog()
        {
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Power modes other than these three are ignored.
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    {
                        Log.Trace(LOG_SOURCE, "Resuming OS");
                        break;
                    }
                case PowerModes.Suspend:
                    {
                        Log.Trace(LOG_SOURCE, "Suspending OS");
                        break;
                    }
                case PowerModes.StatusChange:
                    {
                        Log.Trace(LOG_SOURCE, "OS: energy mode");
                        break;
                    }
            }
        }

        private static void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                Log.Trace(LOG_SOURCE, "Network is available");
            }
            else
            {
                Log.Trace(LOG_SOURCE, "Network not available");
            }
        }

        private static void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            Log.Trace(LOG_SOURCE, "Network address changed");
        }
    }
}
