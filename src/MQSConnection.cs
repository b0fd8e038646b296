/*
 * Provides an abstract base for database access objects that wrap one ADO.NET command, connection
 * and data adapter, with the concrete subclass picked at run time from a configured name and built
 * by reflection. Callers get an instance from GetInstance or GetSecureInstance, assign the status
 * object, set query text or a procedure name, add parameters through the subclass, run one of the
 * execute methods and then call Close. Most operations report failure by writing an error code,
 * message and row count into mStatus and logging through MQSLog, and return null or false instead
 * of throwing. Transactions, parameter adding and provider-specific typing are left to subclasses,
 * and thread-static fields hold a per-thread transaction, connection and transaction count.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Reflection;
using System.Xml;
using System.Transactions;
using MQSCOMMON;
namespace MQSDatabase

{
   /// <summary>
   /// Holds the command pipeline shared by all providers; the catch blocks name Oracle and MySQL
   /// exception types directly, so the base class depends on both provider libraries whichever
   /// subclass is loaded.
   /// </summary>
   public abstract class MQSConnection
    {   
        // variables common to all type of database connections
        protected IDbDataAdapter mDataAdapter;
        /// <summary>
        /// Every query method runs through this command; Close sets it to null, and methods that
        /// check it then throw ObjectDisposedException, which their own catch turns into error code
        /// 1.
        /// </summary>
        protected IDbCommand mCommand;
        /// <summary>
        /// Closed and disposed by Close but not set to null, so the reference still exists
        /// afterwards.
        /// </summary>
        protected IDbConnection mConnection;
        /// <summary>
        /// ThreadStatic gives each thread its own copy; the initializer runs only on the thread
        /// that initializes the type, and other threads start from the default 0, which is the same
        /// value here.
        /// </summary>
        [ThreadStatic]
        protected static int sStaticTransactionsCount = 0;
        [ThreadStatic]
        public static IDbTransaction sStaticTransaction;
        [ThreadStatic]
        public static IDbConnection sStaticConnection;


        /// <summary>
        /// Per-instance copy of the transaction count, refreshed from the thread-static count or
        /// the web request by AreAllTransactionsCompleted.
        /// </summary>
        protected int  sTransactionsCount = 0;
        public IDbTransaction sTransaction;
        public IDbConnection sConnection;
        public StatusInfo mStatus;
      
        /// <summary>
        /// Not thread-static, so one document is shared by all instances on all threads.
        /// </summary>
        static public XmlDocument mDoc;

        /// <summary>
        /// Maps ConfigManager.TransactionClass to a type name, loads that type and calls its
        /// parameterless constructor. For example "MYSQLNET" loads MQSDatabase.MQSMYSQLNet, while
        /// an unknown or differently cased value falls back to the MQSADONet type. If the type
        /// cannot be loaded, Type.GetType returns null and the next call throws. Any failure is
        /// rethrown as a plain Exception that carries only the message, so the original exception
        /// type and stack trace do not reach the caller.
        /// </summary>
        public static MQSConnection GetInstance()
        {
            try
            {
                string databaseLoader=string.Empty;
                
                // String matching is exact and case-sensitive, so "mysqlnet" takes the default
                // branch.
                switch (ConfigManager.TransactionClass)
                {
                    case "MQSADONet":
                       // An assembly-qualified name, so Type.GetType searches the named assembly
                       // and not only the calling one.
                       databaseLoader = "MQSDatabase.MQSADONet,garsavo.MQSDATA";
                        break;
                    case "MYSQLNET":
                       databaseLoader = "MQSDatabase.MQSMYSQLNet,garsavo.MQSDATA";
                        break;
                    case "MQSORACLIENT":
                       databaseLoader = "MQSDatabase.MQSORACLIENT,garsavo.MQSDATA";
                        break;
                    case "MQSEnterpriseService":
                       databaseLoader = "MQSDatabase.MQSEnterpriseService,garsavo.MQSDATA";
                        break;
                    case "MQSTransactionScope":
                       databaseLoader = "MQSDatabase.MQSTransactionScope,garsavo.MQSDATA";
                        break;
                    default:
                        databaseLoader = "MQSDatabase.MQSADONet,garsavo.MQSDATA";
                        break;
                }

                Type objType = Type.GetType(databaseLoader);
                // A subclass without a public parameterless constructor makes GetConstructor
                // return null, and the Invoke call then throws a NullReferenceException, which the
                // catch rethrows.
                ConstructorInfo ctorInfo = objType.GetConstructor(System.Type.EmptyTypes);
                return (MQSConnection)ctorInfo.Invoke(null);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Same lookup as GetInstance but calls a constructor taking one string and passes "Y".
        /// Only three names are mapped here, so "MQSEnterpriseService" and "MQSTransactionScope"
        /// both fall back to the MQSADONet type.
        /// </summary>
        public static MQSConnection GetSecureInstance()
        {
            try
            {
                string databaseLoader = string.Empty;
                
                switch (ConfigManager.TransactionClass)
                {
                    case "MQSADONet":
                        databaseLoader = "MQSDatabase.MQSADONet,garsavo.MQSDATA";
                        break;
                    case "MYSQLNET":
                        databaseLoader = "MQSDatabase.MQSMYSQLNet,garsavo.MQSDATA";
                        break;
                    case "MQSORACLIENT":
                        databaseLoader = "MQSDatabase.MQSORACLIENT,garsavo.MQSDATA";
                        break;
                    default:
                        databaseLoader = "MQSDatabase.MQSADONet,garsavo.MQSDATA";
                        break;
                }

                Type objType = Type.GetType(databaseLoader);
                // Each mapped subclass must declare a public constructor taking exactly one
                // string, or GetConstructor returns null and the call fails.
                ConstructorInfo ctorInfo = objType.GetConstructor(new Type[] { typeof(string) });
                return (MQSConnection)ctorInfo.Invoke(new object[] { "Y" });

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns true when no transactions are open. Outside a web request it reads the
        /// thread-static count. Inside one it reads Items["TransactionsCount"], and when that key
        /// is absent it keeps this instance's earlier value. For example, Items holding 2 gives
        /// false and Items holding 0 gives true.
        /// </summary>
        public bool AreAllTransactionsCompleted()
        {
            try
            {

                // HttpContext.Current is null when no ASP.NET request is running on this thread,
                // such as in a service or a background thread.
                if (System.Web.HttpContext.Current == null)
                {
                    sTransactionsCount = sStaticTransactionsCount;
                }
                else if (System.Web.HttpContext.Current.Items["TransactionsCount"] != null)
                {
                    // Convert.ToInt16 throws OverflowException above 32767; the catch then reports
                    // false with error code 1.
                    sTransactionsCount = Convert.ToInt16(System.Web.HttpContext.Current.Items["TransactionsCount"]);
                }
                return sTransactionsCount == 0;
            }
            catch (Exception e)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = e.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.AreAllTransactionsCompleted", e, mStatus.uinfo);
                return false;

            }

        }
        /// <summary>
        /// Unlike SetProcedureName, this does not call mStatus.Init, so an error left by an earlier
        /// call stays in the status until the next execute resets it.
        /// </summary>
        public void SetQueryText(string sqltext)
        {
            try
            {
                if (mCommand == null)
                {
                    throw new ObjectDisposedException(this.GetType().FullName);
                }

                mCommand.CommandType = CommandType.Text;
                mCommand.CommandText = sqltext;
            }
            catch (Exception ex)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.SetQueryText", ex, mStatus.uinfo);
            }
        }

        /// <summary>
        /// Runs the command and stores the affected-row count in mStatus.rowcount. A MySQL error is
        /// logged with its real number and then replaced by -2 and a generic message, so callers
        /// see only -2. Any other exception, including an Oracle one or a null command, gives error
        /// code 1 and row count -1.
        /// </summary>
        public void ExecuteNonQuery()
        {
            try
            {
                mStatus.Init();
                mStatus.rowcount = mCommand.ExecuteNonQuery();
            }
            catch (MySql.Data.MySqlClient.MySqlException SqlEx)
            {
                mStatus.errcode = SqlEx.Number;
                mStatus.errmesg = SqlEx.Message;
                MQSLog.Write("MQSADONet.ExecuteNonQuery", SqlEx, mStatus.uinfo);
                
                // At log level 0 the status is logged together with the SQL text; at any other
                // level, or without user info, only the status is logged.
                if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                    MQSLog.Write(mStatus, mCommand.CommandText);
                else
                    MQSLog.Write(mStatus);
                
                // The real error was logged above; it is overwritten so the provider's message is
                // not passed back to the caller.
                mStatus.errcode = -2;
                mStatus.errmesg = "System Error Occurred";

            }
            catch (Exception ex)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.ExecuteNonQuery", ex, mStatus.uinfo);
            }

        }

        /// <summary>
        /// Returns an open reader that the caller owns and must close. A null result means failure,
        /// and mStatus then holds the reason. Unlike ExecQuery, it writes no debug logging of
        /// parameters or SQL.
        /// </summary>
        public IDataReader ExecuteQuery()
        {
            IDataReader dataReader = null;
            try
            {
                mStatus.Init();
                if (mCommand == null)
                {
                    throw new ObjectDisposedException(this.GetType().FullName);
                }

                dataReader = mCommand.ExecuteReader();
            }
            catch (MySql.Data.MySqlClient.MySqlException SqlEx)
            {
                mStatus.errcode = SqlEx.Number;
                mStatus.errmesg = SqlEx.Message;
                MQSLog.Write("MQSADONet.ExecuteQuery", SqlEx, mStatus.uinfo);
             
                if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                    MQSLog.Write(mStatus, mCommand.CommandText);
                else
                    MQSLog.Write(mStatus);

                mStatus.errcode = -2;
                mStatus.errmesg = "System Error Occurred";
                return null;

            }
            catch (Exception ex)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.ExecuteQuery", ex, mStatus.uinfo);
                return null;
            }
            return dataReader;
        }

        /// <summary>
        /// Disposes the command and closes the connection. When mConnection is null, the command is
        /// neither disposed nor cleared.
        /// </summary>
        public void Close()
        {
            try
            {
                if (mConnection != null)
                {
                    if (mCommand != null)
                    {
                        // commands are to be disposed irrespective of the connection being disposed or not
                        mCommand.Dispose();
                        // Setting this to null makes later calls take their
                        // ObjectDisposedException path instead of using a disposed command.
                        mCommand = null;
                    }

                    mConnection.Close();
                    mConnection.Dispose();
                }

                
    
            }
            catch (Exception ex)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.Close", ex, mStatus.uinfo);                
            }                           
        }
        
        /// <summary>
        /// Returns the command's live collection, so additions through it go straight onto the
        /// command. Returns null, with error code 1, after Close.
        /// </summary>
        public IDataParameterCollection Parameters
        {
            get
            {
                try
                {
                    if (mCommand == null)
                        throw new ObjectDisposedException(this.GetType().FullName);
                    return mCommand.Parameters;
                }
                catch (Exception ex)
                {
                    mStatus.errcode = 1;
                    mStatus.errmesg = ex.Message;
                    mStatus.rowcount = -1;
                    MQSLog.Write("MQSADONet.Parameters", ex, mStatus.uinfo);
                    return null;
                }
            }
        }

        /// <summary>
        /// Unlike the sized overload, this does not record failures in mStatus and passes the
        /// exception to the caller.
        /// </summary>
        public IDataParameter CreateParameter()
        {
            // if the command object is null, the method has to throw exception - let it happen
            return mCommand.CreateParameter();
        }

        /// <summary>
        /// Creates a parameter with its Size preset, such as 128 for a string output. If the
        /// provider's parameter is not an IDbDataParameter, the cast throws and the method returns
        /// null with error code 1.
        /// </summary>
        public IDataParameter CreateParameter(int size)
        {
            try
            {
                IDataParameter parameter = mCommand.CreateParameter();
                ((IDbDataParameter)parameter).Size = size;
                return parameter;
            }
            catch (Exception ex)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.CreateParameter", ex, mStatus.uinfo);
                return null;
            }
        }

        /// <summary>
        /// Calls mStatus.Init before setting the name, so a status left by earlier calls is cleared
        /// here.
        /// </summary>
        public void SetProcedureName(string procname)
        {
            try
            {
                mStatus.Init();
                if (mCommand == null)
                    throw new ObjectDisposedException(this.GetType().FullName);
                mCommand.CommandType = CommandType.StoredProcedure;
                mCommand.CommandText = procname;
            }
            catch (Exception ex)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.SetProcedureName", ex, mStatus.uinfo);
            }
        }

        /// <summary>
        /// ExecuteProc appends its three output parameters on every call, so running the same
        /// command again without clearing keeps the earlier ones in the collection.
        /// </summary>
        public void ClearParameters()
        {
            try
            {
                mStatus.Init();
                if (mCommand == null)
                    throw new ObjectDisposedException(this.GetType().FullName);
                mCommand.Parameters.Clear();
            }
            catch (Exception ex)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.ClearParameters", ex, mStatus.uinfo);
            }
        }

        /// <summary>
        /// Returns the first column of the first row, with DBNull turned into null. A null result
        /// can therefore mean a database null, no rows, or an error, and only mStatus.errcode tells
        /// them apart. Oracle errors keep the provider code, and MySQL errors are logged and then
        /// replaced by -2.
        /// </summary>
        public object ExecScalarQuery()
        {
            try
            {
                mStatus.Init();
                if (mCommand == null) throw new ObjectDisposedException(this.GetType().FullName);
                object returnVal = null;
                try
                {
                   
                    returnVal = mCommand.ExecuteScalar();
                    // DBNull.Value is a singleton, so a reference comparison is enough to detect
                    // it.
                    if (returnVal == DBNull.Value)
                    {
                        returnVal = null;
                    }
                }
                catch (Oracle.DataAccess.Client.OracleException ex)
                {
                    mStatus.errcode = ex.Number;
                    mStatus.errmesg = ex.Message;
                    MQSLog.Write("MQSADONet.ExecScalarQuery", ex, mStatus.uinfo);

                    returnVal = null;
                }
                catch (System.Data.OracleClient.OracleException ex)
                {
                    mStatus.errcode = ex.Code;
                    mStatus.errmesg = ex.Message;
                    MQSLog.Write("MQSADONet.ExecScalarQuery", ex, mStatus.uinfo);
                    returnVal = null;
                }
                catch (MySql.Data.MySqlClient.MySqlException e)
                {
                    mStatus.errcode = e.Number;
                    mStatus.errmesg = e.Message;
                    MQSLog.Write("MQSADONet.ExecScalarQuery", e, mStatus.uinfo);
                    if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                        MQSLog.Write(mStatus, mCommand.CommandText);
                    else
                        MQSLog.Write(mStatus);    
                
                    mStatus.errcode = -2;
                    mStatus.errmesg = "System Error Occurred";

                    returnVal = null;
                }
                // Debug logging runs after both success and failure, so the SQL and parameters of
                // a failed call are still recorded at higher log levels.
                if (mStatus.uinfo != null)
                {
                    // log the parameters only if the log level is above 2
                    if (mStatus.uinfo.loglevel > 2)
                    {
                        string data = string.Empty;
                        foreach (IDataParameter param in mCommand.Parameters)
                        {
                            // For two parameters named id and name with values 5 and x, this
                            // builds "id : 5,name : x,", keeping the trailing comma.
                            data = data + param.ParameterName + " : " + param.Value + ",";
                        }
                        if (data.Length > 0)
                            MQSLog.Debug(data, mStatus.uinfo);
                    }

                    // log the query text if the log level is above 1
                    if (mStatus.uinfo.loglevel > 1)
                    {
                        MQSLog.Debug(mCommand.CommandText, mStatus.uinfo);
                    }
                }

                // log the status on a database error, with the query text
                // if the status object has user information and the log level is 0
                if (!(mStatus.errcode == 0 || mStatus.errcode == -2))
                {
                    // Code -2 is skipped by the check above because the MySQL branch already
                    // logged that status before overwriting it.
                    if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                        MQSLog.Write(mStatus, mCommand.CommandText);
                    else
                        MQSLog.Write(mStatus);
                }

                return returnVal;
            }
            catch (Exception e)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = e.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.ExecScalarQuery", e, mStatus.uinfo);
                return null;
            }
        }

        /// <summary>
        /// Same flow as ExecScalarQuery but returns an open reader that the caller must close. The
        /// debug and error logging is identical, and a null return means failure.
        /// </summary>
        public IDataReader ExecQuery()
        {
            try
            {
                mStatus.Init();
                if (mCommand == null) throw new ObjectDisposedException(this.GetType().FullName);
                IDataReader dataReader = null;
                try
                {
                    // If ExecuteReader fails, dataReader stays null and the logging below still
                    // runs.
                    dataReader = mCommand.ExecuteReader();
                }
                catch (Oracle.DataAccess.Client.OracleException ex)
                {
                    mStatus.errcode = ex.Number;
                    mStatus.errmesg = ex.Message;
                    MQSLog.Write("MQSADONet.ExecQuery", ex, mStatus.uinfo);

                    dataReader = null;
                }
                catch (System.Data.OracleClient.OracleException ex)
                {
                    mStatus.errcode = ex.Code;
                    mStatus.errmesg = ex.Message;
                    MQSLog.Write("MQSADONet.ExecQuery", ex, mStatus.uinfo);
                    dataReader = null;
                }
                catch (MySql.Data.MySqlClient.MySqlException e)
                {
                    mStatus.errcode = e.Number;
                    mStatus.errmesg = e.Message;
                    MQSLog.Write("MQSADONet.ExecQuery", e, mStatus.uinfo);
                    if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                        MQSLog.Write(mStatus, mCommand.CommandText);
                    else
                        MQSLog.Write(mStatus);    
                
                    mStatus.errcode = -2;
                    mStatus.errmesg = "System Error Occurred";

                    dataReader = null;
                }

                // log the parameters only if the log level is above 2
                if (mStatus.uinfo != null)
                {
                    if (mStatus.uinfo.loglevel > 2)
                    {
                        string data = string.Empty;
                        foreach (IDataParameter param in mCommand.Parameters)
                        {
                            data = data + param.ParameterName + " : " + param.Value + ",";
                        }
                        if (data.Length > 0)
                            MQSLog.Debug(data, mStatus.uinfo);
                    }

                    // log the query text if the log level is above 1
                    if (mStatus.uinfo.loglevel > 1)
                    {
                        MQSLog.Debug(mCommand.CommandText, mStatus.uinfo);
                    }
                }

                // log the status on a database error, with the query text
                // if the status object has user information and the log level is 0
                if (!(mStatus.errcode == 0 || mStatus.errcode == -2))
                {
                    if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                        MQSLog.Write(mStatus, mCommand.CommandText);
                    else
                        MQSLog.Write(mStatus);
                }

                return dataReader;
            }
            catch (Exception e)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = e.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.ExecQuery", e, mStatus.uinfo);
                return null;
            }
        }

        /// <summary>
        /// Returns true when Prepare completes without an exception. It returns false, with no
        /// error recorded, when the text is exactly empty or the command is a stored procedure. A
        /// null CommandText does not equal "", so it reaches Prepare. Unlike the execute methods, a
        /// MySQL error here keeps its provider number and is not replaced by -2.
        /// </summary>
        public bool ValidateSqlQuery()
        {
            try
            {
                mStatus.Init();

                if (mCommand == null)
                {
                    throw new ObjectDisposedException(this.GetType().FullName);
                }
                if (mCommand.CommandText == "" || mCommand.CommandType != CommandType.Text)
                    return false;
                mCommand.Prepare();
                return true;
            }
            catch (Oracle.DataAccess.Client.OracleException ex)
            {
                mStatus.errcode = ex.Number;
                mStatus.errmesg = ex.Message;
                MQSLog.Write("MQSADONet.ValidateSqlQuery", ex, mStatus.uinfo);
                return false;
            }
            catch (System.Data.OracleClient.OracleException ex)
            {
                mStatus.errcode = ex.Code;
                mStatus.errmesg = ex.Message;
                MQSLog.Write("MQSADONet.ValidateSqlQuery", ex, mStatus.uinfo);
                return false;
            }
            catch (MySql.Data.MySqlClient.MySqlException ex)
            {
                mStatus.errcode = ex.Number;
                mStatus.errmesg = ex.Message;
                MQSLog.Write("MQSADONet.ValidateSqlQuery", ex, mStatus.uinfo);
                return false;
            }
            catch (Exception ex)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.ValidateSqlQuery", ex, mStatus.uinfo);
                return false;
            }
        }

        /// <summary>
        /// Runs the current CommandText as a stored procedure after appending three output
        /// parameters, so the procedure must declare p_Errcode, p_Errmesg and p_RowsAffected. Their
        /// values become the status. For example, outputs 0, null and 3 give errcode 0, an empty
        /// message and rowcount 3.
        /// </summary>
        public void ExecuteProc()
        {
           
            try
            {
                mStatus.Init();
                if (mCommand == null)
                    throw new ObjectDisposedException(this.GetType().FullName);

                // The parameters are kept in this array so their output values can be read after
                // execution without looking them up by name.
                IDbDataParameter[] parameters = new IDbDataParameter[3];
                IDbDataParameter temp = null;

                temp = mCommand.CreateParameter();
                temp.ParameterName = "p_Errcode";
                temp.DbType = DbType.Int32;
                temp.Direction = ParameterDirection.Output;
                parameters[0] = temp;

                temp = mCommand.CreateParameter();
                temp.ParameterName = "p_Errmesg";
                temp.DbType = DbType.String;
                // Only the string output gets a Size; the two Int32 outputs are fixed width.
                temp.Size = 128;
                temp.Direction = ParameterDirection.Output;
                parameters[1] = temp;

                temp = mCommand.CreateParameter();
                temp.ParameterName = "p_RowsAffected";
                temp.DbType = DbType.Int32;
                temp.Direction = ParameterDirection.Output;
                parameters[2] = temp;

                // Parameters are added after any the caller supplied, and their names carry no
                // ParamPrefix.
                mCommand.Parameters.Add(parameters[0]);
                mCommand.Parameters.Add(parameters[1]);
                mCommand.Parameters.Add(parameters[2]);

                // Sets the command type again, so this also works when SetQueryText was used to
                // set the procedure name.
                mCommand.CommandType = CommandType.StoredProcedure;
                mCommand.ExecuteNonQuery();

                // An output that the procedure never set comes back as DBNull and is read as 0 or
                // an empty string, so an unset p_Errcode counts as success.
                mStatus.errcode = parameters[0].Value == DBNull.Value ? 0 : Convert.ToInt32(parameters[0].Value);
                mStatus.errmesg = parameters[1].Value == DBNull.Value ? string.Empty : parameters[1].Value.ToString();
                mStatus.rowcount = parameters[2].Value == DBNull.Value ? 0 : Convert.ToInt32(parameters[2].Value);

                // log the procedure name if the log level is above 1
                if (mStatus.uinfo != null)
                {
                    if (mStatus.uinfo.loglevel > 1)
                    {
                        MQSLog.Debug("Procedure Name : "+mCommand.CommandText, mStatus.uinfo);
                    }
                }

                    // log only the status
                if (mStatus.uinfo != null && mStatus.errcode != 0)
                {
                    // log level is 0 - log query & status
                    // else only status is logged
                    if (mStatus.uinfo.loglevel == 0)
                        MQSLog.Write(mStatus, "Procedure Name : " + mCommand.CommandText);
                    else
                        MQSLog.Write(mStatus);
                }
            }
            catch (Oracle.DataAccess.Client.OracleException ex)
            {
                mStatus.errcode = ex.Number;
                mStatus.errmesg = ex.Message;
                MQSLog.Write("MQSADONet.ExecuteProc 1", ex, mStatus.uinfo);
            }
            catch (System.Data.OracleClient.OracleException ex)
            {
                mStatus.errcode = ex.Code;
                mStatus.errmesg = ex.Message;
                MQSLog.Write("MQSADONet.ExecuteProc 1", ex, mStatus.uinfo);
            }
            catch (MySql.Data.MySqlClient.MySqlException e)
            {   
                mStatus.errcode = e.Number;
                mStatus.errmesg = e.Message;
                MQSLog.Write("MQSADONet.ExecuteProc 1", e, mStatus.uinfo);
                if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                    MQSLog.Write(mStatus, mCommand.CommandText);
                else
                    MQSLog.Write(mStatus);    
                
                mStatus.errcode = -2;
                mStatus.errmesg = "System Error Occurred";
                
            }
            catch (Exception e)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = e.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.ExecuteProc 1", e, mStatus.uinfo);
            }

        }

        /// <summary>
        /// Sets the SQL, adds the given parameters through the subclass's AddParameters, and
        /// returns a scalar, not a reader as the parameterless ExecQuery does. SetQueryText and
        /// ExecScalarQuery catch their own errors, so the catch blocks here mostly see exceptions
        /// thrown by AddParameters.
        /// </summary>
        public object ExecQuery(string sqlText, IDataParameter[] qryparams)
        {
            object returnVal = null;
            try
            {
                // SetQueryText does not reset the status, so Init is called here first.
                mStatus.Init();
                SetQueryText(sqlText);
                AddParameters(qryparams);
                returnVal = ExecScalarQuery();
                return returnVal;
            }
            catch (Oracle.DataAccess.Client.OracleException ex)
            {
                mStatus.errcode = ex.Number;
                mStatus.errmesg = ex.Message;
                MQSLog.Write("MQSADONet.ExecQuery", ex, mStatus.uinfo);
                return null;
            }
            catch (System.Data.OracleClient.OracleException ex)
            {
                mStatus.errcode = ex.Code;
                mStatus.errmesg = ex.Message;
                MQSLog.Write("MQSADONet.ExecQuery", ex, mStatus.uinfo);
                return null;
            }
            catch (MySql.Data.MySqlClient.MySqlException ex)
            {
                mStatus.errcode = ex.Number;
                mStatus.errmesg = ex.Message;
                MQSLog.Write("MQSADONet.ExecQuery", ex, mStatus.uinfo);
                if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                    MQSLog.Write(mStatus, mCommand.CommandText);
                else
                    MQSLog.Write(mStatus);

                mStatus.errcode = -2;
                mStatus.errmesg = "System Error Occurred";
                return null;
            }
            catch (Exception e)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = e.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.ExecQuery", e, mStatus.uinfo);

                // returnVal is assigned only by the last call before the return, so this path
                // always returns null.
                return returnVal;
            }
        }

        /// <summary>
        /// Must be assigned before any execute method runs, because each one calls mStatus.Init and
        /// writes its result there.
        /// </summary>
        public StatusInfo status
        {
            set
            {
                mStatus = value;
            }
            get
            {
                return mStatus;
            }
        }

        /// <summary>
        /// Fills a new DataSet through mDataAdapter, while the null check, the debug logging and
        /// the error logging all use mCommand. A null adapter lands in the outer catch with error
        /// code 1. Provider messages are trimmed here, unlike in the other methods.
        /// </summary>
        public DataSet ExecDataset()
        {
            try
            {
                mStatus.Init();
                if (mCommand == null) throw new ObjectDisposedException(this.GetType().FullName);
                // On a provider error returnVal is set to null, so rows filled before the failure
                // are discarded.
                DataSet returnVal = new DataSet();
                try
                {
                    mDataAdapter.Fill(returnVal);
                }
                catch (Oracle.DataAccess.Client.OracleException ex)
                {
                    mStatus.errcode = ex.Number;
                    mStatus.errmesg = ex.Message.Trim();
                    MQSLog.Write("MQSADONet.ExecDataset()", ex, mStatus.uinfo);
                    returnVal = null;
                }
                catch (System.Data.OracleClient.OracleException ex)
                {
                    mStatus.errcode = ex.Code;
                    mStatus.errmesg = ex.Message.Trim();
                    MQSLog.Write("MQSADONet.ExecDataset()", ex, mStatus.uinfo);
                    returnVal = null;
                }
                catch (MySql.Data.MySqlClient.MySqlException e)
                {
                    mStatus.errcode = e.Number;
                    mStatus.errmesg = e.Message.Trim();
                    MQSLog.Write("MQSADONet.ExecDataset()", e, mStatus.uinfo);

                    if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                        MQSLog.Write(mStatus, mCommand.CommandText);
                    else
                        MQSLog.Write(mStatus);
                
                    mStatus.errcode = -2;
                    mStatus.errmesg = "System Error Occurred";

                    returnVal = null;

                }
                if (mStatus.uinfo != null)
                {
                    // log the parameters only if the log level is above 2
                    if (mStatus.uinfo.loglevel > 2)
                    {
                        string data = string.Empty;
                        foreach (IDataParameter param in mCommand.Parameters)
                        {
                            data = data + param.ParameterName + " : " + param.Value + ",";
                        }
                        if (data.Length > 0)
                            MQSLog.Debug(data, mStatus.uinfo);
                    }

                    // log the query text if the log level is above 1
                    if (mStatus.uinfo.loglevel > 1)
                    {
                        MQSLog.Debug(mCommand.CommandText, mStatus.uinfo);
                    }
                }

                // log the status on a database error, with the query text
                // if the status object has user information and the log level is 0
                if (!(mStatus.errcode == 0 || mStatus.errcode == -2))
                {
                    if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                        MQSLog.Write(mStatus, mCommand.CommandText);
                    else
                        MQSLog.Write(mStatus);
                 }

                return returnVal;
            }
            catch (Exception e)
            {
                mStatus.errcode = 1;
                mStatus.errmesg = e.Message;
                mStatus.rowcount = -1;
                MQSLog.Write("MQSADONet.ExecDataset()", e, mStatus.uinfo);
                return null;
            }
        }

        #region Abstract Methods
        /// <summary>
        /// Provider-specific members each subclass must supply; ExecQuery with a SQL string depends
        /// on AddParameters, and ExecuteProcForRefCursor is the reader-returning counterpart to
        /// ExecuteProc.
        /// </summary>
        public abstract void BeginTransaction();
        public abstract void CommitTransaction();
        public abstract void RollbackTransaction();
        public abstract void SetClobDatatype(IDataParameter param);
        public abstract void SetRefCursorDatatype(IDataParameter param);
        public abstract string GetClobData(IDataParameter param);
        public abstract void AddParameter(IDataParameter parameter);
        public abstract void AddParameters(IDataParameter[] parameters);
        public abstract string GetQueryText(int queryid);
        public abstract IDataReader ExecuteProcForRefCursor();
        public abstract string ParamPrefix { get; }
        #endregion
    }
}
