using System;

namespace GalneLor.Common
{
    public class Warning
    {
        public WarningEnum Type { get; set; }
        public string Message { get; set; }
        public string Element { get; set; }
        public int? ErrorCode { get; set; }
        public long? DowID { get; set; }
        public bool IsError { get; set; }
        public bool ShowBalloon { get; set; }
        public string Identifier { get; set; }
        public bool Handled { get; set; }
        public DateTime Timestamp { get; set; }

        public Warning(WarningEnum type)
        {
            Type = type;
            Timestamp = DateTime.Now;
            Handled = false;
            Identifier = null;
            IsError = GetIsErrorDefault();
            ShowBalloon = IsError;
        }

        public Warning(WarningEnum type, string message, string element, int? errorCode = null, long? dowId = null) : this(type)
        {
            Message = message;
            Element = element;
            ErrorCode = errorCode;
            DowID = dowId;
        }

        public static Warning GetFromException(Exception e, string message, string element, int? errorCode = null, long? dowId = null)
        {
            WarningEnum? warning = null;
            if(e.GetType() == typeof(ServerException))
            {
                ServerException ex = e as ServerException;
                warning = ex.GetWarning();
                if(!errorCode.HasValue)
                    errorCode = ex.GetNumericCode();
            }
            else if(e.GetType() == typeof(System.Net.WebException) || e.GetType() == typeof(System.TimeoutException))
            {
                warning = WarningEnum.ConnectionLost;
            }
            else if(e.GetType().FullName.Equals("System.IO.PathTooLongException"))
            {
                warning = WarningEnum.PathTooLong;
            }
            else if(e.GetType().FullName.Equals("System.UnauthorizedAccessException") || e.GetType().FullName.Equals("System.IO.IOException"))
            {
                warning = WarningEnum.ElementInUse;
            }
            else
            {
                warning = WarningEnum.UnexpectedError;
            }

            if(warning != null)
            {
                return new Warning((WarningEnum)warning, message, element, errorCode, dowId);
            }
            else
            {
                return null;
            }
        }

        bool GetIsErrorDefault()
        {
            switch(Type)
            {
                case WarningEnum.ApplicationUpdateFailed:
                case WarningEnum.QuotaExceeded:
                    return true;

                default:
                    return false;
            }
        }
    }
}
