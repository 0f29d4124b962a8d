using System;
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
        /// Last id seen; a row with the default id reuses it.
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
                        // Takes the first non-default id found in the rows; if every row holds the
                        // default, lastValue stays the default.
                        lastValue = (T)row[columnName];
                        if (!lastValue.Equals(default(T)))
                            break;
                    }
                }
                //Assign new id to this row
                id = lastValue;
            }
            // Stored for the next call, so a run of invalid ids after a valid id of 7 all become
            // 7.
            lastValue = id;
            return id;
        }
    }
}
