using System;
using System.Transactions;

namespace Flower.Services.Clients
{
	/// <summary>
	/// Provides helper methods to implement encapsulated transaction blocks.
	/// </summary>
	public static class TransactionHelper
	{
		/// <summary>
		/// Performs an action as part of a transaction scope.
		/// </summary>
		/// <param name="isolationLevel">The isolation level of the transaction.</param>
		/// <param name="timeout">The timeout of the transaction.</param>
		/// <param name="action">Function to perform.</param>
		/// <returns>The value returned by the action.</returns>
		public static T Scope<T>(IsolationLevel isolationLevel, TimeSpan timeout, Func<T> action)
		{
			var txoptions = new TransactionOptions { Timeout = timeout, IsolationLevel = isolationLevel };

			// Required joins an ambient transaction if one exists. In that case the isolation
			// level must match the outer one, and the outer scope decides the final commit.
			using (var txscope = new TransactionScope(TransactionScopeOption.Required, txoptions))
			{
				// If the action throws, Complete is skipped and disposing the scope rolls the
				// transaction back.
				var result = action();

				// Complete must come after the action and before the scope is disposed; without
				// it, dispose always rolls back.
				txscope.Complete();

				return result;
			}
		}

		/// <summary>
		/// Performs an action as part of a transaction scope.
		/// </summary>
		/// <param name="isolationLevel">The isolation level of the transaction.</param>
		/// <param name="timeout">The timeout of the transaction.</param>
		/// <param name="action">Function to perform.</param>
		public static void Scope(IsolationLevel isolationLevel, TimeSpan timeout, Action action)
		{
			var txoptions = new TransactionOptions { Timeout = timeout, IsolationLevel = isolationLevel };

			// Same rules as the generic overload: this joins an ambient transaction or starts one
			// with the given timeout.
			using (var txscope = new TransactionScope(TransactionScopeOption.Required, txoptions))
			{
				action();

				// Skipped when the action throws, so disposing the scope rolls back.
				txscope.Complete();
			}
		}
	}
}
