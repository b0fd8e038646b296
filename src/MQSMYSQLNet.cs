namespace MQSDatabase
{
using System;
using System.Web;
using System.IO;
using System.Xml;
using System.Data;
using MQSCOMMON;


	/// <summary>
	/// MQSMYSQLNet supports MySQL database access through the MySQL .NET provider
	/// </summary>
	internal class MQSMYSQLNet: MQSConnection
	{

		/// <summary>
		/// Creates a connection to the Database and a configures a command object.
		/// Constructor uses the Connection string set in the Web.Config File. 
		/// <example>
		/// MQSMYSQLNet DB	= new MQSMYSQLNet();
		/// </example>
		/// </summary>
		public MQSMYSQLNet()
		{
			/* 
			   Let me know any of the following items 
			   to perform any action

			   1. Please Do Not Change the following Default error handling processes
			      as it is prepared using the agreed standards so a overall handling of 
			      the project is consistent.

				  2. Please Do Not remove the EventLog remove on the Catch Sections.
				  If not required it, then comment the Log.Write(ex) [by inserting 
				  double slashes on both sides of the line ]instead of remove  

				  3. Do Not include any cs file which is other than the DB Layer like
				  UI to avoid High dependence on cs files. 
			*/

			try
			{
				mStatus				= new StatusInfo();

				// Outside a transaction, each instance opens and owns its own connection. While a
				// transaction is open, it joins the shared one. That comes from the request's
				// Items or, with no HttpContext, from the static slot shared by the whole process.
				if(AreAllTransactionsCompleted())
				{
					mConnection		= new MySql.Data.MySqlClient.MySqlConnection();
					mConnection.ConnectionString = ConfigManager.AppConnectionString;
					// Every connection opened in this class gets the same suffix, so private and
					// shared connections behave alike.
					mConnection.ConnectionString += ";Respect Binary Flags=false";
					mConnection.Open();
					mCommand						= mConnection.CreateCommand();
					// 0 means no time limit, so a long procedure waits indefinitely.
					mCommand.CommandTimeout = 0;
					mDataAdapter					= new MySql.Data.MySqlClient.MySqlDataAdapter((MySql.Data.MySqlClient.MySqlCommand)mCommand);
				}
				else
				{
					if(HttpContext.Current	== null)
					{
						sConnection				= sStaticConnection;
					}
					else
					{
						sConnection				= (IDbConnection)HttpContext.Current.Items["Connection"]; 
					}
					mCommand						= sConnection.CreateCommand();
					mCommand.CommandTimeout = 0;
					mDataAdapter					= new MySql.Data.MySqlClient.MySqlDataAdapter((MySql.Data.MySqlClient.MySqlCommand)mCommand);
				}
			}
			catch(Exception ex)
			{
				// Failures are not thrown. Callers must check mStatus, where errcode 1 and
				// rowcount -1 mark the failure. If Open fails, mCommand stays null and later calls
				// report ObjectDisposedException through mStatus.
				mStatus.errcode			= 1;
				mStatus.errmesg			= ex.Message;
				mStatus.rowcount		= -1;

				MQSLog.Write("MQSMYSQLNet",ex,mStatus.uinfo);
			}
		}

		/// <summary>
		/// This constructor is for secured connection.
		/// Connection string will be taken from the secure
		/// connection string setting.
		/// <example>
		/// MQSMYSQLNet DB	= new MQSMYSQLNet("SECURED");
		/// </example>
		/// </summary>
		public MQSMYSQLNet(string p_SecuredConnection)
		{
			try
			{
				mStatus				= new StatusInfo();

				mConnection			= new MySql.Data.MySqlClient.MySqlConnection();
				mConnection.ConnectionString = ConfigManager.AppSecureConnectionString;
				mConnection.ConnectionString += ";Respect Binary Flags=false";
				mConnection.Open();
				mCommand						= mConnection.CreateCommand();
				mCommand.CommandTimeout = 0;
				mDataAdapter					= new MySql.Data.MySqlClient.MySqlDataAdapter((MySql.Data.MySqlClient.MySqlCommand)mCommand);
			}
			catch(Exception ex)
			{
				mStatus.errcode			= 1;
				mStatus.errmesg			= ex.Message;
				mStatus.rowcount		= -1;

				MQSLog.Write("MQSMYSQLNet",ex,mStatus.uinfo);
			}
		}


		/// <summary>
		/// Sets the trasaction object for the command object to indicate
		/// it should be part of this transaction.
		/// <example>
		///  DB.BeginTransaction();
		/// </example>
		/// </summary>
		public override void BeginTransaction()
		{
			try
			{
				// Only the outermost call opens the transaction. Nested calls only raise the
				// count.
				if(AreAllTransactionsCompleted())
				{
					if(mConnection != null)
					{
						// An already open private connection is reused. Ownership moves to the
						// shared slot and mConnection is cleared, so the commit or rollback that
						// ends the transaction is what closes it.
						sConnection			= mConnection;
						mConnection			= null;
						sTransaction		= sConnection.BeginTransaction();
						mCommand				= sConnection.CreateCommand();
						mCommand.CommandTimeout = 0;
						mDataAdapter			= new MySql.Data.MySqlClient.MySqlDataAdapter((MySql.Data.MySqlClient.MySqlCommand)mCommand);
					}
					else
					{
						sConnection			= new MySql.Data.MySqlClient.MySqlConnection();
						sConnection.ConnectionString = ConfigManager.AppConnectionString;
						sConnection.ConnectionString += ";Respect Binary Flags=false";
						sConnection.Open();
						sTransaction		= sConnection.BeginTransaction();
						mCommand				= sConnection.CreateCommand();
						mCommand.CommandTimeout = 0;
						mDataAdapter			= new MySql.Data.MySqlClient.MySqlDataAdapter((MySql.Data.MySqlClient.MySqlCommand)mCommand);
					}

					if(HttpContext.Current	== null)
					{
						sStaticConnection				= sConnection;
						sStaticTransaction				= sTransaction; 
					}
					else
					{
						HttpContext.Current.Items["Connection"]	= sConnection; 
						HttpContext.Current.Items["Transaction"]	= sTransaction; 
					}
				}

				// The count is raised on every call, the outermost included, so the first call
				// leaves it at 1.
				if(HttpContext.Current	!= null)
				{
					if(HttpContext.Current.Items["TransactionsCount"] != null)
					{
						// Past 32767 nesting levels Convert.ToInt16 throws OverflowException,
						// which ends up in mStatus.
						HttpContext.Current.Items["TransactionsCount"]	= Convert.ToInt16(HttpContext.Current.Items["TransactionsCount"]) + 1;
					}
					else
					{
						HttpContext.Current.Items["TransactionsCount"]	= 1; 
					}
					mCommand.Transaction	= (IDbTransaction)HttpContext.Current.Items["Transaction"];
				}
				else
				{
					sStaticTransactionsCount++;
				}
			}
			catch(Exception ex)
			{
				mStatus.errcode			= 1;
				mStatus.errmesg			= ex.Message;
				mStatus.rowcount		= -1;

				MQSLog.Write("MQSMYSQLNet.BeginTransaction",ex,mStatus.uinfo);
			}

		}

		/// <summary>
		/// Commits the changes done using this object.
		/// <example>
		/// DB.CommitTransaction();
		/// </example>
		/// </summary>
		public override void CommitTransaction()
		{
			try
			{
				// Inner commits only lower the count. The real commit happens only when
				// AreAllTransactionsCompleted reports true.
				if(HttpContext.Current	== null)
				{
					sStaticTransactionsCount--;
				}
				else
				{
					// With no count stored for this request, nothing is decremented.
					if(HttpContext.Current.Items["TransactionsCount"] != null)
					{
						HttpContext.Current.Items["TransactionsCount"]	= Convert.ToInt16(HttpContext.Current.Items["TransactionsCount"]) - 1;
					}
				}	
				if(AreAllTransactionsCompleted())
				{

					if(HttpContext.Current	!= null)
					{
						HttpContext.Current.Items["TransactionsCount"]	= null;
						sConnection							= (IDbConnection)HttpContext.Current.Items["Connection"]; 
						sTransaction						= (IDbTransaction)HttpContext.Current.Items["Transaction"]; 
						// Commit first, then dispose the transaction, then close the connection.
						// Clearing the slots afterwards lets the next BeginTransaction start a
						// fresh transaction from a count of 1.
						sTransaction.Commit();
						sTransaction.Dispose();
						sConnection.Close();
						sConnection.Dispose();
						HttpContext.Current.Items["Connection"]	= null;
						HttpContext.Current.Items["Transaction"]	= null; 
					}
					else
					{
						sStaticTransactionsCount			= 0;
						sConnection							= sStaticConnection;
						sTransaction							= sStaticTransaction;
						sTransaction.Commit();
						sTransaction.Dispose();
						sConnection.Close();
						sConnection.Dispose();
						sStaticConnection						= null;
						sStaticTransaction					= null;
					}
					sConnection									= null;
					sTransaction								= null;
				}
			}
			catch(Exception ex)
			{
				mStatus.errcode						= 1;
				mStatus.errmesg						= ex.Message;
				mStatus.rowcount					= -1;

				MQSLog.Write("MQSMYSQLNet.CommitTransaction",ex,mStatus.uinfo);
			}

		}

		/// <summary>
		/// Rolls Back the changes done using this object.
		/// <example>
		/// DB.RollbackTransaction();
		/// </example>
		/// </summary>
		public override void RollbackTransaction()
		{
			try
			{
				// Rollback ignores nesting depth. One call discards the whole shared transaction
				// and resets the count, whatever the number of open BeginTransaction calls.
				if(HttpContext.Current	!= null)
				{
					HttpContext.Current.Items["TransactionsCount"]	= null;
					sConnection							= (IDbConnection)HttpContext.Current.Items["Connection"];
					sTransaction						= (IDbTransaction)HttpContext.Current.Items["Transaction"];
					// The null checks let rollback run when no transaction was begun, or a second
					// time.
					if(sTransaction != null)
					{
						sTransaction.Rollback();
						sTransaction.Dispose(); 
					}
					if(sConnection != null)
					{
						sConnection.Close();
						sConnection.Dispose(); 
					}
					HttpContext.Current.Items["Connection"]	= null;
					HttpContext.Current.Items["Transaction"]	= null; 
				}
				else
				{
					sStaticTransactionsCount			= 0;
					sConnection							= sStaticConnection;
					sTransaction							= sStaticTransaction;
					if(sTransaction != null)
					{
						sTransaction.Rollback();
						sTransaction.Dispose(); 
					}
					if(sConnection != null)
					{
						sConnection.Close();
						sConnection.Dispose(); 
					}
					sStaticConnection						= null;
					sStaticTransaction					= null;
				}
				sConnection									= null;
				sTransaction								= null;
			}
			catch(Exception ex)
			{
				mStatus.errcode						= 1;
				mStatus.errmesg						= ex.Message;
				mStatus.rowcount					= -1;

				MQSLog.Write("MQSMYSQLNet.RollbackTransaction",ex,mStatus.uinfo);
			}

		}

		/// <summary>
		///  Set the Value CLOB for the Parameter that expects CLOB Values.
		/// </summary>
		/// <param name="param"><see cref="System.Data.IDataParameter"/>Clob Parameter</param>
		public override void SetClobDatatype(IDataParameter param)
		{
			try
			{
                ((MySql.Data.MySqlClient.MySqlParameter)param).MySqlDbType = MySql.Data.MySqlClient.MySqlDbType.LongText;
			}
			catch(Exception ex)
			{
				mStatus.errcode			= 1;
				mStatus.errmesg			= ex.Message;
				mStatus.rowcount		= -1;

				MQSLog.Write("MQSMYSQLNet.SetClobDatatype",ex,mStatus.uinfo);
			}
		}

		/// <summary>
		///  Set the Value REFCURSOR for the Parameter that expects REFCURSOR Values.
		/// </summary>
		/// <param name="param"><see cref="System.Data.IDataParameter"/>RefCursor Parameter</param>
		public override void SetRefCursorDatatype(IDataParameter param)
		{
			// TinyBlob here is only a marker that AddParameter and AddParameters read in order to
			// leave the parameter off the command.
			try
			{
				((MySql.Data.MySqlClient.MySqlParameter)param).MySqlDbType = MySql.Data.MySqlClient.MySqlDbType.TinyBlob;
			}
			catch(Exception ex)
			{
				mStatus.errcode			= 1;
				mStatus.errmesg			= ex.Message;
				mStatus.rowcount		= -1;

				MQSLog.Write("MQSMYSQLNet.SetRefCursorDatatype",ex,mStatus.uinfo);
			}
		}

		/// <summary>
		///  Executes the named procedure and attaches the parameters to that command just before the 
		///  execution and returns the records if if the procedure or sql is a select statement
		/// </summary>
		/// <returns>
		///  <see cref="System.Data.IDataReader"/>Returns Records as a DataReader object.
		/// </returns>
		public override IDataReader ExecuteProcForRefCursor()
		{
			IDataReader			objResult		= null;

			try
			{
				IDataParameter		paramStatus;
				mStatus.Init();
				if (this.mCommand == null)
					throw new ObjectDisposedException(this.GetType().FullName);

				// The procedure must declare these three OUT parameters. They are added on every
				// call without checking for existing ones, so the parameter list has to be reset
				// with AddParameters before the command runs again.
				paramStatus						= mCommand.CreateParameter();
				paramStatus.ParameterName		= "p_Errcode";
				paramStatus.DbType				= DbType.Int32;
				paramStatus.Value				= DBNull.Value;
				paramStatus.Direction			= ParameterDirection.Output;
				mCommand.Parameters.Add(paramStatus);

				paramStatus						= mCommand.CreateParameter();
				paramStatus.ParameterName		= "p_Errmesg";
				paramStatus.DbType				= DbType.String;
				paramStatus.Value				= DBNull.Value;
				paramStatus.Direction			= ParameterDirection.Output;
				mCommand.Parameters.Add(paramStatus);
				((IDbDataParameter)mCommand.Parameters["p_Errmesg"]).Size		= 128;  
            

				paramStatus						= mCommand.CreateParameter();
				paramStatus.ParameterName		= "p_RowsAffected";
				paramStatus.DbType				= DbType.Int32;
				paramStatus.Value				= DBNull.Value;
				paramStatus.Direction			= ParameterDirection.Output;
				mCommand.Parameters.Add(paramStatus);


				// MariaDB sends the output values after the rows: the rows are read first, so that the status is filled
				DataTable rows						= new DataTable();
				((System.Data.Common.DbDataAdapter)mDataAdapter).Fill(rows);
				// The reader runs over the buffered DataTable, not over the live command.
				objResult							= rows.CreateDataReader();
                
				// A NULL output is reported as errcode 0, an empty message and rowcount 0.
				mStatus.errcode				= ((IDbDataParameter)mCommand.Parameters["p_Errcode"]).Value		== DBNull.Value ? 0 : (int)((IDbDataParameter)mCommand.Parameters["p_Errcode"]).Value;
				mStatus.errmesg				= ((IDbDataParameter)mCommand.Parameters["p_Errmesg"]).Value		== DBNull.Value ? string.Empty : ((IDbDataParameter)mCommand.Parameters["p_Errmesg"]).Value.ToString();
				mStatus.rowcount			= ((IDbDataParameter)mCommand.Parameters["p_RowsAffected"]).Value	== DBNull.Value ? 0 : (int)((IDbDataParameter)mCommand.Parameters["p_RowsAffected"]).Value;

				// A loglevel above 1 logs every procedure name. On error, only loglevel 0 adds the
				// name to the status log entry.
				if(mStatus.uinfo != null && mStatus.uinfo.loglevel > 1)
				{
					MQSLog.Debug("Procedure Name : " +  mCommand.CommandText,  mStatus.uinfo);
				}
			
				if(mStatus.errcode != 0)
				{
                    if(mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                        MQSLog.Write(mStatus, "Procedure Name : " +  mCommand.CommandText);
                    else
                        MQSLog.Write(mStatus);
				}
			}
			catch(MySql.Data.MySqlClient.MySqlException myex)
			{
				// The server's error number and text go to the log only. The caller sees -2 and a
				// generic message, and rowcount is left as it was before the failure.
				mStatus.errcode							= myex.Number;
				mStatus.errmesg							= myex.Message;
				MQSLog.Write("MQSMYSQLNet.ExecuteProcForRefCursor", myex, mStatus.uinfo);

                if (mStatus.uinfo != null && mStatus.uinfo.loglevel == 0)
                    MQSLog.Write(mStatus, mCommand.CommandText);
                else
                    MQSLog.Write(mStatus); 

				mStatus.errcode							= -2;
				mStatus.errmesg							= "System Error Occurred";
				return null;
			}
			catch(Exception ex)
			{
				mStatus.errcode							= 1;
				mStatus.errmesg							= ex.Message;
				mStatus.rowcount						= -1;

				MQSLog.Write("MQSMYSQLNet.ExecuteProcForRefCursor",ex, mStatus.uinfo);
				return null;
			}

			return 	objResult;
		}

		/// <summary>
		///  Gets the Clob Values for a named parameter or return value.
		/// </summary>
		/// <returns>
		///  <see cref="System.String"/>Returns Clob Data as string.
		/// </returns>
		/// <param name="param"><see cref="System.Data.IDataParameter"/>Clob Parameter</param>
		public override string GetClobData(IDataParameter param)
		{
			// Value must be a string or null. Any other type, DBNull included, throws
			// InvalidCastException to the caller.
			return (string)param.Value;
		}

		/// <summary>
		///  Attaches the array of parameters to the command.
		///  <example>
		///  IDataParameter[] aParam = new IDataParameter[1];
		///  parameters	= new MySql.Data.MySqlClient.MySqlParameter("id",MySqlDbType.Int32);
		///  parameters.Value	= 1;
		///  aParam[0]	= parameters;
		///  DB.AddParameters(aParam);
		///  DB.ExecuteProc("ri_status_screen_load_proc");
		///  </example>
		/// </summary>
		/// <param name="parameters"><see cref="System.Data.IDataParameter"/> array of Parameter</param>
		public override void AddParameters(IDataParameter[] parameters)
		{
			try
			{
				mStatus.Init();
				if (this.mCommand == null)
					throw new ObjectDisposedException(this.GetType().FullName);
				// Parameters from an earlier call are dropped first. Within the array, the first
				// parameter with a given name wins and later duplicates are skipped.
				mCommand.Parameters.Clear();
				foreach (IDataParameter param in parameters)
				{
					// MySQL has no ref cursor. A parameter marked TinyBlob by SetRefCursorDatatype
					// is never attached to the command, so it acts only as a placeholder.
					bool bFound	= ((MySql.Data.MySqlClient.MySqlParameter)param).MySqlDbType == MySql.Data.MySqlClient.MySqlDbType.TinyBlob;
					for(int outcnt = 0; outcnt < mCommand.Parameters.Count; outcnt++)
					{
                        if(((MySql.Data.MySqlClient.MySqlParameter)param).MySqlDbType == MySql.Data.MySqlClient.MySqlDbType.TinyBlob)
						{
							bFound		= true;
							break;
						}
						else if(((IDataParameter)mCommand.Parameters[outcnt]).ParameterName.Equals(param.ParameterName))
						{
							bFound		= true;
							break;
						}
					}
					if(!bFound)
					{
						// An empty string, or a null Value (Convert.ToString gives an empty string
						// for null), is sent as DBNull, so the column receives NULL rather than an
						// empty string.
						if(param.DbType == DbType.String && param.Value != System.DBNull.Value && String.IsNullOrEmpty(Convert.ToString(param.Value)))
							param.Value								= System.DBNull.Value;
						mCommand.Parameters.Add(param);
					}
				}	
			}
			catch(Exception ex)
			{
				mStatus.errcode			= 1;
				mStatus.errmesg			= ex.Message;
				mStatus.rowcount		= -1;

				MQSLog.Write("MQSMYSQLNet.AddParameters",ex, mStatus.uinfo);
			}
		}


		/// <summary>
		///  Attaches the parameter to the command.
		///  <example>
		///  IDataParameter parameters = new MySql.Data.MySqlClient.MySqlParameter("cursor",MySqlDbType.TinyBlob);
		///  DB.AddParameter(parameters);
		///  DB.ExecuteProcForRefCursor("ri_status_screen_load_proc");
		///  </example>
		/// </summary>
		/// <param name="parameter"><see cref="System.Data.IDataParameter"/>Parameter</param>
		public override void AddParameter(IDataParameter parameter)
		{
			try
			{
				mStatus.Init();
				if (this.mCommand == null)
					throw new ObjectDisposedException(this.GetType().FullName);

                // A TinyBlob (ref cursor) parameter is never attached. Unlike AddParameters,
                // existing parameters are kept and a name already present is skipped.
                bool bFound	= ((MySql.Data.MySqlClient.MySqlParameter)parameter).MySqlDbType == MySql.Data.MySqlClient.MySqlDbType.TinyBlob;
				for(int outcnt = 0; outcnt < mCommand.Parameters.Count; outcnt++)
				{
                    if(((MySql.Data.MySqlClient.MySqlParameter)parameter).MySqlDbType == MySql.Data.MySqlClient.MySqlDbType.TinyBlob)
					{
						bFound		= true;
						break;
					}
					else if(((IDataParameter)mCommand.Parameters[outcnt]).ParameterName.Equals(parameter.ParameterName))
					{
						bFound		= true;
						break;
					}
				}
				if(!bFound)
				{
					if(parameter.DbType == DbType.String && parameter.Value != System.DBNull.Value && String.IsNullOrEmpty(Convert.ToString(parameter.Value)))
						parameter.Value								= System.DBNull.Value;
					mCommand.Parameters.Add(parameter);
				}
			}
			catch(Exception ex)
			{
				mStatus.errcode			= 1;
				mStatus.errmesg			= ex.Message;
				mStatus.rowcount		= -1;

				MQSLog.Write("MQSMYSQLNet.AddParameter",ex, mStatus.uinfo);
			}
		}


		/// <summary>
		///  Reads the Query from One of the SQLScripts File, Where Queries are Defined.
		///  <example>
		///  string  sQuery  = DB.GetQueryText(1);
		///  DB.ExecuteSQLQry(sQuery);
		///  </example>
		/// </summary>
		/// <param name="queryid"><see cref="System.Int32"/>Id Specified in SQLScripts</param>
		/// <returns>
		///  <see cref="System.String"/>Returns Value of Text property specified in SQLScripts
		/// </returns>
		public override string GetQueryText(int queryid)
		{

			string	sQry	= null;

			try
			{
	
				// The query file is loaded on first use and kept in mDoc for later lookups.
				if(mDoc == null)
				{
					XmlDocument doc	= new XmlDocument();
					doc.Load(ConfigManager.InstallPath + Path.DirectorySeparatorChar + "SQL" + Path.DirectorySeparatorChar + "MYSQL-Queries.xml");
					mDoc	= doc;
				}
                // Query id 12 reads the Text attribute of the first element named Q-12. An unknown
                // id leaves the indexer null, the resulting exception is caught and null is
                // returned.
                sQry = ((XmlElement)mDoc.GetElementsByTagName("Q-" + queryid.ToString())[0]).GetAttribute("Text");          

				return sQry;
			}
			catch(Exception ex)
			{
				mStatus.errcode			= 1;
				mStatus.errmesg			= ex.Message;
				mStatus.rowcount		= -1;

				MQSLog.Write("MQSADONet.GetQueryText",ex,mStatus.uinfo);

				return null;
			}

		}


        public override string ParamPrefix
        {
            get
            {
                // Parameter names in SQL text use this prefix, e.g. ?id.
                return "?";
            }
        }

	}
}
