using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Flower.Directory.Data;

namespace Flower.SqlServerDirectory
{
    /// <summary>
    /// Объект-строитель экземпляров всех объектов типа возвращающего результат необходимый для хранения данных директории.
    /// </summary>
    // ReSharper disable UnusedMethodReturnValue.Global
    internal sealed class SqlCommandBuilder : IDisposable
    {
        /// <summary>
        /// Объект комманды используемый для операций в SQL Server.
        /// </summary>
        private readonly SqlCommand _command; 

        /// <summary>
        /// Инициализация нового экземпляра объекта осуществляющего построение SQL комманды.
        /// </summary>
        /// <param name="connection">
        /// Используемое подключение к базе SQL Server
        /// </param>
        public SqlCommandBuilder(SqlConnection connection)
        {
            // Every call built here is a stored procedure call, so CommandText set by SetText must
            // be a procedure name, and the return-value parameter added by the Execute methods
            // reads the procedure's RETURN code.
            _command = new SqlCommand
                {
                    Connection = connection,
                    CommandType = CommandType.StoredProcedure
                };
        }

        /// <summary>
        /// Добавление не определено в качестве входного параметра при определении вызываемой процедуры.
        /// </summary>
        /// <param name="name">
        /// Имя параметра.
        /// </param>
        /// <returns>
        /// Объект-строитель завершающего объект.
        /// </returns>
        public SqlCommandBuilder AddParameterNull(string name)
        {
            // AddWithValue with DBNull leaves the SQL type to be inferred; the parameter is sent
            // as NULL whatever type the procedure declares.
            _command.Parameters.AddWithValue(name, DBNull.Value).Direction = ParameterDirection.Input;
            return this;
        }

        /// <summary>
        /// Добавление целочисленного параметра в список используемых при выполнении запроса.
        /// </summary>
        /// <param name="name">
        /// Имя параметра.
        /// </param>
        /// <param name="value">
        /// Передаваемое значение имени.
        /// </param>
        /// <returns>
        /// Возвращается ссылка на комманду содержащую данный параметр.
        /// </returns>
        public SqlCommandBuilder AddParameter(string name, int value)
        {
            _command.Parameters.Add(name, SqlDbType.Int).Value = value;
            return this;
        }

        /// <summary>
        /// Добавление целочисленного параметра в список используемых при выполнении запроса.
        /// </summary>
        /// <param name="name">
        /// Имя параметра.
        /// </param>
        /// <param name="value">
        /// Передаваемое значение имени.
        /// </param>
        /// <returns>
        /// Возвращается ссылка на комманду содержащую данный параметр.
        /// </returns>
        public SqlCommandBuilder AddParameter(string name, long value)
        {
            _command.Parameters.Add(name, SqlDbType.BigInt).Value = value;
            return this;
        }


        /// <summary>
        /// Добавление строкового параметра в список используемых при выполнении запроса.
        /// </summary>
        /// <param name="name">
        /// Имя параметра.
        /// </param>
        /// <param name="value">
        /// Передаваемое значение имени.
        /// </param>
        /// <returns>
        /// Возвращается ссылка на комманду содержащую данный параметр.
        /// </returns>
        public SqlCommandBuilder AddParameter(string name, string value)
        {
            // A null string is sent as DBNull because a parameter whose Value is null is not sent
            // at all. No size is set, so the length comes from the value.
            _command.Parameters.Add(name, SqlDbType.NVarChar).Value = (object)value ?? DBNull.Value;
            return this;
        }

        /// <summary>
        /// Добавление параметра с типом дата время в список используемых при выполнении запроса.
        /// </summary>
        /// <param name="name">
        /// Имя параметра.
        /// </param>
        /// <param name="value">
        /// Передаваемое значение имени.
        /// </param>
        /// <returns>
        /// Возвращается ссылка на комманду содержащую данный параметр.
        /// </returns>
        public SqlCommandBuilder AddParameter(string name, DateTime value)
        {
            // SQL Server datetime only covers SqlDateTime.MinValue to MaxValue, so out-of-range
            // values are clamped instead of failing at execution. For example, DateTime.MinValue
            // (year 1) becomes 1753-01-01.
            if (value < SqlDateTime.MinValue.Value)
            {
                value = SqlDateTime.MinValue.Value;
            }
            else if (value > SqlDateTime.MaxValue.Value)
            {
                value = SqlDateTime.MaxValue.Value;
            }
            _command.Parameters.Add(name, SqlDbType.DateTime).Value = value;
            return this;
        }

