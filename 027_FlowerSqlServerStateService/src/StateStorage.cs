/*
 * Stores and reads state records in SQL Server through stored procedures. The constructor looks up
 * a named connection string in application configuration once and keeps only its text. Each method
 * then opens a new connection, builds its command with SqlCommandBuilder, and disposes both before
 * returning. Rows that come back are turned into StateInfo objects by one shared mapping method.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;

using Flower.StateService;

namespace Flower.SqlServer.StateService
{
	public class StateStorage : IStateStorage
	{
		private readonly string _connectionString;

		public StateStorage( string connectionStringName )
		{
			ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings[ connectionStringName ];
			// A wrong name fails here, when the object is built, instead of on the first database
			// call.
			if( connectionString == null )
			{
				throw new InvalidOperationException(
					string.Format( "Connection string '{0}' is not found.", connectionStringName ) );
			}
			_connectionString = connectionString.ConnectionString;
		}

		#region IStateStorage Members

		public void Save( StateInfo state )
		{
			using( var connection = new SqlConnection( _connectionString ) )
			{
				connection.Open();
				using( var command = new SqlCommandBuilder( connection ) )
				{
					// Data format and flags are sent as int. ReadStateInfo casts them back the
					// same way, so the enum values must keep matching the numbers in stored rows.
					command.SetText( "dbo.Save" )
						.AddParameter( "@Id", state.Id )
						.AddParameter( "@Data", state.Data.Data )
						.AddParameter( "@DataFormat", (int)state.Data.Format )
						.AddParameter( "@Pid", state.Pid )
						.AddParameter( "@ArrivedOn", state.ArrivedOn )
						.AddParameter( "@Flags", (int)state.Flags )
						.Execute();
				}
			}
		}

		public void Delete( Guid stateId )
		{
			using( var connection = new SqlConnection( _connectionString ) )
			{
				connection.Open();
				using( var command = new SqlCommandBuilder( connection ) )
				{
					command.SetText( "dbo.Delete" )
						.AddParameter( "@Id", stateId )
						.Execute();
				}
			}
		}

		public StateInfo GetLatestState( string pid )
		{
			using( var connection = new SqlConnection( _connectionString ) )
			{
				connection.Open();
				using( var command = new SqlCommandBuilder( connection ) )
				{
					return command.SetText( "dbo.GetLatestState" )
						.AddParameter( "@Pid", pid )
						.ExecuteSingleRow( ReadStateInfo );
				}
			}
		}

		public IEnumerable<StateInfo> GetAllStates()
		{
			using( var connection = new SqlConnection( _connectionString ) )
			{
				connection.Open();
				using( var command = new SqlCommandBuilder( connection ) )
				{
					// ToList reads every row while the connection is still open, because the
					// connection is disposed when the method returns.
					return command.SetText( "dbo.GetAllStates" )
						.ExecuteReader( ReadStateInfo ).ToList();
				}
			}
		}

		public void UpdateFlags( Guid stateId, StateFlags flags )
		{
			using( var connection = new SqlConnection( _connectionString ) )
			{
				connection.Open();
				using( var command = new SqlCommandBuilder( connection ) )
				{
					command.SetText( "dbo.UpdateFlags" )
						.AddParameter( "@Id", stateId )
						.AddParameter( "@Flags", (int)flags )
						.Execute();
				}
			}
		}

		#endregion
		
		/// <summary>
		/// The column names must match what dbo.GetLatestState and dbo.GetAllStates return. A NULL
		/// in any column makes its direct cast throw InvalidCastException.
		/// </summary>
		private static StateInfo ReadStateInfo( SqlDataReader reader )
		{
			return new StateInfo
			{
				Id = (Guid)reader[ "Id" ],
				Pid = (string)reader[ "Pid" ],
				Data = new Services.Data.Blob
				{
					Data = (byte[])reader[ "Data" ],
					Format = (Services.Data.BlobFormat)(int)reader[ "DataFormat" ]
				},
				Flags = (StateFlags)(int)reader[ "Flags" ],
				ArrivedOn = (DateTime)reader[ "ArrivedOn" ]
			};
		}

	}
}
