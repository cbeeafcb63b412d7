/*
 * Declares the contracts between a processor host and a manager: the host starts with a manager,
 * runs processes by pid, and the manager records each pid's state.
 */
namespace Flower.Processor
{
	using System;
	using Flower.Logging;
	using Flower.Processing;
	using Flower.Workflow;

	internal interface IProcessingManager
	{
		void MarkFinished(string pid);
		void MarkBroken(string pid);
		void MarkWaiting(string pid);
		void MarkRunning(string pid);
		/// <summary>
		/// Records a suspension until the given time, together with a link id.
		/// </summary>
		void MarkSuspended(string pid, DateTime until, string linkId);
	}

	internal interface IProcessorHost
	{
		AppDomain AppDomain { get; }
		void Start(IProcessingManager processingManager);
		void Stop();
		void LoadAndExecuteProcess(string pid);
		void ResumeActors();
	}
}
