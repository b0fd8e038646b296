using System;
using System.Data;
using System.Xml;
using System.Web;
using System.EnterpriseServices;
using System.Data.OleDb;
using Oracle.DataAccess.Client;
using Oracle.DataAccess.Types;
using MQSCOMMON;
namespace MQSDatabase
{
	/// <summary>
	/// Is to handle the .Net friendly Oracle Connectivity. Uses ODP.Net component for connectivity.
	/// </summary>
	class MQSEnterpriseService : MQSConnection
	{
		/// <summary>
		/// Opens the connection at once. mStatus is created first so the catch can record into it.
		/// If opening fails, mCommand is never set, so later calls report ObjectDisposedException
		/// through their own catch.
		/// </summary>
		public MQSEnterpriseService() //constructor
		{
		    try
		    {
				mStatus				= new StatusInfo();
				mConnection			= new OracleConnection();
				mConnection.ConnectionString = ConfigManager.AppConnectionString;
				mConnection.Open();
				mCommand			= mConnection.CreateCommand();
				mDataAdapter		= new OracleDataAdapter((OracleCommand)mCommand);
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSADONet.MQSEnterpriseService",exp,mStatus.uinfo);
		    }
		}
		/// <summary>
		/// Nothing is started here. Commit and rollback only cast a vote on the surrounding COM+
		/// transaction through ContextUtil.
		/// </summary>
		public override void BeginTransaction() //To Begin transaction
		{
			//In .NET we have to by default autocommit occurs. so commit automatically done 
		}

		public override void CommitTransaction() //To Commit transaction
		{
		    try
		    {
				// SetComplete votes to commit the enclosing COM+ transaction. Outside a COM+
				// context it throws, which ends up in the catch.
				ContextUtil.SetComplete();
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSEnterpriseService.CommitTransaction",exp,mStatus.uinfo);
		    }
		}

		public override void RollbackTransaction() //To Rollback transaction
		{
		    try
		    {
				ContextUtil.SetAbort();
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSEnterpriseService.RollbackTransaction",exp,mStatus.uinfo);
		    }
		}

		/// <summary>
		/// To Set Parameter for Clob datatype
		/// </summary>
		/// <param name="param">
		/// Parameter type is a IDataParameter.
		/// Should be an instance of OracleParameter.OracleDbType = OracleDbType.Clob
		/// </param>
		public override void SetClobDatatype(IDataParameter param)
		{
		    try
		    {
				((OracleParameter)param).OracleDbType = OracleDbType.Clob;
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSEnterpriseService.SetClobDatatype",exp,mStatus.uinfo);
		    }
		}
		/// <summary>
		/// To Set Parameter for RefCursor datatype
		/// </summary>
		/// <param name="param">
		/// Parameter type is a IDataParameter.
		/// Should be an instance of OracleParameter.OracleDbType = OracleDbType.RefCursor
		/// </param>
		public override void SetRefCursorDatatype(IDataParameter param)
		{
		    try
		    {
				((OracleParameter)param).OracleDbType = OracleDbType.RefCursor;
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSEnterpriseService.SetRefCursorDatatype",exp,mStatus.uinfo);
		    }
		}

