using System;
using System.Configuration;
using System.Diagnostics;

namespace MQSCOMMON
{
    /// <summary>
    /// The user of a connection: loglevel decides what else is logged
    /// (query text above 1, parameters above 2, query text with a failed status at 0).
    /// </summary>
    public class UserInfo
    {
        public int loglevel = 0;
    }

    /// <summary>
    /// The status of the last call on a connection.
    /// </summary>
    public class StatusInfo
    {
        public int errcode = 0;
        public string errmesg = string.Empty;
        public int rowcount = 0;
        public UserInfo uinfo = new UserInfo();

        public void Init()
        {
            errcode = 0;
            errmesg = string.Empty;
            rowcount = 0;
        }
    }

    /// <summary>
    /// The settings of the library, read from the appSettings of the program's config file
    /// (web.config or app.config) and assignable in code.
    /// </summary>
    public class ConfigManager
    {
        public static string TransactionClass = ConfigurationManager.AppSettings["TransactionClass"];
        public static string AppConnectionString = ConfigurationManager.AppSettings["AppConnectionString"];
        public static string AppSecureConnectionString = ConfigurationManager.AppSettings["AppSecureConnectionString"];
        public static string InstallPath = ConfigurationManager.AppSettings["InstallPath"];
    }

    /// <summary>
    /// Writes through System.Diagnostics.Trace, so that the program's config file picks the listeners.
    /// </summary>
    public class MQSLog
    {
        public static void Write(string source, Exception ex, UserInfo uinfo)
        {
            Write(source, ex.Message, uinfo);
        }

        public static void Write(string source, string message, UserInfo uinfo)
        {
            Trace.TraceError(source + " : " + message);
        }

        public static void Write(StatusInfo status)
        {
            Trace.TraceError("Status " + status.errcode + " : " + status.errmesg);
        }

        public static void Write(StatusInfo status, string queryText)
        {
            Trace.TraceError("Status " + status.errcode + " : " + status.errmesg + " : " + queryText);
        }

        public static void Debug(string message, UserInfo uinfo)
        {
            Trace.WriteLine(message);
        }
    }
}
