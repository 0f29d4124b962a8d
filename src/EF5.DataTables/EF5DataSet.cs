using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace EF5.DataTables
{
    /// <summary>
    /// The tables loaded from one legacy database file. Table and column names are found without
    /// regard to case, as a DataSet finds them.
    /// </summary>
    public class EF5DataSet
    {
        public EF5DataSet(DataSet dataSet)
        {
            Tables = new EF5DataTableCollection(dataSet.Tables);
        }

        public EF5DataTableCollection Tables { get; private set; }
    }

    /// <summary>
    /// The tables of an EF5DataSet, by name; a name that is not there gives null.
    /// </summary>
    public class EF5DataTableCollection
    {
        private readonly DataTableCollection _tables;

        internal EF5DataTableCollection(DataTableCollection tables)
        {
            _tables = tables;
        }

        public EF5DataTable this[string name]
        {
            get
            {
                DataTable table = _tables[name];
                return table == null ? null : new EF5DataTable(table);
            }
        }

        public int Count
        {
            get { return _tables.Count; }
        }
    }

    /// <summary>
    /// One loaded table.
    /// </summary>
    public class EF5DataTable
    {
        public EF5DataTable(DataTable table)
        {
            Rows = new EF5DataRowCollection(table.Rows);
        }

        public EF5DataRowCollection Rows { get; private set; }
    }

    /// <summary>
    /// The rows of an EF5DataTable, in the order they were loaded.
    /// </summary>
    public class EF5DataRowCollection : IEnumerable<EF5DataRow>
    {
        private readonly DataRowCollection _rows;

        internal EF5DataRowCollection(DataRowCollection rows)
        {
            _rows = rows;
        }

        public int Count
        {
            get { return _rows.Count; }
        }

        public IEnumerator<EF5DataRow> GetEnumerator()
        {
            foreach (DataRow row in _rows)
            {
                yield return new EF5DataRow(row);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One row; a missing value is DBNull.Value.
    /// </summary>
    public class EF5DataRow
    {
        private readonly DataRow _row;

        internal EF5DataRow(DataRow row)
        {
            _row = row;
        }

        public object this[string column]
        {
            get { return _row[column]; }
        }

        public object[] ItemArray
        {
            get { return _row.ItemArray; }
        }
    }
}
