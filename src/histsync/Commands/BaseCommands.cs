/*
 * Imports CSV package files into the database and also runs two housekeeping tasks. Each
 * CSVCommand subclass names its DataTable type through CSVTableAttribute, and the base constructor
 * creates that table. Execute then reads zalvilor_{Id}.csv into the table, creates the #csvdata
 * table on the shared ZalviLorSQL connection and bulk copies the rows inside the current
 * transaction. Last, it calls the subclass's SqlImport, which moves the staged rows into the
 * history data. DbMaintananceCommand and ArchiveLogsCommand report failure by returning false
 * instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using ACE = ZalviLor;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Aoc;

namespace ZalviLor.Commands
{
    /// <summary>
    /// Marks a CSVCommand subclass with the table type its CSV is loaded into, one per class; the
    /// lookup in CSVCommand also finds it when it is set on a base class.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false)]
    public class CSVTableAttribute : Attribute
    {
        /// <summary>
        /// The named type needs a public parameterless constructor, must implement ICSVDataTable
        /// and must derive from DataTable, because CSVCommand creates it by reflection and casts it
        /// to both.
        /// </summary>
        public readonly Type CSVTableType;

        public CSVTableAttribute(Type type)
        {
            this.CSVTableType = type;
        }
    }

    /// <summary>
    /// Parses csv files into a database table
    /// </summary>
    public abstract class CSVCommand : HistCommand
    {
        /// <summary>
        /// Implemented by each command to import the loaded csv table into the history data
        /// </summary>
        abstract protected void SqlImport();
        protected ICSVDataTable CSVData;

        public CSVCommand()
        {
            // First throws when the concrete command has no CSVTableAttribute, so every subclass
            // needs one.
            var att = this.GetType().GetCustomAttributes(true).Where(x=> x is CSVTableAttribute).First() as CSVTableAttribute;
            CSVData = Activator.CreateInstance(att.CSVTableType) as ICSVDataTable;
            // The leading # makes this a SQL Server temporary table, visible only to the
            // connection that creates it, so the bulk copy and SqlImport must use that same
            // ZalviLorSQL connection.
            CSVData.TableName = "#csvdata";
        }
        
        public override bool Execute()
        {
            Logger.WriteInfo("import zalvilor_{0} into database", this.Id);
            var package_file = string.Format("zalvilor_{0}.csv", this.Id);
            // The file name is relative, so it is looked up in the current directory.
            CsvUtil.ReadFromCsvData(CSVData, package_file);
            ZalviLorSQL db = ZalviLorSQL.Instance;
            // The table must exist before the bulk copy, and SqlImport reads the rows the copy
            // staged, so these steps cannot be reordered; an exception from any of them propagates
            // and true is returned only after all succeed.
            db.CreateCSVTable(CSVData);
            SqlUtils.BulkCopy((DataTable)CSVData, db.Connection, db.Transaction);
            SqlImport();

            Logger.WriteInfo("success to import zalvilor_{0}", this.Id);
            return true;
        }
    }

    [CSVTable(typeof(ACE.ZalviLorCommonDataSet.CSVDailyDataTable))]
    public class DailyCommand : CSVCommand
    {
        public string StockExchanges { get; set; }

        protected override void SqlImport()
        {
            ZalviLorSQL db = ZalviLorSQL.Instance;
            db.Queries.ImportDaily(StockExchanges, true);
        }
    }

    [CSVTable(typeof(ACE.ZalviLorCommonDataSet.CSVCalcParamsDataTable))]
    public class CalcParamCommand : CSVCommand
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        protected override void SqlImport()
        {
            ZalviLorSQL db = ZalviLorSQL.Instance;
            db.Queries.ImportCalcParams();
        }
    }

    [CSVTable(typeof(ACE.ZalviLorCommonDataSet.CSVBondVDataTable))]
    public class BondvCommand : CSVCommand
    {
        protected override void SqlImport()
        {
            ZalviLorSQL db = ZalviLorSQL.Instance;
            db.Queries.ImportBondv();
        }
    }

    [CSVTable(typeof(ACE.ZalviLorCommonDataSet.CSVDividendsDataTable))]
    public class DividendsCommand : CSVCommand
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        protected override void SqlImport()
        {
            ZalviLorSQL db = ZalviLorSQL.Instance;
            db.Queries.ImportDividends();
        }
    }

    [CSVTable(typeof(ACE.ZalviLorCommonDataSet.CSVYahooDataTable))]
    public class YahooCommand : CSVCommand
    {
        public string    Symbol { get; set; }
        public DateTime  Start { get; set; }
        public DateTime  End { get; set; }

        protected override void SqlImport()
        {
            ZalviLorSQL db = ZalviLorSQL.Instance;
            // The exchange passed to the import is always NYSE, whatever the symbol.
            db.Queries.ImportYahoo(Symbol, "NYSE");
        }
    }
    [CSVTable(typeof(ACE.ZalviLorCommonDataSet.CSVIntraDayDataTable))]
    public class IntraDayCommand : CSVCommand
    {
        public DateTime Date { get; set; }

        protected override void SqlImport()
        {
            ZalviLorSQL db = ZalviLorSQL.Instance;
            db.Queries.ImportIntraDay(this.Date);
        }
    }
    [CSVTable(typeof(ACE.ZalviLorCommonDataSet.CSVTaseSecListDataTable))]
    public class TaseSecListCommand : CSVCommand
    {
        public DateTime Date { get; set; }

        protected override void SqlImport()
        {
            ZalviLorSQL db = ZalviLorSQL.Instance;
            db.Queries.ImportTaseSecList();
        }
    }

    /// <summary>
    /// executes the database maintenance stored procedure
    /// </summary>
    public class DbMaintananceCommand : HistCommand
    {
        public override bool Execute()
        {
            var connection = ZalviLorSQL.Instance.NewSqlConnection();
            try
            {   
                connection.Open();
                var cmd = new SqlCommand("EXEC _spMaintanance", connection);
                //set no timeout
                cmd.CommandTimeout = Int32.MaxValue;
                cmd.ExecuteNonQuery();                
            }
            catch (Exception ex)
            {
                // A failure while opening or executing is logged and turned into false; the
                // finally block closes the connection in both cases.
                Logger.WriteError("_spRecreateIndexes failed with error {0}", ex);
                return false;
            }
            finally
            {
                connection.Close();
            }
            return true;
        }
    }

    public class ArchiveLogsCommand : HistCommand
    {
        public override bool Execute()
        {
            string logsdir = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "logs");
            try
            {
                //move log files to logs folder
                if(!System.IO.Directory.Exists(logsdir))
                    System.IO.Directory.CreateDirectory(logsdir);
                // Only files directly in the current directory whose names contain an underscore
                // and end in .log are matched.
                var files = System.IO.Directory.GetFiles(System.IO.Directory.GetCurrentDirectory(), "*_*.log");
                // File.Move throws when a file of that name is already in logs, which ends the
                // loop; files moved before that stay moved and the method returns false.
                foreach(var f in files)
                    System.IO.File.Move(f, Path.Combine(logsdir, new FileInfo(f).Name));
            }
            catch(Exception ex)
            {
                Logger.WriteError("Copy logs to {0} failed with error {1}", logsdir, ex);
                return false;
            }
            return true;
        }
    }
}
