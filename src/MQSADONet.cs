/*
 * Wraps an Oracle connection, command and data adapter for running stored procedures and SQL, and
 * shares one connection and transaction across nested
 * BeginTransaction/CommitTransaction/RollbackTransaction calls. The shared connection and
 * transaction are kept in the current HTTP request's Items dictionary or, outside a web request,
 * in static fields of MQSConnection. A nesting counter is kept in the same place. BeginTransaction
 * raises the counter and creates the real transaction only when AreAllTransactionsCompleted
 * reports true, and later constructors then attach to that shared connection. CommitTransaction
 * lowers the counter and commits and closes only once AreAllTransactionsCompleted reports true,
 * while RollbackTransaction tears everything down at any depth. Methods catch errors, record them
 * in mStatus and log them instead of rethrowing.
 */
using System;
using System.Data;
using Oracle.DataAccess.Client;
using System.Transactions;

namespace MQSDatabase
{
    /// <summary>
    /// Summary description for MQSADONet.
    /// </summary>
    /// 
    internal class MQSADONet : MQSConnection
    {
        /// <summary>
        ///  Constructor. It instantiates the connection, status & resets the transaction in case of an open transaction.
        /// </summary>
        /// 
        public MQSADONet()
        {
            // Reset any status from an previous operation and use the connection from the pool.
            try
            {
                // A fresh StatusInfo per instance, so an earlier operation's error code is not
                // carried into this one.
                mStatus = new MQSCOMMON.StatusInfo();

                // With no transaction in progress, this instance opens and owns its own
                // connection. Otherwise it attaches to the connection that BeginTransaction
                // published, so its commands run inside that shared transaction.
                if (AreAllTransactionsCompleted())
                {
                    mConnection = new OracleConnection();
                    mConnection.ConnectionString = MQSCOMMON.ConfigManager.AppConnectionString;
                    mConnection.Open();
                    mCommand = mConnection.CreateCommand();
                    mDataAdapter = new OracleDataAdapter((OracleCommand)mCommand);
                }
                else
                {
                    // Outside ASP.NET there is no HttpContext, so the shared connection comes from
                    // the static field. Inside a request it comes from that request's Items, which
                    // keeps concurrent requests on separate connections.
                    if (System.Web.HttpContext.Current == null)
                        sConnection = MQSConnection.sStaticConnection;
                    else
                        sConnection = (IDbConnection)System.Web.HttpContext.Current.Items["Connection"];
                    // Only a command is created from the shared connection. mConnection is not
                    // assigned in this branch, so closing the shared connection is left to
                    // CommitTransaction or RollbackTransaction.
                    mCommand = sConnection.CreateCommand();
                    mDataAdapter = new OracleDataAdapter((OracleCommand)mCommand);

                }
            }
            catch(Exception ex) 
            {
                // Construction errors are not rethrown. Callers must check the status error code,
                // and rowcount -1 marks the failure.
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;  
  
                MQSCOMMON.MQSLog.Write("MQSADONet",ex,mStatus.uinfo);
            }
        }

        /// <summary>
        /// Always opens a dedicated connection with the secure connection string, without
        /// consulting the transaction state, so commands on this instance do not join a shared
        /// transaction.
        /// </summary>
        public MQSADONet(string p_SecureConnection)
        {
            // Reset any status from an previous operation and use the connection from the pool.
            try
            {
                mStatus = new MQSCOMMON.StatusInfo();

                // Secure Connection
                mConnection = new OracleConnection();
                mConnection.ConnectionString = MQSCOMMON.ConfigManager.AppSecureConnectionString;
                mConnection.Open();
                mCommand = mConnection.CreateCommand();
                mDataAdapter = new OracleDataAdapter((OracleCommand)mCommand);
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;  
  
                MQSCOMMON.MQSLog.Write("MQSADONet",ex,mStatus.uinfo);
            }            

        }

