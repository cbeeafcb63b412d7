using System;

namespace Flower.SqlServerDirectory
{
    /// <summary>
    /// Исключительная ситуация в которой существует код ошибки клиентской части с идентификатором типа возвращаемого
    /// при невозможности произвести вызов процедуры в SQL Server по необходимым параметрам.
    /// </summary>
    internal class SqlCommandErrorResultException : Exception
    {
        /// <summary>
        /// Получение результата выполнения процедуры в случае отличного от нуля.
        /// </summary>
        public int Result { get; private set; }
        
        /// <summary>
        /// Инициализация экземпляра исклюсительной ситуации в случае получения результата выполнения процедуры не равного нулю.
        /// </summary>
        /// <param name="result">
        /// Результат выполнения процедуры
        /// </param>
        public SqlCommandErrorResultException(int result)
        {
            // Result holds the positive RETURN code of the procedure that failed.
            Result = result;
        }
    }
}
