// Stand-in for Oracle's client libraries (ODP.NET and System.Data.OracleClient), which cannot be had here:
// the part that both namespaces' classes share. Every call is handed on to MariaDB through MySql.Data,
// with the connection string the caller gives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace OracleStandIn
{
    public abstract class StandInConnection : DbConnection, System.Transactions.IEnlistmentNotification
    {
        internal readonly MySqlConnection mysql = new MySqlConnection();
        private MySqlTransaction enlisted;
        private bool closeAtEnd;

        // a procedure's parameters are bound by position, as ODP.NET does by default, and the server
        // itself answers for the procedure (MySql.Data's own check of it gives no error number)
        public override string ConnectionString
        {
            get { return mysql.ConnectionString; }
            set { mysql.ConnectionString = value + ";Check Parameters=false;AutoEnlist=false"; }
        }

        public override string Database => mysql.Database;
        public override string DataSource => mysql.DataSource;
        public override string ServerVersion => mysql.ServerVersion;
        public override ConnectionState State => mysql.State;
        public override void ChangeDatabase(string databaseName) => mysql.ChangeDatabase(databaseName);

        // a connection that takes part in a transaction is closed when the transaction ends, as Oracle's clients do
        public override void Close()
        {
            if (enlisted == null)
                mysql.Close();
            else
                closeAtEnd = true;
        }

        // a connection opened inside a System.Transactions transaction takes part in it, as Oracle's clients do
        public override void Open()
        {
            mysql.Open();
            if (System.Transactions.Transaction.Current != null)
                EnlistTransaction(System.Transactions.Transaction.Current);
        }

        // MySql.Data lets one connection only into a transaction: here each connection takes part on its own,
        // with a MariaDB transaction that is committed or rolled back when the transaction is
        public override void EnlistTransaction(System.Transactions.Transaction transaction)
        {
            // Two connections in one scope each commit on their own, so together they are not
            // atomic as under Oracle's distributed enlistment.
            enlisted = mysql.BeginTransaction();
            transaction.EnlistVolatile(this, System.Transactions.EnlistmentOptions.None);
        }

        void System.Transactions.IEnlistmentNotification.Prepare(System.Transactions.PreparingEnlistment preparingEnlistment) => preparingEnlistment.Prepared();

        void System.Transactions.IEnlistmentNotification.Commit(System.Transactions.Enlistment enlistment)
        {
            enlisted.Commit();
            End(enlistment);
        }

        void System.Transactions.IEnlistmentNotification.Rollback(System.Transactions.Enlistment enlistment)
        {
            enlisted.Rollback();
            End(enlistment);
        }

        private void End(System.Transactions.Enlistment enlistment)
        {
            enlisted = null;
            if (closeAtEnd)
                mysql.Close();
            closeAtEnd = false;
            enlistment.Done();
        }

        void System.Transactions.IEnlistmentNotification.InDoubt(System.Transactions.Enlistment enlistment) => enlistment.Done();

        // the callers ask for no isolation level: MariaDB's own is taken
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => mysql.BeginTransaction();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }

    public abstract class StandInCommand : DbCommand
    {
        private readonly StandInParameterCollection parameters = new StandInParameterCollection();

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameters;

        // the server's error, as the OracleException of the caller's namespace
        internal abstract Exception Translate(MySqlException e);

        // every call runs to its end before it returns: there is nothing left to cancel
        public override void Cancel()
        {
        }

        public override void Prepare()
        {
            using (MySqlCommand command = ToMySql())
            {
                try
                {
                    command.Prepare();
                }
                catch (MySqlException e)
                {
                    throw Translate(e);
                }
            }
        }

        public override int ExecuteNonQuery()
        {
            int rows;
            Run(out rows);
            return rows;
        }

        public override object ExecuteScalar()
        {
            int rows;
            DataTable table = Run(out rows);
            return table.Rows.Count > 0 && table.Columns.Count > 0 ? table.Rows[0][0] : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            int rows;
            // Every row is read before the reader is handed back, and behavior is ignored.
            // CommandBehavior.CloseConnection therefore leaves the connection open, where a real
            // provider's reader closes it on Close.
            return Run(out rows).CreateDataReader();
        }

        // Oracle's bind variables :name become MariaDB's @name; a ref cursor parameter is not sent
        private MySqlCommand ToMySql()
        {
            MySqlCommand command = new MySqlCommand(CommandText, ((StandInConnection)Connection).mysql);
            command.CommandType = CommandType;
            command.CommandTimeout = CommandTimeout;
            if (CommandType == CommandType.Text)
                command.CommandText = Regex.Replace(CommandText, "'[^']*'|:(\\w+)", m => m.Groups[1].Success ? "@" + m.Groups[1].Value : m.Value);
            foreach (StandInParameter parameter in parameters)
            {
                if (parameter.IsCursor)
                    continue;
                MySqlParameter mysqlParameter = new MySqlParameter(parameter.ParameterName, parameter.Value ?? DBNull.Value);
                if (parameter.dbType != null)
                    mysqlParameter.DbType = parameter.DbType;
                mysqlParameter.Direction = parameter.Direction;
                mysqlParameter.Size = parameter.Size;
                command.Parameters.Add(mysqlParameter);
            }
            return command;
        }

        // Runs the command and keeps its first result set. The output values are handed back to the
        // parameters at once, as Oracle does (MariaDB sends them after the rows); a ref cursor
        // parameter gets a reader over the rows, a CLOB the lob object of the caller's namespace.
        private DataTable Run(out int rows)
        {
            DataTable table = new DataTable();
            using (MySqlCommand command = ToMySql())
            {
                try
                {
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        // A repeated column name gets a generated name (Column1 and so on), where
                        // a real provider's reader reports the same name twice.
                        for (int i = 0; i < reader.FieldCount; i++)
                            table.Columns.Add(table.Columns.Contains(reader.GetName(i)) ? null : reader.GetName(i), reader.GetFieldType(i));
                        object[] values = new object[reader.FieldCount];
                        while (reader.Read())
                        {
                            reader.GetValues(values);
                            table.Rows.Add(values);
                        }
                        reader.Close();
                        rows = reader.RecordsAffected;
                    }
                }
                catch (MySqlException e)
                {
                    throw Translate(e);
                }
                foreach (StandInParameter parameter in parameters)
                {
                    if (parameter.IsCursor)
                        parameter.Value = table.CreateDataReader();
                    else if (parameter.Direction != ParameterDirection.Input)
                    {
                        object value = command.Parameters[parameter.ParameterName].Value;
                        parameter.NullFetched = value == null || value == DBNull.Value;
                        parameter.Value = parameter.IsClob && !parameter.NullFetched ? parameter.Lob(value.ToString()) : value;
                    }
                }
            }
            return table;
        }
    }

    public abstract class StandInParameter : DbParameter
    {
        internal DbType? dbType;
        internal bool NullFetched;
        internal abstract bool IsCursor { get; }
        internal abstract bool IsClob { get; }
        internal abstract object Lob(string value);

        public override DbType DbType
        {
            get { return dbType ?? DbType.String; }
            set { dbType = value; }
        }

        public override void ResetDbType() => dbType = null;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }
    }

    public class StandInParameterCollection : DbParameterCollection
    {
        private readonly List<StandInParameter> list = new List<StandInParameter>();

        public override int Count => list.Count;
        public override object SyncRoot => list;
        public override int Add(object value)
        {
            list.Add((StandInParameter)value);
            return list.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear() => list.Clear();
        public override bool Contains(object value) => list.Contains(value as StandInParameter);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)list).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => list.GetEnumerator();
        protected override DbParameter GetParameter(int index) => list[index];
        protected override DbParameter GetParameter(string parameterName) => list[IndexOf(parameterName)];
        public override int IndexOf(object value) => list.IndexOf(value as StandInParameter);
        public override int IndexOf(string parameterName) => list.FindIndex(p => p.ParameterName == parameterName);
        public override void Insert(int index, object value) => list.Insert(index, (StandInParameter)value);
        public override void Remove(object value) => list.Remove(value as StandInParameter);
        public override void RemoveAt(int index) => list.RemoveAt(index);
        public override void RemoveAt(string parameterName) => RemoveAt(IndexOf(parameterName));
        protected override void SetParameter(int index, DbParameter value) => list[index] = (StandInParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => list[IndexOf(parameterName)] = (StandInParameter)value;
    }
}
