namespace GalneLor.Logging
{
    /// <summary>
    /// These values are this program's own ordinal and do not match the log4net level numbers
    /// listed below.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Priorities in Log4J: TRACE, DEBUG, INFO, WARN, ERROR, FATAL
        /// The priority can either be set to one of this names, or to one of the 
        /// following numbers:
        /// DEBUG: 10,000
        /// ERROR: 40,000
        /// FATAL_ERROR: 50,000
        /// INFO: 20,000
        /// TRACE: 5,000
        /// WARN: 30,000
        /// </summary>
        Debug = 0,
        Error = 1,
        Fatal = 2,
        Info = 3,
        Warning = 4
    }
}
