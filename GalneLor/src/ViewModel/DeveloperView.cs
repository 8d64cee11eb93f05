/*
 * Builds a plain-text dump of each connection's synchronization states for display, recomputed
 * from the globally resolved connection manager on every read of SynchronizationStateText.
 */
using GalneLor.Data;
using GalneLor.Wrapper;
using System;

namespace GalneLor.ViewModel
{
    public class DeveloperView : ViewModelBase
    {
        public string SynchronizationStateText
        {
            get
            {
                string text = "";

                IUiConnectionManager connectionManager = Data.Global.Resolve<IUiConnectionManager>();
                foreach (var connection in connectionManager.Connections)
                {
                    // Each connection gets a header with its name, then one line per state key
                    // with its LocalChange and Counter values, then a closing rule and a blank
                    // line.
                    text += String.Format("========== {0} ==========", connection.Name) + Environment.NewLine;
                    foreach (var state in connection.OfflineManager.GetSynchronizationStates())
                    {
                        text += state.Key + " - ";
                        text += "Local Change: " + state.Value.LocalChange.ToString() + ", ";
                        text += "Counter: " + state.Value.Counter + Environment.NewLine;
                    }
                    text += "================================" + Environment.NewLine + Environment.NewLine;
                }

                return text;
            }
        }
    }
}
