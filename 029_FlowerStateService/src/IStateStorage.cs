using C5;
using Flower.Services.Data;

namespace Flower.StateService
{
   public class StateInfo
   {
      public System.Guid Id { get; set; }
      public string Pid { get; set; }
      public Flower.Services.Data.Blob Data { get; set; }
      public System.DateTime ArrivedOn { get; set; }
      public StateFlags Flags { get; set; }

      /// <summary>
      /// Handle into a C5 priority queue holding this state, kept internal so outside code cannot
      /// replace it and unlink the state from that queue.
      /// </summary>
      internal IPriorityQueueHandle<StateInfo> Handle { get; set; }
   }

   public class StateServiceSettings
   {
      public System.TimeSpan StateTimeout { get; set; }
      public System.TimeSpan DirectoryPropagationTransactionTimeout { get; set; }
      public System.TimeSpan DirectoryPropagationRepeatOnFailureInterval { get; set; }

      /// <summary>
      /// Defaults are 10 minutes for a state and 30 seconds both for a directory propagation
      /// transaction and for the wait before retrying a failed propagation.
      /// </summary>
      public StateServiceSettings()
      {
         StateTimeout = System.TimeSpan.FromMinutes(10);
         DirectoryPropagationTransactionTimeout = System.TimeSpan.FromSeconds(30);
         DirectoryPropagationRepeatOnFailureInterval = System.TimeSpan.FromSeconds(30);
      }
   }

   /// <summary>
   /// Contract a store must meet to persist states and look them up.
   /// </summary>
   public interface IStateStorage
   {
      void Save(StateInfo state);
      void Delete(System.Guid stateId);
      StateInfo GetLatestState(string pid);
      System.Collections.Generic.IEnumerable<StateInfo> GetAllStates();
      void UpdateFlags(System.Guid stateId, StateFlags flags);
   }
}