		/// <summary>
		/// To execute a procedure that will return a IDataReader object
		/// </summary>
		public override IDataReader ExecuteProcForRefCursor()
		{
		    //declare a variable of IDataReader
		    IDataReader reader = null;
		    try
		    {
		        mStatus.Init();
				if(mCommand==null)
					throw new ObjectDisposedException(this.GetType().FullName);
				IDataParameter parameter;			
				// The output parameters are added after the caller's, so the procedure must
				// declare p_Errcode, p_Errmesg and p_RowsAffected. They stay on the command, so
				// call AddParameters before reusing it.
				parameter			= mCommand.CreateParameter();
				parameter.ParameterName = "p_Errcode";
				parameter.DbType	= DbType.Int32;
				parameter.Value		= DBNull.Value;
				parameter.Direction	= ParameterDirection.Output;
				mCommand.Parameters.Add(parameter);

				parameter			= mCommand.CreateParameter();
				parameter.ParameterName = "p_Errmesg";
				parameter.DbType	= DbType.String;
				parameter.Value		= DBNull.Value;
				parameter.Direction	= ParameterDirection.Output;
				// An output string needs a size. 128 is the room given for the returned message.
				mCommand.Parameters.Add(parameter);
				((IDbDataParameter)mCommand.Parameters["p_Errmesg"]).Size = 128;

				parameter			= mCommand.CreateParameter();
				parameter.ParameterName = "p_RowsAffected";
				parameter.DbType	= DbType.Int32;
				parameter.Value		= DBNull.Value;
				parameter.Direction	= ParameterDirection.Output;
				mCommand.Parameters.Add(parameter);
				
				//Execute the procedure to retrive the REF Cursor
				reader = mCommand.ExecuteReader();
				// The outputs are read while the reader is still open. DBNull becomes 0 or an
				// empty string.
				mStatus.errcode	= ((IDbDataParameter)mCommand.Parameters["p_Errcode"]).Value==DBNull.Value?0:(int)((IDbDataParameter)mCommand.Parameters["p_Errcode"]).Value;
				mStatus.errmesg	= ((IDbDataParameter)mCommand.Parameters["p_Errmesg"]).Value==DBNull.Value?string.Empty : ((IDbDataParameter)mCommand.Parameters["p_Errmesg"]).Value.ToString();
				mStatus.rowcount= ((IDbDataParameter)mCommand.Parameters["p_RowsAffected"]).Value==DBNull.Value?0 : (int)((IDbDataParameter)mCommand.Parameters["p_RowsAffected"]).Value ;
				if (mStatus.uinfo!=null && mStatus.uinfo.loglevel > 1)
				{
					MQSLog.Debug("Procedure Name : " + mCommand.CommandText,mStatus.uinfo);
				}
				if (mStatus.errcode!=0)
				{
				    // At loglevel 0 the procedure name is logged with the error; otherwise only
				    // the status is written.
				    if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
				    	MQSLog.Write(mStatus,"Procedure Name : " + mCommand.CommandText);
				    else
					    MQSLog.Write(mStatus);
				}			
		    }
		    catch(OracleException oexp)
		    {
				// Oracle errors return null with the ORA number and are not logged. Only other
				// exceptions set rowcount to -1.
				mStatus.errcode		= oexp.Number;
				mStatus.errmesg		= oexp.Message;
				return null;
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSADONet.ExecuteProcForRefCursor",exp,mStatus.uinfo);
				return null;
		    }
			return reader;
		}

		/// <summary>
		/// To get the parameter that contains a Clob type as a result.
		/// </summary>
		/// <param name="param">
		/// Parameter should have the OracleDbType = OracleDbType.Clob
		/// </param>
		/// <returns></returns>
		public override string GetClobData(IDataParameter param)
		{
			// There is no catch here, so a value that is not an OracleClob, including DBNull,
			// throws to the caller.
			return ((OracleClob)param.Value).Value;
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
				mStatus.Init();
				if(mCommand==null)
					throw new ObjectDisposedException(this.GetType().FullName);
				//clear the IDbCommand object
				mCommand.Parameters.Clear();
				// Replaces every earlier parameter, including outputs left by
				// ExecuteProcForRefCursor.
				foreach(IDataParameter parameter in parameters)
					mCommand.Parameters.Add(parameter);
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSEnterpriseService.AddParameters",exp,mStatus.uinfo);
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
				mCommand.Parameters.Add(parameter);
		    }
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSEnterpriseService.AddParameter",exp,mStatus.uinfo);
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
	    		// The query file is loaded on first use and kept in mDoc for later lookups.
	    		if (mDoc == null)
	    		{
					XmlDocument doc = new XmlDocument();
		    		doc.Load(ConfigManager.InstallPath + System.IO.Path.DirectorySeparatorChar + "SQL" + System.IO.Path.DirectorySeparatorChar + "Oracle-Queries.xml");
					mDoc = doc;
	    		}
				// Reads the Text attribute of the first element named Q-<id>; queryid 42 looks for
				// "Q-42". A missing element throws and returns null, while a missing attribute
				// gives an empty string.
				string query = ((XmlElement)mDoc.GetElementsByTagName("Q-" + queryid.ToString())[0]).GetAttribute("Text");
				return query;
			}
		    catch (Exception exp)
		    {
				mStatus.errcode		= 1;
				mStatus.errmesg		= exp.Message;
				mStatus.rowcount	= -1;
				MQSLog.Write("MQSADONet.GetQueryText",exp,mStatus.uinfo);
				return null;
		    }
		}

		/// <summary>
		/// Is a prefix that should be put in the front of the parameter in the SQL
		/// </summary>
		public override string ParamPrefix
		{
			get{ return ":";}
		}
	}
}