        /// <summary>
        /// It is used to begin the transaction.
        /// </summary>
        public override void BeginTransaction()
        {
            // Nesting works by counting. Only the call that finds AreAllTransactionsCompleted true
            // sets up the connection and transaction, but every call raises the counter that
            // CommitTransaction later lowers.
            try
            {
                // Please note that any existing ADO.NET transaction will be ignored, resulting in
                // a nested transaction.

                if (AreAllTransactionsCompleted())
                {
                    // The constructor's own connection is moved into the shared slot and
                    // mConnection is cleared. Ownership passes to the shared state, and
                    // CommitTransaction or RollbackTransaction will close it.
                    if (mConnection != null)
                    {
                        sConnection = mConnection;
                        mConnection = null;                  

                        mCommand = sConnection.CreateCommand();

                        // When an ambient System.Transactions transaction exists, no local
                        // transaction is started and sTransaction is not assigned here. The commit
                        // and rollback paths allow for a missing local transaction.
                        if (Transaction.Current == null)
                            sTransaction = sConnection.BeginTransaction();

                        // The adapter is rebuilt around the new command, so fills and updates also
                        // run on the shared connection.
                        mDataAdapter = new OracleDataAdapter((OracleCommand)mCommand);
                    }
                    else
                    {
                        // The connection that this object was holding would have been closed by some outside procedure.

                        sConnection = new OracleConnection();
                        // This branch covers an instance with no connection of its own: it opens a
                        // new one with the normal connection string.
                        sConnection.ConnectionString = MQSCOMMON.ConfigManager.AppConnectionString;
                        sConnection.Open();

                        if (Transaction.Current == null)
                            sTransaction = sConnection.BeginTransaction();

                        mCommand = sConnection.CreateCommand();
                        mDataAdapter = new OracleDataAdapter((OracleCommand)mCommand);
                    }

                    // Publish the connection and transaction where later constructors and the
                    // commit and rollback methods look for them: in static fields outside a web
                    // request, or in the request's Items inside one.
                    if (System.Web.HttpContext.Current == null)
                    {
                        MQSConnection.sStaticConnection = sConnection;
                        MQSConnection.sStaticTransaction = sTransaction;
                    }
                    else
                    {
                        System.Web.HttpContext.Current.Items["Connection"] = sConnection;
                        System.Web.HttpContext.Current.Items["Transaction"] = sTransaction;
                    }
                }

                // Increment transaction count.
                if (System.Web.HttpContext.Current != null)
                {
                    // Items holds the count as an object, so it is read back with Convert.ToInt16
                    // before adding one. For example, a stored 1 becomes 2 on a nested
                    // BeginTransaction, and a missing entry starts at 1.
                    if (System.Web.HttpContext.Current.Items["TransactionsCount"] != null)
                        System.Web.HttpContext.Current.Items["TransactionsCount"] = (Convert.ToInt16(System.Web.HttpContext.Current.Items["TransactionsCount"]) + 1);
                    else
                        System.Web.HttpContext.Current.Items["TransactionsCount"] = 1;
                }
                else
                    MQSConnection.sStaticTransactionsCount++;

            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSADONet.BeginTransaction",ex,mStatus.uinfo);
            }
        }

