/*
 * Holds processor configuration. The constructor sets defaults that property injection from the
 * configuration can overwrite. The start/stop users and roles are written as semicolon-separated
 * strings and read back as lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Spring.Aop;

namespace Flower.Processor
{
	public class ProcessorSettings
	{
		public string ProcessorName { get; set; }
		public int LoadingThreadsCount { get; set; }
		public int BlockingThreadsCount { get; set; }
		public int NonBlockingThreadsCount { get; set; }
		public TimeSpan ProcessUnloadTimeout { get; set; }
		public TimeSpan PendingProcessesCheckingInterval { get; set; }
		public TimeSpan ProcessorTransactionTimeout { get; set; }
		public double MinWaitOnErrorSeconds { get; set; }
		public int MaxRetries { get; set; }
		public TimeSpan NonBlockingActivityTimeout { get; set; }
		public int MaxProcesses { get; set; }
		public IList<IAdvisor> CustomAdvisors { get; set; }
		/// <summary>
		/// Write-only: each assignment replaces the list rather than adding to it.
		/// </summary>
		public string AllowStartStopToUsers
		{
			set
			{
				_allowStartStopToUsers = SplitSemicolonSeparatedList(value);
			}
		}
		public string AllowStartStopToRoles
		{
			set
			{
				_allowStartStopToRoles = SplitSemicolonSeparatedList(value);
			}
		}

		internal List<string> AllowStartStopToUsersList { get { return _allowStartStopToUsers; } }
		internal List<string> AllowStartStopToRolesList { get { return _allowStartStopToRoles; } }

		/// <summary>
		/// Splits on semicolons, trims each item and drops empty ones, so " a ; ;b " yields "a" and
		/// "b"; a null string throws.
		/// </summary>
		private static List<string> SplitSemicolonSeparatedList(string list)
		{
			var items = list.Split(new[] { ';' });
			return items
				.Select(item => item.Trim())
				.Where(item => item.Length > 0)
				.ToList();
		}

		/// <summary>
		/// Empty until the setters run, so by default no users or roles are listed.
		/// </summary>
		private List<string> _allowStartStopToUsers = new List<string>();
		private List<string> _allowStartStopToRoles = new List<string>();

		public ProcessorSettings()
		{
			LoadingThreadsCount = 10;
			NonBlockingThreadsCount = 4;
			BlockingThreadsCount = 10;
			ProcessUnloadTimeout = TimeSpan.FromMinutes(30);
			PendingProcessesCheckingInterval = TimeSpan.FromSeconds(30);
			ProcessorTransactionTimeout = TimeSpan.FromMinutes(1);
			MinWaitOnErrorSeconds = 30;
			MaxRetries = 30;
			NonBlockingActivityTimeout = TimeSpan.FromMinutes(10);
			MaxProcesses = 0;
		}
	}
}
