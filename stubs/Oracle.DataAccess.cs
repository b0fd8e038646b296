// Stand-in for Oracle's ODP.NET (Oracle.DataAccess.Client, Oracle.DataAccess.Types), which cannot be had here:
// only the members that MQSDatabase calls, handed on to MariaDB through the classes in StandIn.cs.
using System;
using System.Data.Common;
using MySql.Data.MySqlClient;
using OracleStandIn;

namespace Oracle.DataAccess.Client
{
    /// <summary>
    /// ODP.NET has many more OracleDbType members; only these three are here.
    /// </summary>
    public enum OracleDbType
    {
        Varchar2,
        Clob,
        RefCursor
    }

    public enum OracleParameterStatus
    {
        Success,
        NullFetched
    }

    public class OracleConnection : StandInConnection
    {
        protected override DbCommand CreateDbCommand() => new OracleCommand { Connection = this };
    }

    public class OracleCommand : StandInCommand
    {
        protected override DbParameter CreateDbParameter() => new OracleParameter();
        internal override Exception Translate(MySqlException e) => new OracleException(e.Number, e.Message);
    }

    public class OracleParameter : StandInParameter
    {
        public OracleDbType OracleDbType { get; set; }
        public OracleParameterStatus Status => NullFetched ? OracleParameterStatus.NullFetched : OracleParameterStatus.Success;
        internal override bool IsCursor => OracleDbType == OracleDbType.RefCursor;
        internal override bool IsClob => OracleDbType == OracleDbType.Clob;
        internal override object Lob(string value) => new Types.OracleClob(value);
    }

    public class OracleException : DbException
    {
        public OracleException(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    public class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }
    }
}

namespace Oracle.DataAccess.Types
{
    // a CLOB that came back from the server, held whole
    public class OracleClob : IDisposable
    {
        internal OracleClob(string value)
        {
            Value = value;
        }

        public string Value { get; }
        public bool IsEmpty => Value.Length == 0;

        // nothing was written to it: there is nothing to flush or to free
        public void Flush()
        {
        }

        public void Dispose()
        {
        }

        public override string ToString() => Value;
    }
}
