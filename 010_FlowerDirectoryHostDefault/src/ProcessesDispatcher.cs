/*
 * Chooses the least loaded active processor for a workflow, tracking each processor's pending and
 * running process counts in a min-heap ordered by their sum. The public methods only send commands
 * to an actor backed by a priority queue. Only the handlers touch the dictionaries and the heap,
 * and SelectProcessor blocks on a one-slot collection until its answer arrives. Directory must be
 * assigned first: doing so sends an init command that registers every processor linked under
 * /Processors/Active, and every other public method throws until it is set. Refresh and status
 * commands keep the counts current, and each workflow's preferred processor set is cached until
 * that workflow is refreshed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using C5;
using Flower.Actors;
using Flower.Logging;
using Flower.Security;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Host.Default
{
	public class ProcessesDispatcher : IProcessesDispatcher
	{
		private static readonly Log Log = LogManager.CreateLog(typeof(ProcessesDispatcher).Name);
		private readonly Actor<ProcessesDispatcher, ICommand> _actor;

		private readonly Dictionary<string, ProcessorInfo> _processorsByName = new Dictionary<string, ProcessorInfo>();
		/// <summary>
		/// Caches the preferred processor names for each workflow path; a null value means the
		/// workflow has none, so any processor may serve it.
		/// </summary>
		private readonly Dictionary<string, C5.HashSet<string>> _workflowsPreferredProcessors = new Dictionary<string, C5.HashSet<string>>();

		/// <summary>
		/// The heap is ordered by TotalLoad. Each ProcessorInfo stores its handle so it can be
		/// deleted and re-added when its counts change, because editing the counts in place would
		/// leave the heap misordered.
		/// </summary>
		private readonly IntervalHeap<ProcessorInfo> _processorsByPriority = new IntervalHeap<ProcessorInfo>(ProcessorInfoComparer.Instance);
		private volatile IDirectory _directory;


		public ProcessesDispatcher()
		{
			_actor = new Actor<ProcessesDispatcher, ICommand>(
				this,
				new PriorityQueue<ICommand>(CommandComparer.Instance));

			// A failing command is logged with its type name and the exception.
			_actor.Error +=
				(sender, ev) => Log.Error(
					string.Format("Error occurred while processing the command {0}.",
					              ev.Message.GetType().Name),
					ev.Exception);
		}

		public IDirectory Directory
		{
			set
			{
				_directory = value;
				_actor.Send(new InitCommand());
			}
		}

		public string SelectProcessor(string workflow)
		{
			if (_directory == null)
				throw new InvalidOperationException("Directory is not set");

			// Capacity is one: the handler adds exactly one name, or null when no processor fits
			// or selection fails, and Take blocks until then.
			BlockingCollection<string> processorName = new BlockingCollection<string>(1);
			_actor.Send(
				new SelectProcessorCommand
				{
					Workflow = workflow, 
					ProcessorName = processorName
				});

			return processorName.Take();
		}

		public void RefreshProcessor(string processorName)
		{
			if (_directory == null)
				throw new InvalidOperationException("Directory is not set");

			_actor.Send(new RefreshProcessorCommand { ProcessorName = processorName });
		}

		public void RefreshWorkflow(string workflow)
		{
			if (_directory == null)
				throw new InvalidOperationException("Directory is not set");

			_actor.Send(new RefreshWorkflowCommand { Workflow = workflow });
		}

		public void ProcessStatusChanged(ProcessStatus newStatus, string processorName)
		{
			if (_directory == null)
				throw new InvalidOperationException("Directory is not set");

			_actor.Send(
				new ProcessStatusChangedCommand
				{
					ProcessorName = processorName,
					NewStatus = newStatus
				});
		}

		#region Command Handlers

		private void OnInit(InitCommand command)
		{
			using (new AuthorizationOverride("Administrator"))
			{
				// Reads every link under /Processors/Active with administrator rights; each link's
				// name is taken as a processor name.
				System.Collections.Generic.IList<DirectoryEntryInfo> activeProcesses =
					_directory.GetChildrenInfo("/Processors/Active", DirectoryEntryTypes.Link, SortProperty.Default, SortOrder.Asc, 0, long.MaxValue);
				Log.Trace(() => string.Format("Found {0} active processors.", activeProcesses.Count));

				foreach (DirectoryEntryInfo active in activeProcesses)
				{
					RegisterProcessor(active.Name);
				}
			}
		}

		private void OnSelectProcessor(SelectProcessorCommand command)
		{
			try
			{
				// When no processor is registered, the caller gets null.
				if (_processorsByPriority.Count == 0)
				{
					command.ProcessorName.Add(null);
					return;
				}

				// Example: with loads A=3, B=1, C=0 and preferred set {A, B}, FindMin gives C but
				// the scan below replaces it with B; with no preferred set, C is returned.
				ProcessorInfo processorInfo = _processorsByPriority.FindMin();

				C5.HashSet<string> workflowProcessors = GetWorkflowPreferredProcessors(command.Workflow);
				// With preferred processors, the whole heap is scanned (it enumerates in no load
				// order) for the least loaded preferred one; a preferred set with no active member
				// yields null rather than falling back to any processor.
				if (workflowProcessors != null)
				{
					processorInfo = null;

					foreach (ProcessorInfo pi in _processorsByPriority)
					{
						if (workflowProcessors.Contains(pi.Name) &&
						    (processorInfo == null || ProcessorInfoComparer.Instance.Compare(pi, processorInfo) < 0))
						{
							processorInfo = pi;
						}
					}
				}

				command.ProcessorName.Add(processorInfo != null ? processorInfo.Name : null);
			}
			catch (Exception ex)
			{
				Log.Error(string.Format("Failed to select a processor for the workflow {0}.", command.Workflow), ex);
				command.ProcessorName.Add(null);
			}
		}

		private void OnRefreshProcessor(RefreshProcessorCommand command)
		{
			ProcessorInfo processorInfo;
			// A known processor still listed as active is recounted from its Pending and Running
			// folders, and one no longer active is dropped from both the dictionary and the heap.
			// An unknown processor that is active gets registered.
			if (_processorsByName.TryGetValue(command.ProcessorName, out processorInfo))
			{
				using (new AuthorizationOverride("Administrator"))
				{
					if (_directory.Exists("/Processors/Active/" + command.ProcessorName, DateTime.MinValue))
					{
						_processorsByPriority.Delete(processorInfo.Handle);

						processorInfo.PendingCount = _directory.CountChildren("/Processors/" + processorInfo.Name + "/Pending", DirectoryEntryTypes.Process);
						processorInfo.RunningCount = _directory.CountChildren("/Processors/" + processorInfo.Name + "/Running", DirectoryEntryTypes.Process);

						_processorsByPriority.Add(ref processorInfo.Handle, processorInfo);
					}
					else
					{
						_processorsByName.Remove(processorInfo.Name);
						_processorsByPriority.Delete(processorInfo.Handle);
					}
				}
			}
			else
			{
				using (new AuthorizationOverride("Administrator"))
				{
					if (_directory.Exists("/Processors/Active/" + command.ProcessorName, DateTime.MinValue))
					{
						RegisterProcessor(command.ProcessorName);
					}
				}
			}
		}

		private void OnProcessStatusChanged(ProcessStatusChangedCommand command)
		{
			ProcessorInfo processorInfo;
			// Status changes for processors that are not registered are ignored.
			if (_processorsByName.TryGetValue(command.ProcessorName, out processorInfo))
			{
				// Same remove, adjust, re-add pattern as a refresh; Running moves one process from
				// pending to running, Waiting and the end states only lower the running count.
				_processorsByPriority.Delete(processorInfo.Handle);
				// Example: pending 2 and running 1, then Running, gives pending 1 and running 2,
				// so the total load stays 3.
				switch (command.NewStatus)
				{
					case ProcessStatus.Pending:
						++processorInfo.PendingCount;
						break;
					case ProcessStatus.Running:
						--processorInfo.PendingCount; ++processorInfo.RunningCount;
						break;
					case ProcessStatus.Waiting:
					case ProcessStatus.Finished:
					case ProcessStatus.Broken:
						--processorInfo.RunningCount;
						break;
				}
				
				_processorsByPriority.Add(ref processorInfo.Handle, processorInfo);
			}
		}

		private void OnRefreshWorkflow(RefreshWorkflowCommand command)
		{
		    // Dropping the cached set makes the next selection reload the workflow from the
		    // directory.
		    _workflowsPreferredProcessors.Remove(command.Workflow);
		}

		#endregion

		#region Helpers

		private void RegisterProcessor(string processorName)
		{
			var processorInfo = new ProcessorInfo
			{
				Name = processorName
			};

			// A processor registered before (the directory assigned again) leaves the heap first, so
			// no stale entry of it stays there.
			ProcessorInfo registered;
			if (_processorsByName.TryGetValue(processorName, out registered))
				_processorsByPriority.Delete(registered.Handle);

			_processorsByName[processorInfo.Name] = processorInfo;
			// Counts are read from the directory at registration; after that, status commands
			// adjust them and refresh commands recount them.
			processorInfo.PendingCount = _directory.CountChildren("/Processors/" + processorInfo.Name + "/Pending", DirectoryEntryTypes.Process);
			processorInfo.RunningCount = _directory.CountChildren("/Processors/" + processorInfo.Name + "/Running", DirectoryEntryTypes.Process);

			// Add fills the handle through the ref argument, and it is stored so later updates can
			// delete this entry.
			IPriorityQueueHandle<ProcessorInfo> itemHandle = null;
			_processorsByPriority.Add(ref itemHandle, processorInfo);
			processorInfo.Handle = itemHandle;

			Log.Trace(() => string.Format(
				"Processor {0} registered, pending = {1}, running = {2}.",
				processorInfo.Name,
				processorInfo.PendingCount,
				processorInfo.RunningCount));
		}

		private C5.HashSet<string> GetWorkflowPreferredProcessors(string workflow)
		{
			C5.HashSet<string> processors;
			// A cached null counts as a hit, so workflows without preferred processors are not
			// reloaded.
			if (_workflowsPreferredProcessors.TryGetValue(workflow, out processors))
			{
				Log.Trace(() => string.Format("Workflow {0} found in the cache.", workflow));
				return processors;
			}

			Workflow workflowEntry;
			using (new AuthorizationOverride("Administrator"))
			{
				workflowEntry = _directory.Get(workflow) as Workflow;
			}

			// A path that is missing or is not a Workflow is not cached and gives null, which lets
			// any processor serve it.
			if (workflowEntry == null)
			{
				Log.Trace(() => string.Format("Workflow {0} is not found in the directory.", workflow));
				return null;
			}

			Log.Trace(() => string.Format("Workflow {0} loaded from the directory.", workflow));

			// An empty preferred list leaves processors null; that null is cached and means no
			// restriction.
			if (workflowEntry.PreferredProcessors.Count > 0)
			{
				processors = new C5.HashSet<string>();
				processors.AddAll(workflowEntry.PreferredProcessors);
			}
			_workflowsPreferredProcessors[workflow] = processors;
			
			return processors;
		}

		#endregion
		
		#region Nested types

		private class CommandComparer : IComparer<ICommand>
		{
			public static readonly CommandComparer Instance = new CommandComparer();

			public int Compare(ICommand x, ICommand y)
			{
				// Commands rank by Priority: init is 0, refresh and status changes are 1, and
				// selection is 2.
				return x.Priority - y.Priority;
			}
		}

		private class InitCommand : ICommand
		{
			public int Priority
			{
				get { return 0; }
			}

			public void Process(ProcessesDispatcher processor)
			{
				processor.OnInit(this);
			}
		}

		private class RefreshProcessorCommand : ICommand
		{
			public int Priority
			{
				get { return 1; }
			}

			public string ProcessorName;

			public void Process(ProcessesDispatcher processor)
			{
				processor.OnRefreshProcessor(this);
			}
		}

		private class RefreshWorkflowCommand : ICommand
		{
			public int Priority
			{
				get { return 1; }
			}

			public string Workflow;

			public void Process(ProcessesDispatcher processor)
			{
				processor.OnRefreshWorkflow(this);
			}
		}

		private class ProcessStatusChangedCommand : ICommand
		{
			public int Priority
			{
				get { return 1; }
			}

			public string ProcessorName;
			public ProcessStatus NewStatus;

			public void Process(ProcessesDispatcher processor)
			{
				processor.OnProcessStatusChanged(this);
			}
		}

		private class SelectProcessorCommand : ICommand
		{
			public int Priority
			{
				get { return 2; }
			}

			public string Workflow;
			public BlockingCollection<string> ProcessorName;
			
			public void Process(ProcessesDispatcher processor)
			{
				processor.OnSelectProcessor(this);
			}
		}

		private class ProcessorInfo
		{
			public IPriorityQueueHandle<ProcessorInfo> Handle;

			public string Name;
			public long PendingCount;
			public long RunningCount;

			public long TotalLoad
			{
				get { return PendingCount + RunningCount; }
			}
		}

		private class ProcessorInfoComparer : IComparer<ProcessorInfo>
		{
			public static readonly ProcessorInfoComparer Instance = new ProcessorInfoComparer();

			public int Compare(ProcessorInfo x, ProcessorInfo y)
			{
				// Ranks processors by total load, pending plus running; a lower load compares
				// smaller, so FindMin returns the least loaded processor.
				return (int) (x.TotalLoad - y.TotalLoad);
			}
		}

		/// <summary>
		/// Each command carries a Priority for the actor's queue and, through Process, calls its
		/// matching handler on the dispatcher.
		/// </summary>
		private interface ICommand : IMessage<ProcessesDispatcher>
		{
			int Priority { get; }
		}

		#endregion
	}
}
