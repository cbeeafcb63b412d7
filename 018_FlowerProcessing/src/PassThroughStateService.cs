/*
 * Implements IStateService by working directly against the directory through the Flower client.
 * Saves are sent as a @SaveState script with a new Guid as the entry name. Reads fetch the newest
 * State child of the process. The marking calls do nothing.
 */
using System;
using Flower.Client;
using Flower.Logging;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Processing
{

    internal class PassThroughStateService : IStateService
    {
        private static readonly Log Log = LogManager.CreateLog(typeof(PassThroughStateService).Name);

        private static readonly TimeSpan GetLatestStateTransactionTimeout = TimeSpan.FromSeconds(15);
        private const int GetLatestStateTriesCount = 3;

        private readonly IFlowerClient _flowerClient;

        public PassThroughStateService(IFlowerClient flowerClient)
        {
            _flowerClient = flowerClient;
        }

        /// <summary>
        /// isKeyState is not used. The returned Guid is also the name of the saved entry, which
        /// GetLatestState parses back as the state's Id.
        /// </summary>
        public Guid Save(string pid, Blob state, bool isKeyState)
        {
            var stateId = Guid.NewGuid();

            _flowerClient.CreateScript()
                .SetText("@SaveState")
                .AddParameter("pid", pid)
                .AddParameter("state", MakeStateDirectoryEntry(state, stateId))
                .Execute();

            return stateId;
        }

        public ProcessState GetLatestState(string pid)
        {
            // Sorted newest first with offset 0 and count 1, so only the most recently created
            // State child of the process is fetched.
            var latestStates = _flowerClient.Directory.GetChildren(pid, DirectoryEntryTypes.State, SortProperty.CreatedOn, SortOrder.Desc, 0, 1);
            if (latestStates == null || latestStates.Count <= 0)
                return null;

            // Guid.Parse throws FormatException if the entry name is not a Guid, as it is for
            // entries written by Save.
            return new ProcessState
            {
                Id = Guid.Parse(latestStates[0].Name),
                Data = ((State)latestStates[0]).Data
            };
        }

        /// <summary>
        /// Both marking methods do nothing here, so no state is ever flagged as key or final.
        /// </summary>
        public void MarkLatestStateAsKeyState(string pid)
        {
            // Pass
        }

        public void MarkLatestStateAsFinalState(string pid)
        {
            // Pass
        }

        private static State MakeStateDirectoryEntry(Blob data, Guid stateId)
        {
            // Evaluated while the script parameters are built, so a null state throws before
            // Execute runs and nothing is saved.
            if (data == null) throw new ArgumentNullException("data");

            var entry = new State
            {
                Data = data,
                Name = stateId.ToString()
            };

            return entry;
        }
    }

}
