namespace GalneLor.ViewModel.Controls
{
    /// <summary>
    /// The text of a balloon of the tray icon.
    /// </summary>
    public class Balloon : ViewModelBase
    {
        public Balloon(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
