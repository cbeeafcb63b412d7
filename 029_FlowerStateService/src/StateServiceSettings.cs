/*
 * Time settings for the state service, with defaults set by the constructor: a ten-minute
 * StateTimeout, and thirty seconds each for the directory propagation transaction timeout and
 * repeat interval.
 */
using System;

namespace Flower.StateService
{
   public class StateServiceSettings
   {
      public TimeSpan StateTimeout { get; set; }
      public TimeSpan DirectoryPropagationTransactionTimeout { get; set; }
      public TimeSpan DirectoryPropagationRepeatOnFailureInterval { get; set; }

      public StateServiceSettings()
      {
         StateTimeout = TimeSpan.FromMinutes(10);
         DirectoryPropagationTransactionTimeout = TimeSpan.FromSeconds(30);
         DirectoryPropagationRepeatOnFailureInterval = TimeSpan.FromSeconds(30);
      }
   }
}