        /// <summary>
        /// It is used to commit the transaction.
        /// </summary>
        public override void CommitTransaction()
        {
            // The counter is lowered before the completion check, so an inner commit only reduces
            // the depth. For example, Begin, Begin leaves the count at 2, and the first Commit
            // lowers it to 1. The real commit waits until AreAllTransactionsCompleted reports
            // true.
            try
            {
                // This says that after we commit one transaction in the collection, this whole thing will become garbage and any cascading commits etc.
                // will fail as they don't have a transaction.
                if(System.Web.HttpContext.Current == null)
                    MQSConnection.sStaticTransactionsCount--;
                else
                {
                    // With no count stored for the request, the entry stays null instead of going
                    // negative.
                    if(System.Web.HttpContext.Current.Items["TransactionsCount"] != null)
                        System.Web.HttpContext.Current.Items["TransactionsCount"] = (Convert.ToInt16(System.Web.HttpContext.Current.Items["TransactionsCount"]) - 1);
                }
                
                // Please note that any existing ADO.NET transaction will be ignored, resulting in
                // a nested transaction.
                if (AreAllTransactionsCompleted())
                {
                    if (System.Web.HttpContext.Current != null)
                    {
                        // Clearing the count means the next BeginTransaction in this request
                        // starts again at 1.
                        System.Web.HttpContext.Current.Items["TransactionsCount"] = null;

                        sConnection = (IDbConnection)System.Web.HttpContext.Current.Items["Connection"];
                        sTransaction = (IDbTransaction)System.Web.HttpContext.Current.Items["Transaction"];

                        // The transaction is null when BeginTransaction ran under an ambient
                        // transaction, so it is committed only when present. The connection is
                        // closed in either case.
                        if (sTransaction != null)
                        {
                            sTransaction.Commit();
                            sTransaction.Dispose();
                        }
                        sConnection.Close();
                        sConnection.Dispose();

                        // Emptying the request slots keeps later code in the same request from
                        // picking up the disposed connection or transaction.
                        System.Web.HttpContext.Current.Items["Connection"] = null;
                        System.Web.HttpContext.Current.Items["Transaction"] = null;
                    }
                    else
                    {
                        // Non-web path: the static counter is reset outright. A local transaction
                        // is committed only when no ambient transaction exists, because only then
                        // did BeginTransaction start one.
                        MQSConnection.sStaticTransactionsCount = 0;

                        sConnection = MQSConnection.sStaticConnection;
                        sTransaction = MQSConnection.sStaticTransaction;

                        if (Transaction.Current == null)
                        {
                            sTransaction.Commit();
                            sTransaction.Dispose();
                        }
                        
                        sConnection.Close();
                        sConnection.Dispose();
                        MQSConnection.sStaticConnection = null;
                        MQSConnection.sStaticTransaction = null;
                    }

                    // This instance's references to the disposed objects are dropped as well.
                    sConnection = null;
                    sTransaction = null;                
                }
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSADONet.CommitTransaction",ex,mStatus.uinfo);
            }
        }
        /// <summary>
        /// It is used to rollback the transaction.
        /// </summary>
        public override void RollbackTransaction()
        {
            try
            {
                // Rollback ignores nesting depth. A rollback at any level clears the counter and
                // undoes the whole shared transaction, including work done by outer callers.
                if (System.Web.HttpContext.Current != null)
                {
                    System.Web.HttpContext.Current.Items["TransactionsCount"] = null;

                    sConnection = (IDbConnection)System.Web.HttpContext.Current.Items["Connection"];
                    sTransaction = (IDbTransaction)System.Web.HttpContext.Current.Items["Transaction"];

                    // The null checks let rollback run even when BeginTransaction never stored a
                    // transaction or connection for this request.
                    if (sTransaction != null)
                    {
                        sTransaction.Rollback();
                        sTransaction.Dispose();
                    }
                    if (sConnection != null)
                    {
                        sConnection.Close();
                        sConnection.Dispose();
                    }

                    // An ambient System.Transactions transaction is rolled back too, so work
                    // enlisted there is undone along with the local transaction.
                    if (Transaction.Current != null)
                    {
                        Transaction.Current.Rollback();
                    }
                    
                    System.Web.HttpContext.Current.Items["Connection"] = null ;
                    System.Web.HttpContext.Current.Items["Transaction"] = null;
                }
                else
                {
                    // The same teardown for the non-web path, using the static slots. Here the
                    // ambient transaction is rolled back before the connection is closed.
                    MQSConnection.sStaticTransactionsCount = 0;

                    sConnection = MQSConnection.sStaticConnection;
                    sTransaction = MQSConnection.sStaticTransaction;

                    if (sTransaction != null)
                    {
                        sTransaction.Rollback();
                        sTransaction.Dispose();
                    }

                    if (Transaction.Current != null)
                    {
                        Transaction.Current.Rollback();
                    }
                    
                    if (sConnection != null)
                    {
                        sConnection.Close();
                        sConnection.Dispose();
                    }

                    MQSConnection.sStaticConnection = null;
                    MQSConnection.sStaticTransaction = null;
                }

                sConnection = null;
                sTransaction = null;                
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSADONet.RollbackTransaction",ex,mStatus.uinfo);
            }
        }

        /// <summary>
        /// It is used to set the parameter datatype as CLOB in Oracle DB.
        /// </summary>
        /// <param name="param"></param>
        public override void SetClobDatatype(IDataParameter param)
        {
            try
            {
                // The cast requires an Oracle.DataAccess OracleParameter. Any other parameter type
                // lands in the catch with the status set to error 1.
                OracleParameter orclParam = (OracleParameter)param;
                orclParam.OracleDbType = OracleDbType.Clob;
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSADONet.SetClobDatatype",ex,mStatus.uinfo);
            }
        }

