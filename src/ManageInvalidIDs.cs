using System;
using System.Collections.Generic;
using EF5.DataTables;
using System.Data.Common;
using EF5;
using EF5.FileSecurity;
using System.Data.SqlServerCe;

namespace EARfit5.ConvertSDFToNoSQL
{
    /// <summary>
    /// Check for duplicate ids and assignd new values as required
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ManageInvalidIDs<T>
    {
        /// <summary>
        /// Last new id given; the next row with the default id gets the one after it.
        /// </summary>
        private T lastValue;

        public T Update(T id, EF5DataRowCollection rows, string columnName)
        {
            // A default value (zero for numbers) marks the id as invalid and needing replacement.
            if (id.Equals(default(T)))
            {
                //If this is the firest row with invalid id
                if (lastValue.Equals(default(T)))
                {
                    //Search the existing list to find the last id
                    foreach (EF5DataRow row in rows)
                    {
                        // Takes the highest id found in the rows; if every row holds the default,
                        // lastValue stays the default.
                        T rowId = (T)row[columnName];
                        if (Comparer<T>.Default.Compare(rowId, lastValue) > 0)
                            lastValue = rowId;
                    }
                }
                //Assign new id to this row
                id = (T)Convert.ChangeType(Convert.ToInt64(lastValue) + 1, typeof(T));
                // Stored for the next call, so each invalid id gets an id that no row holds.
                lastValue = id;
            }
            return id;
        }
    }
}
