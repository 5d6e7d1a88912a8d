/*
 * Converts a DataTable into a list of dynamic objects, one per row with a property per column. It
 * also copies a table into a new one that has an extra column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;

namespace Quavador.Libraries.Utilities
{
    public static class DataTableExtensions
    {
        public static List<dynamic> AsDynamicList(this DataTable table)
        {
            IList<dynamic> dynamicList = new List<dynamic>();

            // Each row becomes an ExpandoObject whose members are the column names, e.g. columns
            // Id and Name give row.Id and row.Name. Null cells stay DBNull.Value and are not
            // converted to null.
            foreach (DataRow row in table.Rows)
            {
                IDictionary<string, dynamic> expando = new ExpandoObject();

                foreach (DataColumn col in row.Table.Columns)
                    expando.Add(col.ColumnName, row[col.ColumnName]);

                dynamicList.Add(expando);
            }
            return dynamicList.ToList();
        }

        /// <summary>
        /// Clone copies only the schema, so the rows are imported one by one afterwards. If colName
        /// already exists, no column is added and colType is ignored. In the imported rows the new
        /// column holds its default, which is DBNull unless a default is set.
        /// </summary>
        public static DataTable CloneAndAddColumn(this DataTable dt, string colName, Type colType)
        {
            DataTable clone = dt.Clone();
            if (!clone.Columns.Contains(colName))
            {
                 
                clone.Columns.Add(colName, colType);
                if (colType == typeof(string))
                {
                    clone.Columns[colName].MaxLength = int.MaxValue;
                }

            }
            foreach (DataRow dr in dt.Rows)
            {
                clone.ImportRow(dr);
            }
            return clone;
        }
    }
}
