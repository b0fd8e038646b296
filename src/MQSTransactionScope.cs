/*
 * Offers the same database wrapper as MQSADONet, but coordinates transactions through
 * System.Transactions instead of a shared connection. BeginTransaction creates a
 * CommittableTransaction, sets it as Transaction.Current and enlists this instance's connection.
 * Nesting uses the same counter, kept in the request's Items or in a static field of
 * MQSConnection: Begin raises it and Commit lowers it, and the ambient transaction is committed
 * and cleared only when AreAllTransactionsCompleted reports true. Rollback undoes the ambient
 * transaction at any depth. Connections, parameters and LOBs here use the System.Data.OracleClient
 * types, so parameters passed in must come from that provider.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.Transactions;

namespace MQSDatabase
{
    /// <summary>
    /// Summary description for MQSTransactionScope.
    /// </summary>
    /// 
    internal class MQSTransactionScope : MQSConnection
    {
        /// <summary>
        ///  Constructor. It instantiates the connection, status & resets the transaction in case of an open transaction.
        /// </summary>
        /// 
        public MQSTransactionScope()
        {
            // Unlike MQSADONet, this constructor always opens its own connection. Work is tied
            // together by the ambient transaction that each connection enlists in.
            try
            {
                // Reset any status from an previous operation and use the connection from the pool.

                mStatus = new MQSCOMMON.StatusInfo();
                mConnection  = new OracleConnection();
                mConnection.ConnectionString = MQSCOMMON.ConfigManager.AppConnectionString;
                mConnection.Open();

                mCommand = mConnection.CreateCommand();
                mDataAdapter = new OracleDataAdapter((OracleCommand)mCommand);
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;  
                MQSCOMMON.MQSLog.Write("MQSTransactionScope",ex,mStatus.uinfo);
            }
        }

        /// <summary>
        /// It is used to begin the transaction.
        /// </summary>
        public override void BeginTransaction()
        {
            try
            {
                // Please note that any existing ADO.NET transaction will be ignored, resulting in
                // a nested transaction.

                if (AreAllTransactionsCompleted())
                {
                    // The existing connection stays in mConnection and is enlisted. Setting
                    // Transaction.Current makes the transaction ambient for the calling thread, so
                    // later work on that thread sees it.
                    if (mConnection != null)
                    {
                        CommittableTransaction trans = new CommittableTransaction();
                        Transaction.Current = trans;
                        DbConnection dconn = mConnection as DbConnection;
                        // OracleConnection derives from DbConnection, so the cast succeeds and
                        // EnlistTransaction binds the connection's work to the new transaction.
                        dconn.EnlistTransaction(trans); 
                    }
                    else
                    {
                        // The connection that this object was holding would have been closed by some outside procedure.
                        mConnection  = new OracleConnection();
                        // When this instance no longer holds a connection, a new one is opened and
                        // enlisted in the same way.
                        mConnection.ConnectionString = MQSCOMMON.ConfigManager.AppConnectionString;
                        mConnection.Open();

                        CommittableTransaction trans = new CommittableTransaction();
                        Transaction.Current = trans;
                        DbConnection dconn = mConnection as DbConnection;
                        dconn.EnlistTransaction(trans); 
                    }
                }

                // Increment transaction count.
                if (System.Web.HttpContext.Current != null)
                {
                    // The count is stored as an object and read back with Convert.ToInt16. For
                    // example, 1 becomes 2 on a nested call, and a missing entry starts at 1.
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
                MQSCOMMON.MQSLog.Write("MQSTransactionScope.BeginTransaction",ex,mStatus.uinfo);
            }
        }

        /// <summary>
        /// It is used to commit the transaction.
        /// </summary>
        public override void CommitTransaction()
        {
            try
            {
                // The counter is lowered before the completion check, so inner commits only reduce
                // the depth and leave the transaction open.
                if(System.Web.HttpContext.Current == null)
                    MQSConnection.sStaticTransactionsCount--;
                else
                {
                    if(System.Web.HttpContext.Current.Items["TransactionsCount"] != null)
                        System.Web.HttpContext.Current.Items["TransactionsCount"] = (Convert.ToInt16(System.Web.HttpContext.Current.Items["TransactionsCount"]) - 1);
                }  

                // Please note that any existing ADO.NET transaction will be ignored, resulting in
                // a nested transaction.
                if (AreAllTransactionsCompleted())
                {
                    // Only a CommittableTransaction is committed here. If Transaction.Current is
                    // of another kind or null, nothing is committed and the counters keep their
                    // lowered values.
                    CommittableTransaction trans = Transaction.Current as CommittableTransaction;
                    if (trans != null)
                    {
                        if (System.Web.HttpContext.Current == null)
                            MQSConnection.sStaticTransactionsCount = 0;
                        else
                            System.Web.HttpContext.Current.Items["TransactionsCount"] = null;

                        sTransactionsCount = 0;
                        // Transaction.Current is cleared after the commit, so later work on this
                        // thread is not enlisted in the finished transaction.
                        trans.Commit();
                        Transaction.Current = null;
                        trans.Dispose();
                    }
                }
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSTransactionScope.CommitTransaction",ex,mStatus.uinfo);
            }
        }
        /// <summary>
        /// It is used to rollback the transaction.
        /// </summary>
        public override void RollbackTransaction()
        {
            try
            {
                // Rollback ignores depth: a rollback from any level undoes the whole ambient
                // transaction and zeroes the counters. With no CommittableTransaction present,
                // nothing happens.
                CommittableTransaction trans = Transaction.Current as CommittableTransaction;

                if (trans != null)
                {
                    trans.Rollback();
                    Transaction.Current = null;
                    trans.Dispose();
                    if (System.Web.HttpContext.Current == null)
                        MQSConnection.sStaticTransactionsCount = 0;
                    else
                        System.Web.HttpContext.Current.Items["TransactionsCount"] = null;
                    sTransactionsCount = 0;
                }
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSTransactionScope.RollbackTransaction",ex,mStatus.uinfo);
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
                OracleParameter orclParam = (OracleParameter)param;
                // The cast requires a System.Data.OracleClient parameter. Any other type lands in
                // the catch with the status set to error 1.
                orclParam.OracleType = OracleType.Clob;
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSTransactionScope.SetClobDatatype",ex,mStatus.uinfo);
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
                // With the Cursor type, the procedure's cursor output can be read through the
                // reader returned by ExecuteProcForRefCursor.
                orclParam.OracleType = OracleType.Cursor;
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSTransactionScope.SetRefCursorDatatype",ex,mStatus.uinfo);
            }
        }

        /// <summary>
        /// It is used to execute the stored procedure which returns reference cursor in Oracle DB.
        /// </summary>
        /// <returns></returns>
        public override IDataReader ExecuteProcForRefCursor()
        {
            // This follows the same protocol as MQSADONet: the three status output parameters are
            // appended to the caller's parameters, and their values are copied into mStatus after
            // execution.
            IDataReader refCursor = null;

            try
            {
                mStatus.Init();
                // A null command means construction failed. The exception becomes status error 1
                // in the general catch.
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

                // DBNull output values become 0 or an empty string, so an unset p_Errcode counts
                // as success.
                mStatus.errcode		= (((IDbDataParameter)mCommand.Parameters["p_Errcode"]).Value == DBNull.Value) ? 0 : ((int)(((IDbDataParameter)mCommand.Parameters["p_Errcode"]).Value));
                mStatus.errmesg		= (((IDbDataParameter)mCommand.Parameters["p_Errmesg"]).Value == DBNull.Value) ? string.Empty : ((IDbDataParameter)mCommand.Parameters["p_Errmesg"]).Value.ToString();
                mStatus.rowcount	= (((IDbDataParameter)mCommand.Parameters["p_RowsAffected"]).Value == DBNull.Value) ? 0 : ((int)(((IDbDataParameter)mCommand.Parameters["p_RowsAffected"]).Value));
            
                if((mStatus.uinfo != null) && (mStatus.uinfo.loglevel > 1))
                {
                    MQSCOMMON.MQSLog.Debug("Procedure Name : " + mCommand.CommandText,mStatus.uinfo);
                }

                // A nonzero procedure error code is logged, but the reader is still returned, so
                // callers must check the status too.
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
                // OracleException.Code carries this provider's error number. This path returns
                // null without writing to the log.
                mStatus.errcode = orcl.Code;
                mStatus.errmesg = orcl.Message;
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
            // Reads the CLOB text through OracleLob with no null or status check. A null
            // parameter, a non-LOB value or a provider error throws straight to the caller, unlike
            // the other methods.
            return((string)((OracleLob)param.Value).Value);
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

                // Clearing first means these parameters replace any left from an earlier call. A
                // null array ends in the catch after the collection is already empty.
                mCommand.Parameters.Clear();
                foreach (IDataParameter parameter in parameters)
                    mCommand.Parameters.Add(parameter);
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSTransactionScope.AddParameters",ex,mStatus.uinfo);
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

                // This appends to the current collection, so single adds must follow any
                // AddParameters call, which would clear them.
                mCommand.Parameters.Add(parameter);
            }
            catch(Exception ex) 
            {
                mStatus.errcode	 = 1;
                mStatus.errmesg = ex.Message;
                mStatus.rowcount = -1;                
                MQSCOMMON.MQSLog.Write("MQSTransactionScope.AddParameter",ex,mStatus.uinfo);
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
                // The query document is loaded once into a static field on MQSConnection and
                // reused by all instances of both classes.
                if(MQSConnection.mDoc == null)
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.Load(MQSCOMMON.ConfigManager.InstallPath + System.IO.Path.DirectorySeparatorChar + "SQL" + System.IO.Path.DirectorySeparatorChar + "Oracle-Queries.xml");
                    MQSConnection.mDoc = doc;
                }

                // The lookup reads the Text attribute of the first element named Q-<id>; for
                // example, id 7 reads Q-7. A missing id ends in the catch and returns null.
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
            // The colon is Oracle's marker for named bind variables, such as :name in SQL text.
            get {return ":";}
        }
    }
}
