/*
 * Exercises MQSConnection's public calls against the test database, mostly as theories over the
 * five provider names, each test starting from Db.Open. Results are checked in two ways: through
 * the connection's status (errcode, errmesg, rowcount) and through Db.Count on a separate
 * connection, which shows whether work is committed. Failures are expected to come back as status
 * values and null results rather than as exceptions: server error numbers for most providers, and
 * -2 with a generic message for MYSQLNET. The transaction tests check nesting, where rows become
 * visible only after the outermost commit.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Transactions;
using System.Web;
using MQSCOMMON;
using MQSDatabase;
using Xunit;

// What the library offers, through MQSConnection.GetInstance() as an application calls it, for each provider
// where it takes a path of its own.
public class MQSConnectionTests
{
    [Theory]
    [MemberData(nameof(Db.Providers), MemberType = typeof(Db))]
    public void SqlTextWithParameters(string provider)
    {
        MQSConnection db = Db.Open(provider);
        Db.Insert(db, 1, "one");
        db.ClearParameters();
        Assert.Empty(db.Parameters);
        IDataParameter name = db.CreateParameter(50);
        name.ParameterName = "name";
        name.Value = "two";
        // Name is added before id, the reverse of their order in the query text kept from Insert,
        // so the single inserted row shows that parameters are bound by name here.
        db.AddParameter(name);
        db.AddParameter(Db.Param(db, "id", 2));
        db.ExecuteNonQuery();
        Assert.Equal(1, db.status.rowcount);

        db.SetQueryText("select count(*) from mqs_item");
        // The scalar's numeric type depends on the provider, so it is converted before comparing.
        Assert.Equal(2L, Convert.ToInt64(db.ExecScalarQuery()));
        string sql = "select name from mqs_item where id = " + db.ParamPrefix + "id";
        // This overload returns the first column's value and leaves the query and its parameters
        // in place for the ExecQuery() call below.
        Assert.Equal("two", db.ExecQuery(sql, new[] { Db.Param(db, "id", 2) }));
        using (IDataReader reader = db.ExecQuery())
        {
            Assert.True(reader.Read());
            Assert.Equal("two", reader.GetString(0));
            Assert.False(reader.Read());
        }
        db.SetQueryText("select id, name from mqs_item order by id");
        using (IDataReader reader = db.ExecuteQuery())
        {
            Assert.True(reader.Read());
            Assert.Equal("one", reader["name"]);
        }
        Assert.Equal(2, db.ExecDataset().Tables[0].Rows.Count);
        Assert.Equal(0, db.status.errcode);

        // After Close, the test expects using the connection to set errcode 1 rather than throw.
        db.Close();
        db.SetQueryText("select 1");
        Assert.Equal(1, db.status.errcode);
    }

    [Theory]
    [MemberData(nameof(Db.Providers), MemberType = typeof(Db))]
    public void ProcedureStatus(string provider)
    {
        MQSConnection db = Db.Open(provider);
        db.SetProcedureName("mqs_add");
        // Only the IN parameters are added; the status values checked next come from the
        // procedure's OUT parameters.
        db.AddParameters(new[] { Db.Param(db, "p_id", 1), Db.Param(db, "p_name", "one") });
        db.ExecuteProc();
        Assert.Equal(0, db.status.errcode);
        Assert.Equal(1, db.status.rowcount);
        Assert.Equal(1, Db.Count());

        db.SetProcedureName("mqs_add");
        // An empty name makes mqs_add report 100 with its own message, and the unchanged count
        // shows that no row was inserted.
        db.AddParameters(new[] { Db.Param(db, "p_id", 2), Db.Param(db, "p_name", "") });
        db.ExecuteProc();
        Assert.Equal(100, db.status.errcode);
        Assert.Equal("name is required", db.status.errmesg);
        Assert.Equal(1, Db.Count());
    }

    [Theory]
    [MemberData(nameof(Db.Providers), MemberType = typeof(Db))]
    public void RefCursorRows(string provider)
    {
        // Open and then Close reset the shared state, so the changed connection string is not
        // overwritten before GetInstance reads it.
        Db.Open(provider).Close();
        // parameters bound by position: a cursor placeholder that is sent along breaks the call
        ConfigManager.AppConnectionString = Db.App + ";Check Parameters=false";
        MQSConnection db = MQSConnection.GetInstance();
        Db.Insert(db, 1, "one");
        Db.Insert(db, 2, "two");
        db.SetProcedureName("mqs_list");
        IDataParameter cursor = Db.Param(db, "p_cursor", DBNull.Value);
        cursor.Direction = ParameterDirection.Output;
        db.SetRefCursorDatatype(cursor);
        // mqs_list has no cursor parameter; the rows it selects are what the reader returns.
        db.AddParameters(new[] { cursor, Db.Param(db, "p_min", 2) });
        using (IDataReader reader = db.ExecuteProcForRefCursor())
        {
            Assert.Equal(0, db.status.errcode);
            Assert.Equal(1, db.status.rowcount);
            Assert.True(reader.Read());
            Assert.Equal("two", reader["name"]);
            Assert.False(reader.Read());
        }

        // The refcursor call is expected to go through without a UserInfo on the status.
        db.status.uinfo = null;
        db.ClearParameters();
        // The same cursor parameter is reused after the previous call has filled its Value.
        db.AddParameter(cursor);
        // No id is 3 or above, so the procedure reports 100 and the returned reader is empty.
        db.AddParameter(Db.Param(db, "p_min", 3));
        using (IDataReader reader = db.ExecuteProcForRefCursor())
        {
            Assert.Equal(100, db.status.errcode);
            Assert.False(reader.Read());
        }
    }

    [Theory]
    [MemberData(nameof(Db.Providers), MemberType = typeof(Db))]
    public void ClobOutput(string provider)
    {
        MQSConnection db = Db.Open(provider);
        db.SetProcedureName("mqs_clob");
        IDataParameter text = Db.Param(db, "p_text", DBNull.Value);
        text.Direction = ParameterDirection.Output;
        db.SetClobDatatype(text);
        db.AddParameters(new[] { Db.Param(db, "p_len", 5000), text });
        db.ExecuteProc();
        Assert.Equal(0, db.status.errcode);
        // The CLOB is expected to come back whole: all 5000 characters.
        Assert.Equal(new string('x', 5000), db.GetClobData(text));
    }

    [Theory]
    [InlineData("MYSQLNET", false)]
    [InlineData("MYSQLNET", true)]
    [InlineData("MQSADONet", false)]
    [InlineData("MQSADONet", true)]
    [InlineData("MQSORACLIENT", false)]
    [InlineData("MQSORACLIENT", true)]
    [InlineData("MQSTransactionScope", false)]
    [InlineData("MQSTransactionScope", true)]
    public void TransactionsAreCountedAndJoined(string provider, bool webRequest)
    {
        MQSConnection outer = Db.Open(provider);
        // The request starts after Open, so outer is created outside it, while inner and db are
        // created within it.
        if (webRequest)
            Db.StartWebRequest();
        try
        {
            outer.BeginTransaction();
            MQSConnection inner = MQSConnection.GetInstance();
            inner.BeginTransaction();
            Db.Insert(inner, 1, "one");
            inner.CommitTransaction();
            // The inner commit only closes the nested level: outer is still open and the other
            // connection sees no row.
            Assert.False(outer.AreAllTransactionsCompleted());
            Assert.Equal(0, Db.Count());
            outer.CommitTransaction();
            Assert.True(outer.AreAllTransactionsCompleted());
            Assert.Equal(1, Db.Count());

            MQSConnection db = MQSConnection.GetInstance();
            db.BeginTransaction();
            Db.Insert(db, 2, "two");
            // The rolled-back row stays invisible, and rollback is expected to succeed with
            // errcode 0.
            db.RollbackTransaction();
            Assert.Equal(0, db.status.errcode);
            Assert.Equal(1, Db.Count());
        }
        finally
        {
            HttpContext.Current = null;
        }
    }

    [Fact]
    public void TransactionScopeRollbackEndsNestedWork()
    {
        MQSConnection db = Db.Open("MQSTransactionScope");
        db.BeginTransaction();
        db.BeginTransaction();
        Db.Insert(db, 1, "one");
        // A nested commit on the same connection commits nothing by itself.
        db.CommitTransaction();
        Assert.Equal(0, Db.Count());
        // Rolling back the outer level discards the nested insert too.
        db.RollbackTransaction();
        Assert.Equal(0, Db.Count());

        // A new instance must start a fresh transaction: the row appears only after its own
        // commit.
        MQSConnection next = MQSConnection.GetInstance();
        next.BeginTransaction();
        Db.Insert(next, 2, "two");
        Assert.Equal(0, Db.Count());
        next.CommitTransaction();
        Assert.Equal(1, Db.Count());
    }

    [Fact]
    public void AmbientTransactionCarriesWebRequestWork()
    {
        Db.Open("MQSADONet").Close();
        // The test's own scope wraps the work, so the connection's commit is expected to leave the
        // row invisible and leave no connection in the request's Items.
        using (TransactionScope scope = new TransactionScope())
        {
            Db.StartWebRequest();
            try
            {
                MQSConnection db = MQSConnection.GetInstance();
                db.BeginTransaction();
                Db.Insert(db, 1, "one");
                db.CommitTransaction();
                Assert.Equal(0, db.status.errcode);
                Assert.Null(HttpContext.Current.Items["Connection"]);
                Assert.Equal(0, Db.Count());
                scope.Complete();
            }
            finally
            {
                HttpContext.Current = null;
            }
        }
        // The row shows only once the completed scope is disposed.
        Assert.Equal(1, Db.Count());
    }

    [Fact]
    public void EnterpriseServiceVotesNeedCom()
    {
        MQSConnection db = Db.Open("MQSEnterpriseService");
        db.BeginTransaction();
        db.CommitTransaction();
        // The test expects commit and rollback both to report errcode 1 here rather than throw.
        Assert.Equal(1, db.status.errcode);
        db.RollbackTransaction();
        Assert.Equal(1, db.status.errcode);
    }

    [Theory]
    [MemberData(nameof(Db.Providers), MemberType = typeof(Db))]
    public void QueryCatalogue(string provider)
    {
        MQSConnection db = Db.Open(provider);
        Db.Insert(db, 1, "one");
        // With a path that does not exist, GetQueryText returns null; entry 1 of the real file
        // selects name by id.
        ConfigManager.InstallPath = "missing";
        Assert.Null(db.GetQueryText(1));
        ConfigManager.InstallPath = AppDomain.CurrentDomain.BaseDirectory;
        Assert.Equal("one", db.ExecQuery(db.GetQueryText(1), new[] { Db.Param(db, "id", 1) }));
    }

    [Theory]
    [InlineData("MYSQLNET")]
    [InlineData("MQSADONet")]
    [InlineData("MQSORACLIENT")]
    public void ValidateSqlQuery(string provider)
    {
        MQSConnection db = Db.Open(provider);
        db.SetQueryText("select name from mqs_item");
        Assert.True(db.ValidateSqlQuery());
        db.SetQueryText("selec name from mqs_item");
        Assert.False(db.ValidateSqlQuery());
        // 1064 is the server's syntax error number.
        Assert.Equal(1064, db.status.errcode);
    }

    [Theory]
    [InlineData("MYSQLNET", -2)]
    [InlineData("MQSADONet", 1146)]
    [InlineData("MQSORACLIENT", 1146)]
    public void DatabaseErrorLandsInStatus(string provider, int errcode)
    {
        MQSConnection db = Db.Open(provider);
        db.SetQueryText("select name from mqs_missing");
        Assert.Null(db.ExecScalarQuery());
        // 1146 is the server's number for a missing table; MYSQLNET reports -2 instead, with the
        // message checked below.
        Assert.Equal(errcode, db.status.errcode);
        Assert.Null(db.ExecQuery());
        Assert.Equal(errcode, db.status.errcode);
        Assert.Null(db.ExecDataset());
        Assert.Equal(errcode, db.status.errcode);
        if (errcode == -2)
            Assert.Equal("System Error Occurred", db.status.errmesg);
        db.ExecuteNonQuery();
        Assert.NotEqual(0, db.status.errcode);
        db.SetQueryText("delete from mqs_item");
        // A successful call sets errcode back to 0, so status describes only the last call.
        db.ExecuteNonQuery();
        Assert.Equal(0, db.status.errcode);
        db.SetProcedureName("mqs_missing");
        db.ExecuteProc();
        // 1305 is the server's number for a missing procedure.
        Assert.Equal(errcode == -2 ? -2 : 1305, db.status.errcode);
        db.SetQueryText("select name from mqs_item");
        db.ExecuteQuery().Close();
        Assert.Equal(0, db.status.errcode);
    }

    [Theory]
    [InlineData("MYSQLNET", -2)]
    [InlineData("MQSADONet", 1305)]
    [InlineData("MQSORACLIENT", 1305)]
    [InlineData("MQSEnterpriseService", 1305)]
    [InlineData("MQSTransactionScope", 1305)]
    public void MissingProcedureForRefCursorGivesStatus(string provider, int errcode)
    {
        MQSConnection db = Db.Open(provider);
        // Without a UserInfo, a failed refcursor call is still expected to return null with the
        // error code.
        db.status.uinfo = null;
        db.SetProcedureName("mqs_missing");
        Assert.Null(db.ExecuteProcForRefCursor());
        Assert.Equal(errcode, db.status.errcode);
    }

    [Theory]
    [InlineData("MYSQLNET")]
    [InlineData("MQSADONet")]
    [InlineData("MQSORACLIENT")]
    public void SecureInstanceUsesSecureUser(string provider)
    {
        Db.Open(provider).Close();
        MQSConnection db = MQSConnection.GetSecureInstance();
        db.SetQueryText("select current_user()");
        // current_user() returns user@host, so only the user part is checked.
        Assert.StartsWith("mqs_secure@", (string)db.ExecScalarQuery());
    }

    [Fact]
    public void LogLevelDecidesWhatIsLogged()
    {
        StringWriter log = new StringWriter();
        TextWriterTraceListener listener = new TextWriterTraceListener(log);
        Trace.Listeners.Add(listener);
        try
        {
            MQSConnection db = Db.Open("MYSQLNET");
            // Level 3 logs both the parameters and the query text.
            db.status.uinfo.loglevel = 3;
            db.ExecQuery("select name from mqs_item where id = ?id", new[] { Db.Param(db, "id", 7) });
            // At level 0, only a failed call logs the query text, with its status.
            db.status.uinfo.loglevel = 0;
            db.SetQueryText("select name from mqs_missing");
            db.ExecScalarQuery();
            listener.Flush();
            Assert.Contains("id : 7,", log.ToString());
            Assert.Contains("select name from mqs_item where id = ?id", log.ToString());
            Assert.Contains("select name from mqs_missing", log.ToString());
        }
        finally
        {
            // Trace.Listeners is shared by the whole process, so the listener is removed even when
            // an assertion fails.
            Trace.Listeners.Remove(listener);
        }
    }
}
