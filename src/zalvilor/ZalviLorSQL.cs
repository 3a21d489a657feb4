/*
 * Holds one process-wide Sql Server access object, reached through Instance once Init has set it
 * up. ExecuteCommandWithTransaction opens a connection and transaction, stores both on the
 * instance, and runs the command. The command's database work goes through Execute and so joins
 * that transaction, and the command's result decides commit or rollback. ZalviLorQueries turns
 * each import call into a parameterized EXEC on the same instance.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using ZalviLor.Commands;

namespace ZalviLor
{
    /// <summary>
    /// Sql Server access of the commands
    /// </summary>
    public class ZalviLorSQL
    {
        static ZalviLorSQL instance_;

        public static void Init(string connectionString)
        {
            instance_ = new ZalviLorSQL { ConnectionString = connectionString };
            // Queries keeps a back-reference to the instance, so each call uses whatever
            // Connection and Transaction are current at that moment.
            instance_.Queries = new ZalviLorQueries(instance_);
        }

        public static ZalviLorSQL Instance
        {
            get { return instance_; }
        }

        public string ConnectionString { get; set; }
        public SqlConnection Connection { get; private set; }
        public SqlTransaction Transaction { get; private set; }
        public ZalviLorQueries Queries { get; private set; }

        public SqlConnection NewSqlConnection()
        {
            return new SqlConnection(ConnectionString);
        }

        /// <summary>
        /// executes cmd within a transaction, committed when it succeeds
        /// </summary>
        public bool ExecuteCommandWithTransaction(HistCommand cmd)
        {
            // The using statement keeps the connection object it opened, so clearing the
            // Connection property in finally does not prevent its disposal. Because the connection
            // and transaction live in shared properties, an instance can run only one command at a
            // time.
            using (Connection = NewSqlConnection())
            {
                Connection.Open();
                Transaction = Connection.BeginTransaction();
                try
                {
                    var ok = cmd.Execute();
                    if (ok)
                        Transaction.Commit();
                    else
                        Transaction.Rollback();
                    return ok;
                }
                catch
                {
                    Transaction.Rollback();
                    throw;
                }
                finally
                {
                    Transaction = null;
                    Connection = null;
                }
            }
        }

        /// <summary>
        /// creates the temp table of the csv data, an nvarchar(max) column for each of its columns
        /// </summary>
        public void CreateCSVTable(ICSVDataTable table)
        {
            // For columns Date and Close this builds CREATE TABLE <name> ([Date] nvarchar(max),
            // [Close] nvarchar(max)).
            var columns = ((DataTable)table).Columns.Cast<DataColumn>().Select(x => "[" + x.ColumnName + "] nvarchar(max)");
            Execute(string.Format("CREATE TABLE {0} ({1})", table.TableName, string.Join(", ", columns)));
        }

        internal void Execute(string sql, params object[] args)
        {
            using (var cmd = new SqlCommand(sql, Connection, Transaction))
            {
                // A timeout of 0 removes the time limit, so long imports are not cut off.
                cmd.CommandTimeout = 0;
                for (int i = 0; i < args.Length; ++i)
                    cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// the import stored procedures of the database
    /// </summary>
    public class ZalviLorQueries
    {
        readonly ZalviLorSQL db_;

        internal ZalviLorQueries(ZalviLorSQL db)
        {
            db_ = db;
        }

        void Exec(string procedure, params object[] args)
        {
            // Parameters are numbered by position, so Exec("ImportYahoo", a, b) runs EXEC
            // ImportYahoo @p0, @p1. A call with no arguments sends only the procedure name.
            db_.Execute("EXEC " + procedure + " " + string.Join(", ", args.Select((x, i) => "@p" + i)), args);
        }

        public void ImportDaily(string stockExchanges, bool update) { Exec("ImportDaily", stockExchanges, update); }
        public void ImportCalcParams() { Exec("ImportCalcParams"); }
        public void ImportBondv() { Exec("ImportBondv"); }
        public void ImportDividends() { Exec("ImportDividends"); }
        public void ImportYahoo(string symbol, string exchange) { Exec("ImportYahoo", symbol, exchange); }
        public void ImportIntraDay(DateTime? date) { Exec("ImportIntraDay", date); }
        public void ImportTaseSecList() { Exec("ImportTaseSecList"); }
    }
}
