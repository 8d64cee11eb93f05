namespace GalneLor.Common
{
    /// <summary>
    /// Interface for all extension commands
    /// </summary>
    public interface IExCommand
    {
        /// <summary>
        /// executes the explorer extension command
        /// </summary>
        /// <param name="path">The selected file or directory</param>
        uint Execute(string path);
    }
}
