/*
 * Lends Jurassic script engines from a separate bounded pool for each user name. When a user first
 * asks, a new pool is filled with maxSize engines on a background task. Borrowers wait up to ten
 * seconds for a free engine and then get a TimeoutException. Before a returned engine goes back
 * into its pool, the code removes every global property that a fresh engine lacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flower.Logging;
using Jurassic;

namespace Flower.Directory.Host.Default
{
	public class ScriptEnginePool : IScriptEnginePool
	{
		private static readonly Log Log = LogManager.CreateLog(typeof(ScriptEnginePool).Name);
		private static readonly TimeSpan EngineGettingTimeout = TimeSpan.FromSeconds(10);
		
		/// <summary>
		/// Holds the names of the globals a freshly created engine has; the list is built once on
		/// first use and marks which properties to keep.
		/// </summary>
		private static readonly Lazy<List<object>> GlobalDefaultProperties = new Lazy<List<object>>(
			() =>
			{
				var scriptEngine = Scripting.Setup.CreateEngine();
				return scriptEngine.Global.Properties.Select(p => p.Key).ToList();
			});

		private readonly int _maxSize;
		private readonly ConcurrentDictionary<string, BlockingCollection<ScriptEngine>> _pools
			= new ConcurrentDictionary<string, BlockingCollection<ScriptEngine>>();

		public ScriptEnginePool(int maxSize)
		{
			_maxSize = maxSize;
		}

		public ScriptEngine GetScriptEngine(string userName)
		{
			BlockingCollection<ScriptEngine> coll = _pools.GetOrAdd(
				userName,
				un =>
				{
					var pool = new BlockingCollection<ScriptEngine>(_maxSize);
					Task.Factory.StartNew(
						() =>
						{
							try
							{
								for (int i = 0; i < _maxSize; i++)
									pool.Add(Scripting.Setup.CreateEngine());
							}
							catch (Exception ex)
							{
								Log.Error("Failed to create script engine.", ex);
							}
						});
					return pool;
				});

			ScriptEngine scriptEngine;
			if (!coll.TryTake(out scriptEngine, EngineGettingTimeout))
				throw new TimeoutException("Failed to obtain script engine.");

			return scriptEngine;
		}

		public void ReturnScriptEngine(string userName, ScriptEngine scriptEngine)
		{
			BlockingCollection<ScriptEngine> coll;
			// An engine returned under a user name with no pool is not kept. TryAdd without a
			// timeout does not block, and it leaves the engine out if the pool is full.
			if (_pools.TryGetValue(userName, out coll))
			{
				// Removing globals added by scripts keeps one borrower's variables from reaching
				// the next.
				var propertiesToDelete = scriptEngine.Global.Properties
					.Where(p => !GlobalDefaultProperties.Value.Contains(p.Key))
					.Select(p => p.Key);

				foreach (var propName in propertiesToDelete)
				{
					scriptEngine.Global.Delete(propName, false);
				}

				coll.TryAdd(scriptEngine);
			}
		}
	}
}
