using System.Data;
using ZalviLor.Commands;

namespace ZalviLor
{
    /// <summary>
    /// the csv tables of the import commands; their columns come from the csv header
    /// </summary>
    public class ZalviLorCommonDataSet : DataSet
    {
        public class CSVDailyDataTable : DataTable, ICSVDataTable { }
        public class CSVCalcParamsDataTable : DataTable, ICSVDataTable { }
        public class CSVBondVDataTable : DataTable, ICSVDataTable { }
        public class CSVDividendsDataTable : DataTable, ICSVDataTable { }
        public class CSVYahooDataTable : DataTable, ICSVDataTable { }
        public class CSVIntraDayDataTable : DataTable, ICSVDataTable { }
        public class CSVTaseSecListDataTable : DataTable, ICSVDataTable { }
    }
}
