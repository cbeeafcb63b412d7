/*
 * One stored state of a process; Handle locates its entry in a C5 priority queue so that entry can
 * be deleted.
 */
using System;
using C5;
using Flower.Services.Data;

namespace Flower.StateService
{
   public class StateInfo
   {
      public Guid Id { get; set; }
      public string Pid { get; set; }
      public Blob Data { get; set; }
      public DateTime ArrivedOn { get; set; }
      public StateFlags Flags { get; set; }

      internal IPriorityQueueHandle<StateInfo> Handle { get; set; }
   }
}