        /// <summary>
        /// Добавление параметра с массивом байт в список используемых при выполнении запроса.
        /// </summary>
        /// <param name="name">
        /// Имя параметра.
        /// </param>
        /// <param name="value">
        /// Передаваемое значение имени.
        /// </param>
        /// <returns>
        /// Возвращается ссылка на комманду содержащую данный параметр.
        /// </returns>
        public SqlCommandBuilder AddParameter(string name, byte[] value)
        {
            // A null array is sent as DBNull for the same reason as the string overload.
            _command.Parameters.Add(name, SqlDbType.VarBinary).Value = (object)value ?? DBNull.Value;
            return this;
        }

        /// <summary>
        /// Добавление табличного параметра целых чисел в список используемых при выполнении запроса.
        /// </summary>
        /// <param name="name">
        /// Имя параметра.
        /// </param>
        /// <param name="value">
        /// Передаваемое значение имени.
        /// </param>
        /// <returns>
        /// Возвращается ссылка на комманду содержащую данный параметр.
        /// </returns>
        public SqlCommandBuilder AddParameter(string name, IEnumerable<int> value)
        {
            // The table's column layout and order must match the server type dbo.TIntSet. An empty
            // sequence sends an empty table, and a null sequence throws while enumerating.
            var tableValue = new DataTable();
            tableValue.Columns.Add("Value", typeof(int));
            foreach (var item in value)
            {
                tableValue.Rows.Add(item);
            }
            // The parameter is marked Structured and given the server type name only after it is
            // added; a table-valued parameter needs both.
            var resultParameter = _command.Parameters.AddWithValue(name, tableValue);
            resultParameter.SqlDbType = SqlDbType.Structured;
            resultParameter.TypeName = "dbo.TIntSet";
            return this;
        } 
        
        /// <summary>
        /// Добавление табличного параметра целых чисел в список используемых при выполнении запроса.
        /// </summary>
        /// <param name="name">
        /// Имя параметра.
        /// </param>
        /// <param name="value">
        /// Передаваемое значение имени.
        /// </param>
        /// <returns>
        /// Возвращается ссылка на комманду содержащую данный параметр.
        /// </returns>
        public SqlCommandBuilder AddParameter(string name, IEnumerable<long> value)
        {
            // The single BIGINT column must match the layout of dbo.TBigIntSet.
            var tableValue = new DataTable();
            tableValue.Columns.Add("Value", typeof(long));
            foreach (var item in value)
            {
                tableValue.Rows.Add(item);
            }
            var resultParameter = _command.Parameters.AddWithValue(name, tableValue);
            resultParameter.SqlDbType = SqlDbType.Structured;
            resultParameter.TypeName = "dbo.TBigIntSet";
            return this;
        }  
        
        /// <summary>
        /// Добавление табличного параметра строк в список используемых при выполнении запроса.
        /// </summary>
        /// <param name="name">
        /// Имя параметра.
        /// </param>
        /// <param name="value">
        /// Передаваемое значение имени.
        /// </param>
        /// <returns>
        /// Возвращается ссылка на комманду содержащую данный параметр.
        /// </returns>
        public SqlCommandBuilder AddParameter(string name, IEnumerable<string> value)
        {
            // Null items become DBNull rows in the single column of dbo.TNVarcharSet.
            var tableValue = new DataTable();
            tableValue.Columns.Add("Value", typeof(string));
            foreach (var item in value)
            {
                tableValue.Rows.Add(item);
            }
            var resultParameter = _command.Parameters.AddWithValue(name, tableValue);
            resultParameter.SqlDbType = SqlDbType.Structured;
            resultParameter.TypeName = "dbo.TNVarcharSet";
            return this;
        } 
        
