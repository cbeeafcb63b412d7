/*
 * Starts a new process of a workflow in the directory. A processor is chosen with
 * SelectProcessor.Select, the process is saved under that processor's Pending folder, and the
 * initial state and a Waiters folder are saved beneath the new process. A link is saved under the
 * workflow's Processes path, and any local sets under /Sets/Local. The script-facing Exec unwraps
 * $dir and the wrapped entries, calls the static Exec, and turns its dictionary into a script
 * object; other exceptions are rethrown as JavaScriptException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jurassic;
using Jurassic.Library;
using Flower.Services.Data;
using Flower.Directory.Scripting.DirectoryEntries;
using Flower.Services;

namespace Flower.Directory.Scripting.Functions {
  /// <summary>
  /// Exposed to scripts as __startProcess and to callers as @StartProcess; gives pid and
  /// processorName, both null when no processor or its folders are found.
  /// </summary>
  internal class StartProcess : ClrFunction {
    public StartProcess(ScriptEngine engine)
      :base(engine.Function.InstancePrototype, "__startProcess", engine.Function.InstancePrototype)
    {
    }

    [JSCallFunction]
    public ObjectInstance Exec(string workflow, ObjectInstance newProcess, ObjectInstance initialState, object localSets) {
      try {
        var dirObj = base.Engine.GetGlobalValue("$dir") as DirectoryObject;
        if (dirObj == null) {
          throw new JavaScriptException(ErrorType.Error, "The directory is not set.");
        }

        var processObj = newProcess as ProcessObject;
        if (processObj == null) {
          throw new JavaScriptException(ErrorType.Error, "The newProcess argument is not ProcessObject.");
        }

        var stateObj = initialState as StateObject;
        if (stateObj == null) {
          throw new JavaScriptException(ErrorType.Error, "The initialState argument is not StateObject.");
        }

        // A localSets value that is not an array becomes null, so no sets are saved, and array
        // elements that are not SetObject are dropped by OfType.
        var sets = localSets as ArrayInstance;
        var result = Exec(dirObj.Directory, workflow, (Process)processObj.Entry, (State)stateObj.Entry,
          sets == null ? null : sets.ElementValues.OfType<SetObject>().Select(setObj => setObj.Entry).ToList());

        return MakeReturnObject((string)result["pid"], (string)result["processorName"]);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception ex) {
        throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, string workflow, Process newProcess, State initialState, IList<DirectoryEntry> localSets) {
      // This is null when the directory has no dispatcher and no active processor link exists.
      var processorName = SelectProcessor.Select(dir, workflow);

      if (processorName == null) {
        return MakeResult(null, null);
      }

      var pendingPath = "/Processors/" + processorName + "/Pending";
      var pendingInfo = dir.GetInfo(pendingPath);
      var runningInfo = dir.GetInfo("/Processors/" + processorName + "/Running");

      // Both folders must exist; otherwise nothing is saved and both result values are null.
      if (pendingInfo == null || runningInfo == null) {
        return MakeResult(null, null);
      }

      // The Pending folder's access list is reused for the Waiters folder and as the base for
      // local sets that have no access list.
      var waiterAcl = pendingInfo.AccessControlList;
      var newProcessAcl = new List<AccessControlEntry>();
      var newStateAcl = new List<AccessControlEntry>();
      var adminRoles = new List<string>();

      // Only roles with CreateChildren on the processor's Running folder get full access to the new
      // process, read access to its state, and write access to local sets.
      foreach (var acl in runningInfo.AccessControlList) {
        if (acl.Permission.HasFlag(Permission.CreateChildren)) {
          newProcessAcl.Add(new AccessControlEntry { Role = acl.Role, Permission = Permission.CreateChildren | Permission.Read | Permission.Write });
          newStateAcl.Add(new AccessControlEntry { Role = acl.Role, Permission = Permission.Read });
          adminRoles.Add(acl.Role);
        }
      }

      // An access list the caller supplied is kept; only an empty list is replaced by the derived
      // one.
      if (newProcess.AccessControlList.Count == 0) {
        newProcess.AccessControlList = newProcessAcl;
      }
      // The value returned by Save becomes the pid and the parent path for the state, the Waiters
      // folder, the link and the local set prefix.
      var path = dir.Save(pendingPath, newProcess);

      if (initialState.AccessControlList.Count == 0) {
        initialState.AccessControlList = newStateAcl;
      }
      dir.Save(path, initialState);

      dir.Save(path, new Folder {
        Name = "Waiters",
        AccessControlList = waiterAcl
      });

      // For example, workflow "/Workflows/Orders" puts the link under "/Processes/Orders"; Replace
      // changes every occurrence of "/Workflows" in the path.
      dir.Save(workflow.Replace("/Workflows", "/Processes"), new Link {
        Name = path,
        Target = path
      });

      if (localSets != null) {
        // Local sets are stored under "/Sets/Local/" followed directly by the new process path.
        var prefix = "/Sets/Local/" + path;

        for (var i = 0; i < localSets.Count; i++) {
          // Entries that are not Set are skipped without error.
          var set = localSets[i] as Set;
          if (set != null) {
            // Sets with no access list copy the Pending folder's entries, adding Write for
            // the roles with CreateChildren on the Running folder.
            if (set.AccessControlList.Count == 0) {
              foreach (var acl in waiterAcl) {
                var newAcl = new AccessControlEntry {
                  Role = acl.Role,
                  Permission = acl.Permission,
                };

                // For example, if Pending grants role R only Read and R has CreateChildren on
                // Running, the set gives R Read | Write.
                if (adminRoles.Contains(acl.Role)) {
                  newAcl.Permission |= Permission.Write;
                }

                set.AccessControlList.Add(newAcl);
              }
            }
            dir.Save(prefix, set);
          }
        }
      }

      return MakeResult(path, processorName);
    }

    private static Dictionary<string, Object> MakeResult(string pid, string processorName) {
      return new Dictionary<string, Object> { { "pid", pid }, { "processorName", processorName } };
    }

    private ObjectInstance MakeReturnObject(string pid, string processorName) {
      var obj = Engine.Object.Construct();
      // The final true argument makes a failed property write throw.
      obj.SetPropertyValue("pid", pid, true);
      obj.SetPropertyValue("processorName", processorName, true);
      return obj;
    }
  }
}
