/*
 * Represents a failed server exchange tagged with a ServerExceptionType. CreateFromException turns
 * a caught exception into one, taking the type from the HTTP status when a response exists;
 * GetNumericCode yields a number for logging, and GetWarning maps the type to a user-facing
 * WarningEnum. An exception without an HTTP response keeps its WebException as inner exception,
 * which GetWarning reads as a lost connection.
 */
using System;
using GalneLor.Logging;
using System.Net;

namespace GalneLor.Common
{
    /// <summary>
    /// an exception thrown while communicating with the webdav server
    /// </summary>
    public class ServerException : ApplicationException
    {
        public ServerExceptionType Code { get; private set; }

        public ServerException(string msg)
            : base(msg)
        {
            Code = ServerExceptionType.Unknown;
        }

        public ServerException(string msg, ServerExceptionType code)
            : base(msg)
        {
            Code = code;
        }

        public ServerException(string msg, ServerExceptionType code, Exception innerEx)
            : base(msg, innerEx)
        {
            Code = code;
        }

        /// <summary>
        /// Casts the number to the enum only if a member with that value is defined, e.g. status
        /// 404 becomes the member valued 404 if one exists; any other number gives Unknown.
        /// </summary>
        public static ServerExceptionType GetExType(int id)
        {
            if (Enum.IsDefined(typeof(ServerExceptionType), id))
            {
                return (ServerExceptionType)id;
            }

            return ServerExceptionType.Unknown;
        }

        public static ServerException CreateFromException(Exception e)
        {
            // The HTTP branch keeps only the message and the status type and stores no inner
            // exception.
            if (e != null && e is WebException && ((WebException)e).Response is HttpWebResponse)
            {
                HttpStatusCode scode = ((HttpWebResponse)((WebException)e).Response).StatusCode;
                return new ServerException(e.Message, GetExType((int)scode));
            }
            else if (e != null)
            {
                // Any other exception, including a WebException without an HTTP response such as a
                // timeout, becomes Unknown with the original kept as inner exception; null input
                // returns null.
                return new ServerException(e.Message, ServerExceptionType.Unknown, e);
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Server exceptions provide a message containing "(7100)" or similar. 
        /// This will be the Code number
        /// </summary>
        /// <returns></returns>
        public int? GetNumericCode()
        {
            // A known type returns its enum value directly.
            if (Code != ServerExceptionType.Unknown)
            {
                return (int)Code;
            }
            else
            {
                try
                {
                    if (Code == ServerExceptionType.Unknown)
                    {
                        // Concatenation uses ToString, so the searched text includes the type
                        // name, message, any inner exception and stack trace, and the first
                        // parenthesis anywhere in it wins.
                        String source = "" + this;
                        if (source.IndexOf('(') != -1)
                        {
                            source = source.Substring(source.IndexOf('(') + 1);
                            if (source.IndexOf(')') != -1)
                            {
                                source = source.Substring(0, source.IndexOf(')')).Trim();
                                // E.g. "Upload failed (7100)" yields 7100; non-numeric text inside
                                // the parentheses makes Convert throw, which is swallowed so the
                                // method returns null.
                                return Convert.ToInt32(source);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }



        public WarningEnum? GetWarning()
        {
            switch (Code)
            {
                case ServerExceptionType.Unauthorized:
                    {
                        return WarningEnum.Unauthorized;
                    }
                case ServerExceptionType.Forbidden:
                    {
                        return WarningEnum.MissingPrivileges;
                    }
                case ServerExceptionType.NotAllowed:
                    {
                        return WarningEnum.NotAllowed;
                    }
                case ServerExceptionType.NotFound:
                    {
                        return WarningEnum.NotFound;
                    }
                case ServerExceptionType.Conflict:
                    {
                        return WarningEnum.ConflictsOccurred;
                    }
                // Precondition failures are reported the same way as Forbidden.
                case ServerExceptionType.PreconditionFailed:
                    {
                        return WarningEnum.MissingPrivileges;
                    }
                case ServerExceptionType.InternalServerError:
                    {
                        return WarningEnum.UnexpectedError;
                    }
                case ServerExceptionType.QuotaExceeded:
                    {
                        return WarningEnum.QuotaExceeded;
                    }
                case ServerExceptionType.Locked:
                    {
                        return WarningEnum.ElementLocked;
                    }
                // Both gateway and unavailable responses read as a lost connection rather than a
                // server error.
                case ServerExceptionType.BadGateway:
                case ServerExceptionType.ServiceNotAvailable:
                    {
                        return WarningEnum.ConnectionLost;
                    }

                default:
                    {
                        //IMPORTANT: Basic ServerException is also returned from server.cs GetWebResponse (request could not be sent which is no error of the server_
                        if (this.InnerException != null && this.InnerException.GetType() == typeof(WebException))
                        {
                            return WarningEnum.ConnectionLost;
                        }
                        break;
                    }
            }
            // Types not listed, and Unknown without an inner exception of exactly type
            // WebException, give no warning.
            return null;
        }
    }
}
