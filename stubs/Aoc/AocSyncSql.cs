// Stand-in for the maker's Aoc library: the package state of a zalvilor database.
using System;
using System.Data;
using System.Data.SqlClient;
using Mono.Data.Sqlite;

namespace Aoc
{
    public class AocSyncSql : IDisposable
    {
        readonly IDbConnection connection_;

        public AocSyncSql(string connectionString)
        {
            ConnectionString = connectionString;
            if (connectionString.IndexOf("Initial Catalog", StringComparison.OrdinalIgnoreCase) >= 0)
                connection_ = new SqlConnection(connectionString);
            else
                connection_ = new SqliteConnection(connectionString + ";Enlist=N"); // not in a transaction that a WCF call leaves current
        }

        public string ConnectionString { get; private set; }

        /// <summary>the last applied package: MAX(UpdateId) of table Packages, 0 when empty</summary>
        public int GetLastPackageId()
        {
            connection_.Open();
            try
            {
                using (var cmd = connection_.CreateCommand())
                {
                    cmd.CommandText = "SELECT MAX(UpdateId) FROM Packages";
                    var id = cmd.ExecuteScalar();
                    return id == null || id == DBNull.Value ? 0 : Convert.ToInt32(id);
                }
            }
            finally
            {
                connection_.Close();
            }
        }

        public void Dispose()
        {
            connection_.Dispose();
        }
    }
}
