using System;
using System.Data;

namespace Quavador.Libraries.Utilities
{
    public static class DataSetExtensions
    {
        /// <summary>
        /// Extension method to add relationship between two data tables within a set
        /// </summary>
        /// <param name="dataSet">The dataset this extension method works against</param>
        /// <param name="relationName">The name of the new relationship</param>
        /// <param name="parentTable">The table on the 1 side of a 1 to many relationship</param>
        /// <param name="childTable">The table on the many side of the relationship</param>
        /// <param name="parentColumn">The field name that relates the parent table to the child</param>
        /// <param name="childColumn">The field name on the child table that relates to the parent table</param>
        /// <param name="enforceConstraint">If true new rows cannot be inserted without the relationship being established first</param>
        public static void CreateRelation(this DataSet dataSet, string relationName, string parentTable, string childTable, string parentColumn, string childColumn, bool enforceConstraint = false)
        {
            // The Tables and Columns indexers return null for an unknown name rather than
            // throwing, which is why each lookup is checked.
            DataTable parentDataTable =
              dataSet.Tables[parentTable];
            if (parentDataTable == null)
                throw new Exception("No data table named "
                                    + parentTable + " was present in your dataset, add it first");

            DataTable childDataTable = dataSet.Tables[childTable];
            if (childDataTable == null)
                throw new Exception("No data table named "
                                    + childTable + " was present in your dataset, add it first");


            DataColumn parentDataColumn =
              parentDataTable.Columns[parentColumn];
            if (parentDataColumn == null)
                throw new Exception(
                  "The datatable "
                  + parentTable + " does not contain a column "
                  + parentColumn);

            DataColumn childDataColumn =
              childDataTable.Columns[childColumn];

            if (childDataColumn == null)
                throw new Exception(
                  "The datatable "
                  + childTable + " does not contain a column "
                  + childColumn);

            // With enforceConstraint true, the relation also adds a unique constraint on the
            // parent column and a foreign key on the child. Adding fails if the relation name
            // already exists or if existing rows break those constraints.
            dataSet.Relations.Add(
              new DataRelation(relationName,
                               parentDataColumn, childDataColumn, enforceConstraint));
        }

    }
}
