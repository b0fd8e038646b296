/*
 * Runs Oracle commands through System.Data.OracleClient and lets several instances share one
 * connection and transaction. A new instance opens its own connection unless a shared transaction
 * is pending; if one is, it joins it. BeginTransaction, CommitTransaction and RollbackTransaction
 * keep the shared connection, transaction and a nesting count in HttpContext.Current.Items during
 * a web request, or in static fields otherwise. Failures are not thrown to callers: they set
 * mStatus (errcode 1, rowcount -1 for most errors) and are logged.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using System.Web;
using Microsoft.Win32.SafeHandles ;
using System.Data.OleDb;
using System.Data.OracleClient;
using MQSCOMMON;
namespace MQSDatabase
{
	/// <summary>
	/// This class is to Manage Oracle using OracleClient Component
	/// </summary>
	class MQSORACLIENT : MQSConnection
	{
		/// <summary>
		/// Default Constructor
		/// To create a Object and Connect the database
		/// </summary>
		public MQSORACLIENT()
		{
		    try
		    {
				mStatus = new StatusInfo();
	            // With no pending shared transaction the instance owns a private connection.
	            // Otherwise it takes the shared connection and transaction saved by
	            // BeginTransaction, so its commands run inside that transaction.
	            if (AreAllTransactionsCompleted())
	            {
	            	mConnection		= new OracleConnection();
					mConnection.ConnectionString = ConfigManager.AppConnectionString;
					mConnection.Open();
					mCommand		= mConnection.CreateCommand();
					mDataAdapter 	= new OracleDataAdapter((OracleCommand)mCommand);
	            }
	            else
	            {
					// The shared connection lives in HttpContext.Current.Items during a request
					// and in the static fields outside one. The same test picks the transaction on
					// the next lines.
					if (HttpContext.Current == null)
					{
						sConnection = sStaticConnection;
					}
					else
					{
						sConnection = (IDbConnection)HttpContext.Current.Items["Connection"];
					}
					mCommand = sConnection.CreateCommand();
					mCommand.Transaction = HttpContext.Current == null ? sStaticTransaction : (IDbTransaction)HttpContext.Current.Items["Transaction"];
					mDataAdapter = new OracleDataAdapter((OracleCommand)mCommand);
	            }
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSORACLIENT",exp.Message,mStatus.uinfo);
		    }
		}

		/// <summary>
		/// Overload Constructor will be used to connect to a Secure Database Server
		/// </summary>
		/// <param name="p_SecuredConnection">
		/// To hold Connection String
		/// </param>
		public MQSORACLIENT(string p_SecuredConnection)
		{
		    try
		    {
				// Uses ConfigManager.AppSecureConnectionString. It always opens its own
				// connection, whatever the state of any shared transaction.
				mStatus = new StatusInfo();
				mConnection		= new OracleConnection();
				mConnection.ConnectionString = ConfigManager.AppSecureConnectionString;
				mConnection.Open();
				mCommand		= mConnection.CreateCommand();
				mDataAdapter 	= new OracleDataAdapter((OracleCommand)mCommand);
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSORACLIENT",exp.Message,mStatus.uinfo);
		    }
		}

		public override void BeginTransaction() //To Begin transaction
		{
		    try
		    {
	            if (AreAllTransactionsCompleted())
	            {
	                // Moves the instance's private connection into the shared slot and clears
	                // mConnection, so the connection now belongs to the shared transaction.
	                // CommitTransaction or RollbackTransaction closes it.
	                if (mConnection != null)
	                {
						sConnection = mConnection;
						mConnection = null;
						sTransaction = sConnection.BeginTransaction();
						mCommand		= sConnection.CreateCommand();
						mCommand.Transaction = sTransaction;
						mDataAdapter 	= new OracleDataAdapter((OracleCommand)mCommand);
	                }
	                else
	                {
						sConnection = new OracleConnection();
						sConnection.ConnectionString = ConfigManager.AppConnectionString;
						sConnection.Open();
						sTransaction = sConnection.BeginTransaction();
						mCommand = sConnection.CreateCommand();
						mCommand.Transaction = sTransaction;
						mDataAdapter 	= new OracleDataAdapter((OracleCommand)mCommand);
	                }
					// Publishes the connection and transaction where later constructors and the
					// commit and rollback code look for them.
					if (HttpContext.Current == null)
					{
						sStaticConnection = sConnection;
						sStaticTransaction = sTransaction;
					}
					else
					{
						HttpContext.Current.Items["Connection"] = sConnection;
						HttpContext.Current.Items["Transaction"] = sTransaction;
					}
	            }
	            // The count goes up on every call, also when an outer transaction already exists,
	            // so nested Begin calls share one database transaction. Example: two nested Begin
	            // calls in one request leave TransactionsCount at 2.
	            if (HttpContext.Current != null)
	            {
		            if (HttpContext.Current.Items["TransactionsCount"] != null)
		            {
						HttpContext.Current.Items["TransactionsCount"] = Convert.ToInt16(HttpContext.Current.Items["TransactionsCount"]) + 1;
		            }
		            else
		            {
						HttpContext.Current.Items["TransactionsCount"] = 1;
		            }
	            }
	            else
	            {
	            	sStaticTransactionsCount++;
	            }
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSORACLIENT.BeginTransaction",exp.Message,mStatus.uinfo);
		    }
		}

		public override void CommitTransaction() //To Commit transaction
		{
		    try
		    {
		        // Decrements the nesting count first. With a count of 2 the first Commit leaves 1
		        // and the second leaves 0. The database commit below runs only when
		        // AreAllTransactionsCompleted then reports true.
		        if (HttpContext.Current != null)
		        {
					if (HttpContext.Current.Items["TransactionsCount"] != null)
					{
						HttpContext.Current.Items["TransactionsCount"] = Convert.ToInt16(HttpContext.Current.Items["TransactionsCount"]) - 1;
					}
		        }
		        else
		        {
					sStaticTransactionsCount--;
		        }
		        if (AreAllTransactionsCompleted())
		        {
			        // Commits and closes the shared connection. It then clears the request items
			        // or static fields so the next BeginTransaction starts a fresh one.
			        if (HttpContext.Current != null)
			        {
						HttpContext.Current.Items["TransactionsCount"] = null;
						sConnection =(IDbConnection)HttpContext.Current.Items["Connection"];
						sTransaction = (IDbTransaction)HttpContext.Current.Items["Transaction"];
						sTransaction.Commit();
						sTransaction.Dispose();
						sConnection.Close();
						sConnection.Dispose();
						HttpContext.Current.Items["Connection"] = null;
						HttpContext.Current.Items["Transaction"] = null;
			        }
			        else
			        {
			        	sStaticTransactionsCount = 0;
			        	
						sConnection = sStaticConnection;
						sTransaction = sStaticTransaction;
						sTransaction.Commit();
						sTransaction.Dispose();
						sConnection.Close();
						sConnection.Dispose();
						sStaticConnection = null;
						sStaticTransaction = null;
			        }
					// Also clears the instance fields, so this object keeps no reference to the
					// closed connection.
					sConnection = null;
					sTransaction = null;
		        }
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSORACLIENT.CommitTransaction",exp.Message,mStatus.uinfo);
		    }
		}

		public override void RollbackTransaction() //To Rollback transaction
		{
		    try
		    {
		        // Rollback ignores the nesting count. It discards the whole shared transaction at
		        // once and resets the count, whatever the depth of the call.
		        if (HttpContext.Current != null)
		        {
					HttpContext.Current.Items["TransactionsCount"] = null;
					sConnection = (IDbConnection)HttpContext.Current.Items["Connection"];
					sTransaction = (IDbTransaction)HttpContext.Current.Items["Transaction"];
					// In a web request the stored transaction or connection may be missing, and
					// then that step is skipped. The static branch below has no such checks.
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
					HttpContext.Current.Items["Connection"] = null;
					HttpContext.Current.Items["Transaction"] = null;
		        }
		        else
		        {
		        	sStaticTransactionsCount = 0;
					sConnection = sStaticConnection;
					sTransaction = sStaticTransaction;
					sTransaction.Rollback();
					sTransaction.Dispose();
					sConnection.Close();
					sConnection.Dispose();
					sStaticConnection = null;
					sStaticTransaction = null;
		        }
				sConnection = null;
				sTransaction = null;
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSORACLIENT.RollbackTransaction",exp.Message,mStatus.uinfo);
		    }
		}

		/// <summary>
		/// To Set Parameter for Clob datatype
		/// </summary>
		/// <param name="param">
		/// Parameter type is a IDataParameter.
		/// Should be an instance of OracleParameter.OracleType = OracleType.Clob
		/// </param>
		public override void SetClobDatatype(IDataParameter param)
		{
		    // The cast needs a System.Data.OracleClient OracleParameter. Any other parameter type
		    // ends up in the catch block and is recorded in mStatus.
		    try
		    {
				((OracleParameter)param).OracleType = OracleType.Clob;
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSORACLIENT.SetClobDatatype",exp.Message,mStatus.uinfo);
		    }
		}
		/// <summary>
		/// To Set Parameter for RefCursor datatype
		/// </summary>
		/// <param name="param">
		/// Parameter type is a IDataParameter.
		/// Should be an instance of OracleParameter.OracleType = OracleType.Cursor
		/// </param>
		public override void SetRefCursorDatatype(IDataParameter param)
		{
		    try
		    {
				((OracleParameter)param).OracleType = OracleType.Cursor;
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSORACLIENT.SetRefCursorDatatype",exp.Message,mStatus.uinfo);
		    }
		}

		/// <summary>
		/// To execute a procedure that will return a IDataReader object
		/// </summary>
		public override IDataReader ExecuteProcForRefCursor()
		{
			IDataReader reader = null;
		    try
		    {
		        mStatus.Init();
				if(mCommand==null)
					throw new ObjectDisposedException(this.GetType().FullName);
				// Adds three output parameters after any the caller already added. The stored
				// procedure named in CommandText must declare p_Errcode, p_Errmesg and
				// p_RowsAffected.
				IDbDataParameter[] parameter = new IDbDataParameter[3];
				IDbDataParameter param;			
				param			= mCommand.CreateParameter();
				param.ParameterName = "p_Errcode";
				param.DbType	= DbType.Int32;
				param.Direction	= ParameterDirection.Output;
				parameter[0]	= param;

				param			= mCommand.CreateParameter();
				param.ParameterName = "p_Errmesg";
				param.DbType	= DbType.String;
				// An error message is held to 128 characters by this size.
				param.Size		= 128;
				param.Direction	= ParameterDirection.Output;
				parameter[1]	= param;

				param			= mCommand.CreateParameter();
				param.ParameterName = "p_RowsAffected";
				param.DbType	= DbType.Int32;
				param.Direction	= ParameterDirection.Output;
				parameter[2]	= param;
				mCommand.Parameters.Add(parameter[0]);
				mCommand.Parameters.Add(parameter[1]);
				mCommand.Parameters.Add(parameter[2]);
				// ExecuteNonQuery runs the procedure. The result set comes back as the value of
				// the cursor output parameter, not from ExecuteReader.
				mCommand.CommandType = CommandType.StoredProcedure;
				mCommand.ExecuteNonQuery();
				// Returns the first parameter of type Cursor. If the caller set up none with
				// SetRefCursorDatatype, reader stays null.
				foreach(IDataParameter datap in mCommand.Parameters)
				{
					if(((OracleParameter)datap).OracleType == OracleType.Cursor)
					{
						reader = (IDataReader)datap.Value;
						break;
					}
				}
				// A DBNull output counts as success: errcode 0, an empty message and a rowcount of
				// 0.
				mStatus.errcode	= parameter[0].Value==DBNull.Value?0:Convert.ToInt32(parameter[0].Value);
				mStatus.errmesg	= parameter[1].Value==DBNull.Value?string.Empty : parameter[1].Value.ToString();
				mStatus.rowcount= parameter[2].Value==DBNull.Value?0 : Convert.ToInt32(parameter[2].Value);
				// A loglevel above 1 logs every procedure name. A failure is logged with the
				// procedure name only at loglevel 0.
				if (mStatus.uinfo!=null && mStatus.uinfo.loglevel > 1)
				{
					MQSLog.Debug("Procedure Name : " + mCommand.CommandText,mStatus.uinfo);
				}
				if (mStatus.errcode!=0)
				{
				    if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
				    	MQSLog.Write(mStatus,"Procedure Name : " + mCommand.CommandText);
				    else
					    MQSLog.Write(mStatus);
				}			
		    }
		    catch(OracleException oexp)
		    {
				// Oracle errors keep the Oracle error code and are not logged here. Callers get
				// null and must check mStatus.errcode.
				mStatus.errcode		= oexp.Code;
				mStatus.errmesg		= oexp.Message;
				return null;
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSORACLIENT.ExecuteProcForRefCursor",exp,mStatus.uinfo);
				return null;
		    }
			return reader;
		}

		/// <summary>
		/// To get the parameter that contains a Clob type as a result.
		/// </summary>
		/// <param name="param">
		/// Parameter should have the OracleType = OracleType.Clob
		/// </param>
		/// <returns></returns>
		public override string GetClobData(IDataParameter param)
		{
			// Relies on the provider's string form of the CLOB output value.
			return param.Value.ToString();
		}
		
		/// <summary>
		/// To add a parameter as a IDbParameter object collection
		/// </summary>
		/// <param name="parameters">
		/// Parameter is of type IDbParameter
		/// </param>
		public override void AddParameters(IDataParameter[] parameters)
		{
		    try
		    {
				// Clears the command's parameters before adding the new ones. Call this before
				// AddParameter, which only appends.
				mStatus.Init();
				if(mCommand==null)
					throw new ObjectDisposedException(this.GetType().FullName);
				//clear the IDbCommand object
				mCommand.Parameters.Clear();
				foreach(IDataParameter parameter in parameters)
					mCommand.Parameters.Add(parameter);
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSORACLIENT.AddParameters",exp.Message,mStatus.uinfo);
		    }
		}
		/// <summary>
		/// To add a parameter as a IDbParameter object
		/// </summary>
		/// <param name="parameter">
		/// Parameter is of type IDbParameter
		/// </param>
		public override void AddParameter(IDataParameter parameter)
		{
		    try
		    {
				mStatus.Init();
				if(mCommand==null)
					throw new ObjectDisposedException(this.GetType().FullName);
				// Appends without clearing, so parameters from an earlier call stay on the shared
				// command.
				mCommand.Parameters.Add(parameter);
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSORACLIENT.AddParameter",exp.Message,mStatus.uinfo);
		    }
		}
		/// <summary>
		/// To Get the SQL Text from the SQL XML file for the given Query ID
		/// </summary>
		/// <param name="queryid">
		/// queryid is an integer value.
		/// </param>
		/// <returns>
		/// Query Text will be returned as a string
		/// </returns>
		public override string GetQueryText(int queryid)
		{
		    try
		    {
			    string query;
	    		// The query file is read once and cached in mDoc for later lookups.
	    		if (mDoc == null)
	    		{
					XmlDocument doc = new XmlDocument();
		    		doc.Load(ConfigManager.InstallPath + Path.DirectorySeparatorChar + "SQL" + Path.DirectorySeparatorChar + "Oracle-Queries.xml");
					mDoc = doc;
	    		}
				// Looks up the element named "Q-" plus the id, so queryid 42 reads the Text
				// attribute of element Q-42. An unknown id has no element and throws, so the catch
				// block returns null.
				query = ((XmlElement)mDoc.GetElementsByTagName("Q-" + queryid.ToString())[0]).GetAttribute("Text");
				return query;
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSORACLIENT.GetQueryText",exp.Message,mStatus.uinfo);
				return null;
		    }
		}

		/// <summary>
		/// Is a prefix that should be put in the front of the parameter in the SQL
		/// </summary>
		public override string ParamPrefix
		{
			// Oracle bind variables are written with a colon, as in :p_id.
			get{ return ":";}
		}
	}
}
