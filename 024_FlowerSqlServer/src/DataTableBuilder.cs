/*
 * Builds a DataTable fluently. Column calls define typed columns, Rows turns each item into one
 * row through its cell functions, and Build returns that same table instance.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;

#endregion

namespace Flower.SqlServer
{
	public sealed class DataTableBuilder
	{
		private readonly DataTable _table = new DataTable();

		public DataTableBuilder Column<T>(string name)
		{
			this._table.Columns.Add(name, typeof(T));
			return this;
		}

		public DataTableBuilder Rows<T>(IEnumerable<T> items, params Func<T, object>[] cells)
		{
			object[] row = new object[cells.Length];

			foreach (T item in items)
			{
				for (int i = 0; i < cells.Length; i++)
				{
					// The i-th function fills the i-th column, so the functions must follow the
					// order of the Column calls.
					row[i] = cells[i](item);
				}
				this._table.Rows.Add(row);
			}

			return this;
		}

		public DataTable Build()
		{
			return this._table;
		}
	}
}