        /// <summary>
        /// Добавление табличного параметра записей списка контроля доступа в список используемых при выполнении запроса.
        /// </summary>
        /// <param name="name">
        /// Имя параметра.
        /// </param>
        /// <param name="value">
        /// Передаваемое значение имени.
        /// </param>
        /// <returns>
        /// Возвращается ссылка на комманду содержащую данный параметр.
        /// </returns>
        public SqlCommandBuilder AddParameter(string name, IEnumerable<AccessControlEntry> value)
        {
            // Columns are added in the order Role, then Permission, to match
            // dbo.TAccessControlList. The permission enum is sent as its int value.
            var tableValue = new DataTable();
            tableValue.Columns.Add("Role", typeof(string));
            tableValue.Columns.Add("Permission", typeof(int));
            foreach (var item in value)
            {
                tableValue.Rows.Add(item.Role, (int)item.Permission);
            }
            var resultParameter = _command.Parameters.AddWithValue(name, tableValue);
            resultParameter.SqlDbType = SqlDbType.Structured;
            resultParameter.TypeName = "dbo.TAccessControlList";
            return this;
        }

        /// <summary>
        /// Добавление текста выполняемого запроса с указанными параметрами.
        /// </summary>
        /// <param name="text">
        /// Текст запроса.
        /// </param>
        /// <returns>
        /// Возвращается ссылка на комманду содержащую данный параметр.
        /// </returns>
        public SqlCommandBuilder SetText(string text)
        {
            _command.CommandText = text;
            return this;
        }

