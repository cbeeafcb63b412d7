/*
 * Saves a state entry under a process. The state's ACL is replaced with Read-only entries, one for
 * each role in the process's ACL. Nothing is saved when the process cannot be found, and an
 * EntryNotFound fault from Save is ignored.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Util;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.Functions.Processes {
  internal class SaveState: ClrFunction {
    public SaveState(ScriptEngine engine): base(engine.Function.InstancePrototype, "__saveState", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public void Exec(string pid, DirectoryEntries.StateObject state) {
      try {
        var dir = Engine.GetDirectory();
        Exec(dir, pid, (Services.Data.State) state.Entry);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static void Exec(IDirectory dir, string pid, Services.Data.State state) {
      Flower.Directory.Util.DemandLock.Acquire(pid);
      string path = dir.GetPathById(pid) + "/" + state.Name;
      var process = dir.GetInfo(pid);
      // A missing process makes the call return silently rather than fail.
      if (process == null) {
        return;
      }
      var stateAcl = new List<AccessControlEntry>();
      foreach (AccessControlEntry acl in process.AccessControlList) {
        // Only Read is granted, whatever the process role had.
        stateAcl.Add(new AccessControlEntry { Role = acl.Role, Permission = Permission.Read });
      }
      state.AccessControlList = stateAcl;
      try {
        dir.Save(pid, state);
      }
      catch (FaultException<DirectoryFault> ex) {
        // Only the EntryNotFound code is swallowed. Any other directory fault is rethrown to the
        // caller.
        if (ex.Detail.Code != DirectoryFaultCode.EntryNotFound) {
          throw;
        }
      }
    }
  }
}
