using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace ZalviLor.Commands
{
    /// <summary>
    /// a data table loaded from a csv file
    /// </summary>
    public interface ICSVDataTable
    {
        string TableName { get; set; }
    }

    public static class CsvUtil
    {
        /// <summary>
        /// the header row gives the columns, each other row a DataRow
        /// </summary>
        public static void ReadFromCsvData(ICSVDataTable table, string file)
        {
            var data = (DataTable)table;
            var lines = File.ReadAllLines(file).Where(x => x.Trim().Length > 0).ToArray();
            foreach (var name in lines[0].Split(','))
                data.Columns.Add(name.Trim());
            foreach (var line in lines.Skip(1))
                data.Rows.Add(line.Split(','));
        }
    }

    public static class SqlUtils
    {
        public static void BulkCopy(DataTable table, SqlConnection connection, SqlTransaction transaction)
        {
            using (var bulk = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, transaction))
            {
                bulk.DestinationTableName = table.TableName;
                bulk.WriteToServer(table);
            }
        }
    }
}