        /// <summary>
        /// Выполнение комманды с получением результат типа целое число.
        /// </summary>
        /// <returns>
        /// Результат целочисленного типа переданный сервером SQL Server.
        /// </returns>
        public int ExecuteIntFunction()
        {
            // Each Execute method adds its own @Result parameter, so one builder can run only one
            // Execute call. A second call would add a duplicate parameter name.
            var resultParam = _command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@Result",
                    Direction = ParameterDirection.ReturnValue,
                    SqlDbType = SqlDbType.Int
                });
            _command.ExecuteNonQuery();
            // The cast throws if the procedure returns no value.
            return (int)resultParam.Value;
        } 
        
        /// <summary>
        /// Выполнение комманды с получением результат типа целое число.
        /// </summary>
        /// <returns>
        /// Результат целочисленного типа переданный сервером SQL Server.
        /// </returns>
        public long ExecuteLongFunction()
        {
            var resultParam = _command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@Result",
                    Direction = ParameterDirection.ReturnValue,
                    SqlDbType = SqlDbType.BigInt
                });
            _command.ExecuteNonQuery();
            return (long)resultParam.Value;
        }

        /// <summary>
        /// Выполнение комманды с получением результат типа строка.
        /// </summary>
        /// <returns>
        /// Результат строкового типа переданный сервером SQL Server.
        /// </returns>
        public string ExecuteStringFunction()
        {
            // The result is read from the ReturnValue direction, and a SQL Server procedure RETURN
            // can only give an int, so this NVarChar result relies on how the server side supplies
            // it.
            var resultParam = _command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@Result",
                    Direction = ParameterDirection.ReturnValue,
                    SqlDbType = SqlDbType.NVarChar
                });
            _command.ExecuteNonQuery();
            // A NULL result maps to null and not to an empty string.
            if (resultParam.Value is DBNull)
            {
                return null;
            }
            return (string)resultParam.Value;
        }

        /// <summary>
        /// Выполнение хранимой процедуры с получением значения выходного параметра целого типа.
        /// </summary>
        /// <param name="outParamName">
        /// Имя выходного параметра.
        /// </param>
        /// <returns>
        /// Значение выходного параметра полученного в результате вызова хранимой процедуры.
        /// </returns>
        public long ExecuteLongOutParamProcedure(string outParamName)
        {
            var resultParam = _command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@Result",
                    Direction = ParameterDirection.ReturnValue,
                    SqlDbType = SqlDbType.Int
                });
            var outParam = _command.Parameters.Add(new SqlParameter
                {
                    ParameterName = outParamName,
                    Direction = ParameterDirection.Output,
                    SqlDbType = SqlDbType.BigInt
                });
            _command.ExecuteNonQuery();
            // Only positive return codes count as errors. Zero and negative codes pass, and the
            // output value is read afterwards.
            var resultValue = (int) resultParam.Value;
            if (resultValue > 0)
            {
                throw new SqlCommandErrorResultException(resultValue);
            }
            return (long) outParam.Value;
        }

        /// <summary>
        /// Выполнение хранимой процедуры с получением последовательности объектов определенного типа.
        /// </summary>
        /// <param name="map">
        /// Фабричный метод для создания базы объектов при чтении данных с сервера.
        /// </param>
        /// <typeparam name="T">
        /// Тип объектов создаваемых при чтении данных сервера
        /// </typeparam>
        /// <returns>
        /// Чтение объектов производится в ленивом режиме по мере перебора.
        /// </returns>
        public IEnumerable<T> ExecuteReader<T>(Func<SqlDataReader, T> map)
        {
            var resultParam = _command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@Result",
                    Direction = ParameterDirection.ReturnValue,
                    SqlDbType = SqlDbType.Int
                });
            // This method is an iterator, so nothing runs until enumeration starts. The return
            // code becomes available only after the reader is closed, so the error check runs only
            // if the caller enumerates to the end. Stopping early skips the check.
            using (var reader = _command.ExecuteReader())
            {
                while (reader.Read())
                {
                    yield return map(reader);
                }
            }
            // Reached only after every row has been yielded, so the caller may already have
            // processed rows from a call that failed.
            var resultValue = (int) resultParam.Value;
            if (resultValue > 0)
            {
                throw new SqlCommandErrorResultException(resultValue);
            }
        }

        /// <summary>
        /// Выполнение процедуры без возвращения объектов но обрабатываемых при чтении данных переданным действием.
        /// </summary>
        /// <param name="action">
        /// Действие для обработки чтения каждой строки.
        /// </param>
        /// <exception cref="SqlCommandErrorResultException">
        /// В случае если результат процедуры не нулевой значит произошла ошибка и будет возвращен результат.
        /// </exception>
        public void ExecuteReaderWithAction(Action<SqlDataReader> action)
        {
            var resultParam = _command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@Result",
                    Direction = ParameterDirection.ReturnValue,
                    SqlDbType = SqlDbType.Int
                });
            // The action has already run for every row before the return code is checked, which
            // happens only after the reader is closed.
            using (var reader = _command.ExecuteReader())
            {
                while (reader.Read())
                {
                    action(reader);
                }
            }
            var resultValue = (int)resultParam.Value;
            if (resultValue > 0)
            {
                throw new SqlCommandErrorResultException(resultValue);
            }
        }

        /// <summary>
        /// Выполнение хранимой процедуры с извлечением одной и только одной строки если результат запроса пуст то будет
        /// возвращен результат default(T) при корректном результате процедуры SQL Server.
        /// </summary>
        /// <param name="map">
        /// Фабричный метод для создания объекта при чтении данных с сервера.
        /// </param>
        /// <typeparam name="T">
        /// Тип объектов создаваемых при чтении данных сервера
        /// </typeparam>
        /// <returns>
        /// Возвращается извлеченный объект определенного типа при отсутствии данных из сервера значение default(T)
        /// </returns>
        /// <exception cref="SqlCommandErrorResultException">
        /// В случае если результат процедуры не нулевой значит произошла ошибка и будет возвращен результат.
        /// </exception>
        public T ExecuteSingleRow<T>(Func<SqlDataReader, T> map)
        {
            var resultParam = _command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@Result",
                    Direction = ParameterDirection.ReturnValue,
                    SqlDbType = SqlDbType.Int
                });
            T result;
            using (var reader = _command.ExecuteReader())
            {
                // Only the first row is mapped, and any further rows are ignored. With no rows the
                // result is default(T).
                result = reader.Read() ? map(reader) : default(T);
            }
            // The return value is read after the reader is disposed, because it is not filled
            // while the reader is open.
            var resultValue = (int)resultParam.Value;
            if (resultValue > 0)
            {
                throw new SqlCommandErrorResultException(resultValue);
            }
            return result;
        }

        /// <summary>
        /// Выполнение комманды для SQL Server без определения результата каких либо объектов данного рода.
        /// </summary>
        /// <exception cref="SqlCommandErrorResultException">
        /// В случае если результат процедуры не нулевой значит произошла ошибка и будет возвращен результат.
        /// </exception>
        public void Execute()
        {
            var resultParam = _command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@Result",
                    Direction = ParameterDirection.ReturnValue,
                    SqlDbType = SqlDbType.Int
                });
            _command.ExecuteNonQuery();
            var resultValue = (int)resultParam.Value;
            if (resultValue > 0)
            {
                throw new SqlCommandErrorResultException(resultValue);
            }
        }

        /// <summary>
        /// Выполнение комманды для SQL Server с определением первого столбца результирующей таблины и его конвертированием 
        /// к сигнатуре определенного типа целого числа.
        /// </summary>
        /// <returns>
        /// Результат запроса к базе SQL Server.
        /// </returns>
        /// <exception cref="SqlCommandErrorResultException">
        /// В случае если результат процедуры не нулевой значит произошла ошибка и будет возвращен результат.
        /// </exception>
        public int ExecuteInt()
        {
            var resultParam = _command.Parameters.Add(new SqlParameter
            {
                ParameterName = "@Result",
                Direction = ParameterDirection.ReturnValue,
                SqlDbType = SqlDbType.Int
            });
            // ExecuteScalar returns the first column of the first row, or null when there are no
            // rows. In that case 0 is returned.
            var result = _command.ExecuteScalar();
            var resultValue = (int)resultParam.Value;
            if (resultValue > 0)
            {
                throw new SqlCommandErrorResultException(resultValue);
            }
            return result == null ? 0 : (int)result;
        } 
        
        /// <summary>
        /// Выполнение комманды для SQL Server с определением первого столбца результирующей таблины и его конвертированием 
        /// к сигнатуре определенного типа целого числа.
        /// </summary>
        /// <returns>
        /// Результат запроса к базе SQL Server.
        /// </returns>
        /// <exception cref="SqlCommandErrorResultException">
        /// В случае если результат процедуры не нулевой значит произошла ошибка и будет возвращен результат.
        /// </exception>
        public long ExecuteLong()
        {
            var resultParam = _command.Parameters.Add(new SqlParameter
            {
                ParameterName = "@Result",
                Direction = ParameterDirection.ReturnValue,
                SqlDbType = SqlDbType.Int
            });
            var result = _command.ExecuteScalar();
            var resultValue = (int)resultParam.Value;
            if (resultValue > 0)
            {
                throw new SqlCommandErrorResultException(resultValue);
            }
            // The unboxing cast works only if the column is BIGINT. An INT column throws
            // InvalidCastException. No rows (null) give 0.
            return result == null ? 0 : (long)result;
        }

        /// <summary>
        /// Выполнение комманды для SQL Server с определением первого столбца результирующей таблины и его конвертированием 
        /// к строковому типу.
        /// </summary>
        /// <returns>
        /// Результат запроса к базе SQL Server.
        /// </returns>
        /// <exception cref="SqlCommandErrorResultException">
        /// В случае если результат процедуры не нулевой значит произошла ошибка и будет возвращен результат.
        /// </exception>
        public string ExecuteString()
        {
            var resultParam = _command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@Result",
                    Direction = ParameterDirection.ReturnValue,
                    SqlDbType = SqlDbType.Int
                });
            var result = _command.ExecuteScalar();
            var resultValue = (int)resultParam.Value;
            if (resultValue > 0)
            {
                throw new SqlCommandErrorResultException(resultValue);
            }
            // A missing row gives null. A DBNull value makes this cast throw.
            return (string)result;
        }

        /// <summary>
        /// Освобождение ресурсов занимаемых объектом комманды SQL Client.
        /// </summary>
        public void Dispose()
        {
            // Only the command is disposed. The connection passed to the constructor is not closed
            // here.
            _command.Dispose();
        }
    }
}
