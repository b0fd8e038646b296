/*
 * Sets up the test database and gives every test the same starting point. The static constructor
 * builds the table and three procedures, each ending with the three OUT status parameters whose
 * values the connection copies into its status. Open resets the static settings and
 * MQSConnection's static state, then empties the table, so no test sees an earlier test's rows,
 * connection or transaction. Exec and Count use their own MySql.Data connections with AutoEnlist
 * off, so they stay outside any transaction the code under test holds.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Web;
using MQSCOMMON;
using MQSDatabase;
using MySql.Data.MySqlClient;
using Xunit;

// the provider and the transaction state are static: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The test database mqstest that setup.sh creates: its table and procedures, made anew, and what another connection sees.
public static class Db
{
    public const string App = "Server=localhost;Database=mqstest;User Id=mqs_app;Password=mqs_app";
    public const string Secure = "Server=localhost;Database=mqstest;User Id=mqs_secure;Password=mqs_secure";
    public static readonly TheoryData<string> Providers = new TheoryData<string> { "MYSQLNET", "MQSADONet", "MQSORACLIENT", "MQSEnterpriseService", "MQSTransactionScope" };
    const string Status = "OUT p_Errcode INT, OUT p_Errmesg VARCHAR(128), OUT p_RowsAffected INT";

    /// <summary>
    /// Runs once, before the first use of Db. CREATE OR REPLACE makes every run use these procedure
    /// bodies, while the table is only created if it is missing and is emptied by Open instead.
    /// </summary>
    static Db()
    {
        Exec("CREATE TABLE IF NOT EXISTS mqs_item (id INT PRIMARY KEY, name VARCHAR(50) NOT NULL)");
        // An empty or null name sets errcode 100 and inserts nothing; otherwise ROW_COUNT() after
        // the single-row insert gives rowcount 1.
        Exec("CREATE OR REPLACE PROCEDURE mqs_add(p_id INT, p_name VARCHAR(50), " + Status + ") BEGIN " +
            "IF IFNULL(p_name, '') = '' THEN SET p_Errcode = 100, p_Errmesg = 'name is required', p_RowsAffected = 0; " +
            "ELSE INSERT INTO mqs_item VALUES (p_id, p_name); SET p_Errcode = 0, p_Errmesg = NULL, p_RowsAffected = ROW_COUNT(); END IF; END");
        // FOUND_ROWS() counts the rows the SELECT returned, and errcode 100 marks none. With ids 1
        // and 2 and p_min 2, one row comes back, so errcode is 0 and rowcount is 1.
        Exec("CREATE OR REPLACE PROCEDURE mqs_list(p_min INT, " + Status + ") BEGIN " +
            "SELECT id, name FROM mqs_item WHERE id >= p_min ORDER BY id; SET p_RowsAffected = FOUND_ROWS(); " +
            "SET p_Errcode = IF(p_RowsAffected = 0, 100, 0); END");
        // Returns p_len copies of 'x' in p_text; only p_Errcode of the status parameters is set.
        Exec("CREATE OR REPLACE PROCEDURE mqs_clob(p_len INT, OUT p_text LONGTEXT, " + Status + ") BEGIN " +
            "SET p_text = REPEAT('x', p_len), p_Errcode = 0; END");
    }

    // a connection of the provider, with the settings the tests share, the table empty and no query file cached
    public static MQSConnection Open(string provider)
    {
        // These are static fields, and RefCursorRows and QueryCatalogue change them, so every test
        // sets them again here.
        ConfigManager.TransactionClass = provider;
        ConfigManager.AppConnectionString = App;
        ConfigManager.AppSecureConnectionString = Secure;
        ConfigManager.InstallPath = AppDomain.CurrentDomain.BaseDirectory;
        // With the cached query document dropped, the next GetQueryText reads the file under
        // InstallPath again.
        MQSConnection.mDoc = null;
        // a transaction that an earlier test left open is not this test's
        typeof(MQSConnection).GetField("sStaticTransactionsCount", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        MQSConnection.sStaticConnection = null;
        // Clears any ambient transaction on this thread, which a connection opened afterwards
        // would otherwise join.
        System.Transactions.Transaction.Current = null;
        Exec("DELETE FROM mqs_item");
        return MQSConnection.GetInstance();
    }

    public static void Exec(string sql)
    {
        // AutoEnlist=false keeps this connection out of an ambient TransactionScope, so its
        // statement commits on its own.
        using (MySqlConnection connection = new MySqlConnection(App + ";AutoEnlist=false"))
        {
            connection.Open();
            new MySqlCommand(sql, connection).ExecuteNonQuery();
        }
    }

    // the rows another connection sees
    public static long Count()
    {
        // Rows the code under test has not committed do not show here, so the tests use this to
        // tell whether a commit has happened.
        using (MySqlConnection connection = new MySqlConnection(App + ";AutoEnlist=false"))
        {
            connection.Open();
            return Convert.ToInt64(new MySqlCommand("SELECT COUNT(*) FROM mqs_item", connection).ExecuteScalar());
        }
    }

    /// <summary>
    /// CreateParameter returns the provider's own parameter type, so the same helper serves every
    /// provider.
    /// </summary>
    public static IDataParameter Param(MQSConnection db, string name, object value)
    {
        IDataParameter parameter = db.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        return parameter;
    }

    public static void Insert(MQSConnection db, int id, string name)
    {
        // ParamPrefix supplies the provider's bind marker, so one query text works with each
        // provider.
        db.SetQueryText("insert into mqs_item (id, name) values (" + db.ParamPrefix + "id, " + db.ParamPrefix + "name)");
        db.AddParameters(new[] { Param(db, "id", id), Param(db, "name", name) });
        db.ExecuteNonQuery();
        Assert.Equal(0, db.status.errcode);
        Assert.Equal(1, db.status.rowcount);
    }

    public static void StartWebRequest()
    {
        // Gives HttpContext.Current a request, which the tests use for work done inside a web
        // request; the tests set it back to null in finally.
        HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
    }
}
