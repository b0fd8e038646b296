/*
 * Writes names to a table in one transaction, reads the table back and then runs an insert meant
 * to fail, all on the database chosen by ConfigManager. The first argument, if given, replaces the
 * TransactionClass setting, and any further arguments replace the default names. A connection is
 * driven by setting query text, adding parameters and executing, and the outcome of each step is
 * read from db.status.
 */
using System;
using System.Data;
using System.Linq;
using MQSCOMMON;
using MQSDatabase;

namespace MQSExample
{
    /// <summary>
    /// Stores names in a table in one transaction, reads them back with a query of the catalogue and
    /// shows the status of a statement that fails, all through MQSConnection.GetInstance().
    /// Usage: mono MQSExample.exe [provider [name ...]]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The assignment comes before GetInstance is called, and it overrides the value
            // ConfigManager read from appSettings.
            if (args.Length > 0)
                ConfigManager.TransactionClass = args[0];
            // For example, "MQSExample.exe p Bob" stores only Bob, while "MQSExample.exe p" keeps
            // Ada and Grace.
            string[] names = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "Ada", "Grace" };

            MQSConnection db = MQSConnection.GetInstance();
            db.SetQueryText("create table if not exists example_item (id int auto_increment primary key, name varchar(50) not null)");
            db.ExecuteNonQuery();

            db.BeginTransaction();
            // The delete makes a rerun replace the stored names instead of adding to them.
            db.SetQueryText("delete from example_item");
            db.ExecuteNonQuery();
            db.SetQueryText("insert into example_item (name) values (" + db.ParamPrefix + "name)");
            foreach (string name in names)
            {
                db.AddParameters(new[] { NameParameter(db, name) });
                db.ExecuteNonQuery();
            }
            db.CommitTransaction();
            if (db.status.errcode != 0)
                Console.WriteLine("Commit: " + db.status.errcode + " " + db.status.errmesg);
            db.Close();

            db = MQSConnection.GetInstance();
            db.SetQueryText(db.GetQueryText(1));
            using (IDataReader rows = db.ExecQuery())
            {
                while (rows.Read())
                    Console.WriteLine(rows["id"] + " " + rows["name"]);
            }

            db.SetQueryText("insert into example_item (name) values (" + db.ParamPrefix + "name)");
            // DBNull.Value breaks the not null rule on name, so this insert should fail and its
            // status is printed.
            db.AddParameters(new[] { NameParameter(db, DBNull.Value) });
            db.ExecuteNonQuery();
            Console.WriteLine("Failed insert: " + db.status.errcode + " " + db.status.errmesg);
            db.Close();
        }

        static IDataParameter NameParameter(MQSConnection db, object name)
        {
            IDataParameter parameter = db.CreateParameter();
            parameter.ParameterName = "name";
            parameter.Value = name;
            return parameter;
        }
    }
}
