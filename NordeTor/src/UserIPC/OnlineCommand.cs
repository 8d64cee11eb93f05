/*
 * Abstract base class that holds the communication service given to its constructor, for
 * subclasses that execute on a path.
 */
using GalneLor.Common;

namespace NordeTor.UserIPC
{
    internal abstract class OnlineCommand : IExCommand
    {
        public OnlineCommand(ICommunicationService con)
        {
            Connection = con;
        }

        public abstract uint Execute(string path);

        /// <summary>
        /// Only the constructor sets this; subclasses can read it.
        /// </summary>
        protected ICommunicationService Connection { get; private set; }
    }
}
