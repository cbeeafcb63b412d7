/*
 * Signals a positive stored-procedure return value seen by SqlCommandBuilder and keeps that value
 * in Result.
 */
#region Using Directives

using System;

#endregion

namespace Flower.SqlServer
{
	public class SqlCommandErrorResultException : Exception
	{
		#region Constructors

		public SqlCommandErrorResultException(int result)
		{
			this.Result = result;
		}

		#endregion

		#region Properties

		public int Result
		{
			get;
			private set;
		}

		#endregion
	}
}
