/*
 * Wraps one SqlCommand set up as a stored-procedure call on a connection the caller supplies. The
 * AddParameter overloads each append a typed parameter and return the builder so calls can be
 * chained, and SetText supplies the procedure name. Each Execute method adds its own @Result
 * return-value parameter and then runs the command. Most of them then throw
 * SqlCommandErrorResultException when that return value is positive, and they treat zero, negative
 * and NULL as success.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

#endregion

namespace Flower.SqlServer
{
	public sealed class SqlCommandBuilder : IDisposable
	{
		#region Fields

		/// <summary>
		/// The single command that every parameter and execute call works on; the builder owns it
		/// and disposes it.
		/// </summary>
		private readonly SqlCommand _command;

		#endregion

		#region Constructors

		/// <summary>
		/// The builder never opens the connection, so it must already be open when an execute
		/// method runs.
		/// </summary>
		public SqlCommandBuilder(SqlConnection connection)
		{
			this._command = new SqlCommand
			{
				Connection = connection,
				CommandType = CommandType.StoredProcedure
			};
		}

		#endregion

		#region Methods

		public SqlCommandBuilder AddParameterNull(string name)
		{
			// AddWithValue with DBNull leaves the SQL type to be inferred, unlike the explicitly
			// typed overloads below.
			this._command.Parameters.AddWithValue(name, DBNull.Value).Direction = ParameterDirection.Input;
			return this;
		}

		public SqlCommandBuilder AddParameter(string name, int value)
		{
			this._command.Parameters.Add(name, SqlDbType.Int).Value = value;
			return this;
		}

		public SqlCommandBuilder AddParameter(string name, long value)
		{
			this._command.Parameters.Add(name, SqlDbType.BigInt).Value = value;
			return this;
		}

		public SqlCommandBuilder AddParameter(string name, string value)
		{
			// A null string is sent as DBNull so the procedure sees SQL NULL; the object cast
			// gives both branches of the conditional a common type.
			this._command.Parameters.Add(name, SqlDbType.NVarChar).Value = value == null ? (object)DBNull.Value : value;
			return this;
		}

		public SqlCommandBuilder AddParameter(string name, Guid value)
		{
			this._command.Parameters.Add(name, SqlDbType.UniqueIdentifier).Value = value;
			return this;
		}

		public SqlCommandBuilder AddParameter(string name, DateTime value)
		{
			// Clamps the value into the SQL datetime range. For example, DateTime.MinValue lies
			// below that range, so it is sent as SqlDateTime.MinValue rather than being rejected
			// when the command runs.
			if (value < SqlDateTime.MinValue.Value)
				value = SqlDateTime.MinValue.Value;
			else if (value > SqlDateTime.MaxValue.Value)
				value = SqlDateTime.MaxValue.Value;

			this._command.Parameters.Add(name, SqlDbType.DateTime).Value = value;
			return this;
		}

		public SqlCommandBuilder AddParameter(string name, DateTime? value)
		{
			// Same clamping as the non-nullable overload; a null value skips it and is sent as
			// DBNull.
			if (value != null)
			{
				if (value < SqlDateTime.MinValue.Value)
					value = SqlDateTime.MinValue.Value;
				else if (value > SqlDateTime.MaxValue.Value)
					value = SqlDateTime.MaxValue.Value;
			}

			this._command.Parameters.Add(name, SqlDbType.DateTime).Value = value ?? (object)DBNull.Value;
			return this;
		}

		public SqlCommandBuilder AddParameter(string name, byte[] value)
		{
			// A null array becomes SQL NULL.
			this._command.Parameters.Add(name, SqlDbType.VarBinary).Value = value ?? (object)DBNull.Value;
			return this;
		}

		public SqlCommandBuilder AddParameter<T>(string name, IEnumerable<T> value)
		{
			// Builds a one-column table named Value for a table-valued parameter. For example,
			// AddParameter("@Ids", new[] { 1, 2 }) gives two rows and the type dbo.TIntSet.
			DataTable table = new DataTable();
			table.Columns.Add("Value", typeof(T));

			foreach (T item in value)
			{
				table.Rows.Add(item);
			}


			SqlParameter parameter = this._command.Parameters.AddWithValue(name, table);

			// Structured together with TypeName marks the parameter as table-valued, so the
			// user-defined table type named below must exist in the database.
			parameter.SqlDbType = SqlDbType.Structured;

			// Only int, long, string and Guid map to a table type; any other T throws
			// InvalidOperationException.
			if (typeof(T) == typeof(int))
				parameter.TypeName = "dbo.TIntSet";
			else if (typeof(T) == typeof(long))
				parameter.TypeName = "dbo.TBigIntSet";
			else if (typeof(T) == typeof(string))
				parameter.TypeName = "dbo.TNVarcharSet";
			else if (typeof(T) == typeof(Guid))
				parameter.TypeName = "dbo.TUniqueIdentifierSet";
			else
				throw new InvalidOperationException(String.Format("Type {0} is not supported.", typeof(T).FullName));

			return this;
		}

		public SqlCommandBuilder AddParameter(string name, Action<DataTableBuilder> value, string typeName)
		{
			DataTableBuilder builder = new DataTableBuilder();
			// The callback defines the columns and rows, which must match the table type named by
			// typeName in both order and type.
			value(builder);

			DataTable table = builder.Build();

			SqlParameter parameter = this._command.Parameters.AddWithValue(name, table);

			parameter.SqlDbType = SqlDbType.Structured;
			parameter.TypeName = typeName;

			return this;
		}

		public SqlCommandBuilder SetText(string text)
		{
			// Because CommandType is StoredProcedure, the text is the procedure name rather than a
			// SQL statement.
			this._command.CommandText = text;
			return this;
		}

		/// <summary>
		/// Executes the procedure and returns its return value as an integer.
		/// </summary>
		/// <returns>The return value of the procedure.</returns>
		public int ExecuteIntFunction()
		{
			// Returns the procedure's return value itself and never raises
			// SqlCommandErrorResultException, unlike Execute.
			SqlParameter result = this._command.Parameters.Add(new SqlParameter
			{
				ParameterName = "@Result",
				Direction = ParameterDirection.ReturnValue,
				SqlDbType = SqlDbType.Int
			});

			// Execute function.
			this._command.ExecuteNonQuery();

			return (int)result.Value;
		}

		/// <summary>
		/// Executes the procedure and returns its return value as a long integer.
		/// </summary>
		/// <returns>The return value of the procedure.</returns>
		public long ExecuteLongFunction()
		{
			SqlParameter result = this._command.Parameters.Add(new SqlParameter
			{
				ParameterName = "@Result",
				Direction = ParameterDirection.ReturnValue,
				SqlDbType = SqlDbType.BigInt
			});

			// Execute function.
			this._command.ExecuteNonQuery();

			return (long)result.Value;
		}

		/// <summary>
		/// Executes the procedure and returns its return value as a string.
		/// </summary>
		/// <returns>The return value of the procedure, or null.</returns>
		public string ExecuteStringFunction()
		{
			SqlParameter result = this._command.Parameters.Add(new SqlParameter
			{
				ParameterName = "@Result",
				Direction = ParameterDirection.ReturnValue,
				SqlDbType = SqlDbType.NVarChar
			});

			// Execute function.
			this._command.ExecuteNonQuery();

			return result.Value is DBNull ? null : (string)result.Value;
		}

		/// <summary>
		/// Executes a procedure that sets a BIGINT output parameter, whose name is provided as an argument to this method.
		/// A positive return value of the procedure raises a <see cref="SqlCommandErrorResultException"/>.
		/// </summary>
		/// <returns>The value of the output parameter, or 0 when it is null.</returns>
		public long ExecuteLongOutParamProcedure(string outParamName)
		{
			SqlParameter result = this._command.Parameters.Add(new SqlParameter
			{
				ParameterName = "@Result",
				Direction = ParameterDirection.ReturnValue,
				SqlDbType = SqlDbType.Int
			});

			SqlParameter id = this._command.Parameters.Add(new SqlParameter
			{
				ParameterName = outParamName,
				Direction = ParameterDirection.Output,
				SqlDbType = SqlDbType.BigInt
			});

			// Execute procedure.
			this._command.ExecuteNonQuery();

			// A NULL return value counts as 0. Only a positive value is an error, so a negative
			// code passes and the output value is still returned.
			int returnValue = result.Value is DBNull ? 0 : (int)result.Value;

			if (returnValue > 0)
				throw new SqlCommandErrorResultException(returnValue);

			return id.Value is DBNull ? 0 : (long)id.Value;
		}

		public IEnumerable<T> ExecuteReader<T>(Func<SqlDataReader, T> map)
		{
			// This is an iterator: the command runs only when the result is enumerated, not when
			// this method is called.
			SqlParameter result = this._command.Parameters.Add(new SqlParameter
			{
				ParameterName = "@Result",
				Direction = ParameterDirection.ReturnValue,
				SqlDbType = SqlDbType.Int
			});

			using (SqlDataReader sqlDataReader = this._command.ExecuteReader())
			{
				while (sqlDataReader.Read())
				{
					yield return map(sqlDataReader);
				}
			}

			// The return value is filled in only after the reader closes, so the check runs after
			// the using block. If the caller stops enumerating early, this check is never reached.
			int returnValue = result.Value is DBNull ? 0 : (int)result.Value;

			if (returnValue > 0)
				throw new SqlCommandErrorResultException(returnValue);
		}



		public void ExecuteReaderWithAction(Action<SqlDataReader> action)
		{
			SqlParameter result = this._command.Parameters.Add(new SqlParameter
			{
				ParameterName = "@Result",
				Direction = ParameterDirection.ReturnValue,
				SqlDbType = SqlDbType.Int
			});

			using (SqlDataReader sqlDataReader = this._command.ExecuteReader())
			{
				while (sqlDataReader.Read())
				{
					// Unlike ExecuteReader, this runs at once and reaches the return-value check
					// after every row has been passed to the action.
					action(sqlDataReader);
				}
			}

			int returnValue = result.Value is DBNull ? 0 : (int)result.Value;

			if (returnValue > 0)
				throw new SqlCommandErrorResultException(returnValue);
		}

		public T ExecuteSingleRow<T>(Func<SqlDataReader, T> map)
		{
			SqlParameter result = this._command.Parameters.Add(new SqlParameter
			{
				ParameterName = "@Result",
				Direction = ParameterDirection.ReturnValue,
				SqlDbType = SqlDbType.Int
			});

			T data;

			using (SqlDataReader sqlDataReader = this._command.ExecuteReader())
			{
				// Only the first row is mapped and any further rows are ignored; an empty result
				// gives default(T), such as null for reference types.
				data = sqlDataReader.Read() ? map(sqlDataReader) : default(T);
			}

			int returnValue = result.Value is DBNull ? 0 : (int)result.Value;

			if (returnValue > 0)
				throw new SqlCommandErrorResultException(returnValue);

			return data;
		}

		public void Execute()
		{
			// Any result sets are discarded; only the return value is checked.
			SqlParameter result = this._command.Parameters.Add(new SqlParameter
			{
				ParameterName = "@Result",
				Direction = ParameterDirection.ReturnValue,
				SqlDbType = SqlDbType.Int
			});

			// Execute procedure.
			this._command.ExecuteNonQuery();

			int returnValue = result.Value is DBNull ? 0 : (int)result.Value;

			if (returnValue > 0)
				throw new SqlCommandErrorResultException(returnValue);
		}

		public int ExecuteInt()
		{
			// ExecuteScalar yields the first column of the first row. That value is returned only
			// after the return value passes the check, so an error code takes precedence over it.
			SqlParameter result = this._command.Parameters.Add(new SqlParameter
			{
				ParameterName = "@Result",
				Direction = ParameterDirection.ReturnValue,
				SqlDbType = SqlDbType.Int
			});

			// Execute function.
			object scalar = this._command.ExecuteScalar();

			int returnValue = result.Value is DBNull ? 0 : (int)result.Value;

			if (returnValue > 0)
				throw new SqlCommandErrorResultException(returnValue);

			// ExecuteScalar gives null for an empty result and DBNull for a NULL value; both give 0.
			return scalar == null || scalar is DBNull ? 0 : (int)scalar;
		}

		public long ExecuteLong()
		{
			SqlParameter result = this._command.Parameters.Add(new SqlParameter
			{
				ParameterName = "@Result",
				Direction = ParameterDirection.ReturnValue,
				SqlDbType = SqlDbType.Int
			});

			// Execute function.
			object scalar = this._command.ExecuteScalar();

			int returnValue = result.Value is DBNull ? 0 : (int)result.Value;

			if (returnValue > 0)
				throw new SqlCommandErrorResultException(returnValue);

			// The scalar must already be a long; an int column fails the unboxing cast. An empty
			// result (null) or a NULL value gives 0.
			return scalar == null || scalar is DBNull ? 0 : (long)scalar;
		}

		public string ExecuteString()
		{
			SqlParameter result = this._command.Parameters.Add(new SqlParameter
			{
				ParameterName = "@Result",
				Direction = ParameterDirection.ReturnValue,
				SqlDbType = SqlDbType.Int
			});

			// Execute function.
			object scalar = this._command.ExecuteScalar();

			int returnValue = result.Value is DBNull ? 0 : (int)result.Value;

			if (returnValue > 0)
				throw new SqlCommandErrorResultException(returnValue);

			// An empty result gives a null scalar, and the cast keeps it null, so both no row and
			// a NULL value return null.
			return scalar is DBNull ? null : (string)scalar;
		}

		#endregion

		#region Implementation of IDisposable

		public void Dispose()
		{
			// Only the command is disposed; the connection stays with the caller.
			this._command.Dispose();
		}

		#endregion
	}
}
