/*
 * Storage contract for StateInfo records: deletes and flag updates take a Guid, while the
 * latest-state lookup takes a pid string.
 */
using System;
using System.Collections.Generic;

namespace Flower.StateService
{
   public interface IStateStorage
   {
      void Save(StateInfo state);
      void Delete(Guid stateId);
      StateInfo GetLatestState(string pid);
      IEnumerable<StateInfo> GetAllStates();
      void UpdateFlags(Guid stateId, StateFlags flags);
   }
}
