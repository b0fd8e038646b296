// Stand-in for the framework's System.Data.OracleClient, which needs Oracle's client and cannot be had here:
// only the members that MQSDatabase calls, handed on to MariaDB through the classes in StandIn.cs.
using System.Data.Common;
using MySql.Data.MySqlClient;
using OracleStandIn;

namespace System.Data.OracleClient
{
    public enum OracleType
    {
        VarChar,
        Clob,
        Cursor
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
        public OracleType OracleType { get; set; }
        internal override bool IsCursor => OracleType == OracleType.Cursor;
        internal override bool IsClob => OracleType == OracleType.Clob;
        internal override object Lob(string value) => new OracleLob(value);
    }

    // a CLOB that came back from the server, held whole
    public class OracleLob
    {
        private readonly string value;

        internal OracleLob(string value)
        {
            this.value = value;
        }

        /// <summary>
        /// Unlike the framework's OracleLob, which is a Stream, this one only hands back the whole
        /// text.
        /// </summary>
        public object Value => value;
        public override string ToString() => value;
    }

    public class OracleException : DbException
    {
        public OracleException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }

    public class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }
    }
}