        /// <summary>
        /// It is used to set the parameter datatype as Reference Cursor in Oracle DB.
        /// </summary>
        /// <param name="param"></param>
        public override void SetRefCursorDatatype(IDataParameter param)
        {
            try
            {
                OracleParameter orclParam = (OracleParameter)param;
                // With the RefCursor type, the cursor a procedure returns can be read through the
                // data reader from ExecuteProcForRefCursor.
                orclParam.OracleDbType = OracleDbType.RefCursor;
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSADONet.SetRefCursorDatatype",ex,mStatus.uinfo);
            }
        }

        /// <summary>
        /// It is used to execute the stored procedure which returns reference cursor in Oracle DB.
        /// </summary>
        /// <returns></returns>
        public override IDataReader ExecuteProcForRefCursor()
        {
            // Callers set CommandText, the command type and their own parameters beforehand. This
            // method then appends three output parameters, p_Errcode, p_Errmesg and
            // p_RowsAffected, through which the procedure's error code, message and row count are
            // read back.
            IDataReader refCursor = null;

            try
            {
                mStatus.Init();
                // A null command means construction failed. The ObjectDisposedException is turned
                // into status error 1 by the general catch below.
                if (mCommand == null)
                    throw new ObjectDisposedException(GetType().FullName);

                IDataParameter parameter = null;

                // Set Default Output Parameters
                parameter = mCommand.CreateParameter();
                parameter.ParameterName = "p_Errcode";
                parameter.DbType = DbType.Int32;
                parameter.Value = DBNull.Value;
                parameter.Direction = ParameterDirection.Output;
                mCommand.Parameters.Add(parameter);

                parameter = mCommand.CreateParameter();
                parameter.ParameterName = "p_Errmesg";
                parameter.DbType = DbType.String;
                parameter.Value = DBNull.Value;
                parameter.Direction = ParameterDirection.Output;
                mCommand.Parameters.Add(parameter);
                ((IDbDataParameter)mCommand.Parameters["p_Errmesg"]).Size = 128;          

                parameter = mCommand.CreateParameter();
                parameter.ParameterName = "p_RowsAffected";
                parameter.DbType = DbType.Int32;
                parameter.Value = DBNull.Value;
                parameter.Direction = ParameterDirection.Output;
                mCommand.Parameters.Add(parameter);

                // Execute the command...
                refCursor	= mCommand.ExecuteReader();

                // Output values are read right after ExecuteReader, and DBNull becomes 0 or an
                // empty string. For example, a procedure that leaves p_Errcode unset yields
                // errcode 0, which is treated as success below.
                mStatus.errcode		= (((IDbDataParameter)mCommand.Parameters["p_Errcode"]).Value == DBNull.Value) ? 0 : ((int)(((IDbDataParameter)mCommand.Parameters["p_Errcode"]).Value));
                mStatus.errmesg		= (((IDbDataParameter)mCommand.Parameters["p_Errmesg"]).Value == DBNull.Value) ? string.Empty : ((IDbDataParameter)mCommand.Parameters["p_Errmesg"]).Value.ToString();
                mStatus.rowcount	= (((IDbDataParameter)mCommand.Parameters["p_RowsAffected"]).Value == DBNull.Value) ? 0 : ((int)(((IDbDataParameter)mCommand.Parameters["p_RowsAffected"]).Value));
            
                // The procedure name goes to the debug log only when user info is present and its
                // log level is above 1.
                if((mStatus.uinfo != null) && (mStatus.uinfo.loglevel > 1))
                {
                    MQSCOMMON.MQSLog.Debug("Procedure Name : " + mCommand.CommandText,mStatus.uinfo);
                }

                // A nonzero procedure error code is logged, with the procedure name attached only
                // at log level 0. The reader is still returned, so callers must check the status
                // as well as the result.
                if(mStatus.errcode != 0)
                {
                    if(mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                        MQSCOMMON.MQSLog.Write(mStatus,"Procedure Name : " + mCommand.CommandText);
                    else
                        MQSCOMMON.MQSLog.Write(mStatus);
                }
            }
            catch(OracleException orcl)
            {
                // Oracle errors keep the provider's error number as the code. rowcount is not
                // touched on this path.
                mStatus.errcode = orcl.Number;
                mStatus.errmesg = orcl.Message;
                MQSCOMMON.MQSLog.Write("MQSADONet.ExecuteProcForRefCursor",orcl,mStatus.uinfo);
                // Both failure paths return null, so callers must test the reader before using it.
                return null;
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSADONet.ExecuteProcForRefCursor",ex,mStatus.uinfo);
                return null;
            }

            return refCursor;
        }
        
        /// <summary>
        /// It is used to get the CLOB data.
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public override string GetClobData(IDataParameter param)
        {
            // Returns the text of a CLOB parameter. The result is an empty string for a null
            // parameter, a NULL fetched from the database or an empty LOB. Once the LOB has been
            // taken from the parameter, the finally block flushes and disposes it on every path.
            Oracle.DataAccess.Types.OracleClob oracleClob = null;

            try
            {
                if (param != null)
                {
                    OracleParameter parameter = (OracleParameter)param;
                    // NullFetched means the database returned NULL, so Value holds no usable
                    // OracleClob and the cast below is skipped.
                    if (parameter.Status == OracleParameterStatus.NullFetched)
                        return string.Empty;
 
                    oracleClob = (Oracle.DataAccess.Types.OracleClob)param.Value;
                    if (oracleClob.IsEmpty == false)
                    {
                        return (oracleClob.Value);
                    }
                    else
                        return string.Empty;
                }
                else
                    return string.Empty;
            }
            catch(Exception ex)
            {
                status.errcode = -1;
                status.errmesg = ex.Message;
                MQSCOMMON.MQSLog.Write("MQSADONet.GetClobData",ex,mStatus.uinfo);
                // A failure also returns an empty string, which looks the same as a NULL CLOB
                // unless the caller checks the error code.
                return string.Empty;
            }
            finally
            {
                if (oracleClob != null)
                {
                    oracleClob.Flush();
                    oracleClob.Dispose();
                    oracleClob = null;
                }
            }
        }

        /// <summary>
        /// It adds a set of parameters for Stored procedure or SQL stmt.
        /// </summary>
        /// <param name="parameters"></param>
        public override void AddParameters(IDataParameter[] parameters)
        {
            try
            {
                mStatus.Init();
                if (mCommand == null)
                    throw new ObjectDisposedException(GetType().FullName);

                // The collection is cleared first, so these parameters replace those from earlier
                // calls on the reused command. A null array ends in the catch with the collection
                // already empty.
                mCommand.Parameters.Clear();
                foreach (IDataParameter parameter in parameters)
                    mCommand.Parameters.Add(parameter);
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSADONet.AddParameters",ex,mStatus.uinfo);
            }
        }

        /// <summary>
        /// It adds a parameter for Stored procedure or SQL stmt.
        /// </summary>
        /// <param name="parameter"></param>
        public override void AddParameter(IDataParameter parameter)
        {
            try
            {
                mStatus.Init();
                if (mCommand == null)
                    throw new ObjectDisposedException(GetType().FullName);

                // This appends to whatever is already on the command. A later AddParameters call
                // would clear it, so single adds must come after any AddParameters.
                mCommand.Parameters.Add(parameter);
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSADONet.AddParameter",ex,mStatus.uinfo);
            }
        }

        /// <summary>
        /// It gets the SQL query text for the specified Query Id.
        /// </summary>
        /// <param name="queryid"></param>
        /// <returns></returns>
        public override string GetQueryText(int queryid)
        {
            try
            {
                // The query file is loaded once and cached in a static field on MQSConnection,
                // shared by every instance. Changes to the file are not seen while the cached
                // document lives.
                if (MQSConnection.mDoc == null)
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.Load(MQSCOMMON.ConfigManager.InstallPath + System.IO.Path.DirectorySeparatorChar + "SQL" + System.IO.Path.DirectorySeparatorChar + "Oracle-Queries.xml");
                    MQSConnection.mDoc = doc;
                }

                // Queries are found by element name Q-<id>. For example, id 42 reads the Text
                // attribute of the first Q-42 element. A missing id leaves a null element, which
                // ends in the catch and returns null.
                string sqlText = ((System.Xml.XmlElement)(MQSConnection.mDoc.GetElementsByTagName("Q-" + queryid.ToString())[0])).GetAttribute("Text");
                return sqlText;
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSADONet.GetQueryText",ex,mStatus.uinfo);
                return null;
            }
        }

        /// <summary>
        /// Returns the parameter prefix for Oracle.
        /// </summary>
        public override string ParamPrefix
        {
            // The colon is Oracle's marker for named bind variables, so SQL text built with this
            // prefix refers to parameters as :name.
            get {return ":";}
        }
    }
}
