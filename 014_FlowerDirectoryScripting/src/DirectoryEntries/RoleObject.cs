/*
 * Script object for a Role. It keeps the role's user list in a "users" property next to the base
 * fields, and pairs with a "Role" constructor that scripts can call with new.
 */
using System;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Util;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.DirectoryEntries {
  public class RoleObject: DirectoryEntryObject {

    public override DirectoryEntry Entry {
      get {
        Role entry = (Role) _entry;
        // The script's current "users" array is copied back before the base class copies the
        // shared fields, so script edits reach the returned Role.
        entry.Users = this.GetStrings("users");
        return base.Entry;
      }
    }

    public RoleObject(ObjectInstance prototype, Role entry): base(prototype, entry) {
      _entry = entry;
      if (entry != null) {
        this.Set("users", entry.Users);
      }
    }

    public RoleObject(ObjectInstance prototype): this(prototype, null) {
      _entry = new Role();
    }

    [JSFunction(Name = "getType")]
    public override int GetDirectoryEntryType() {
      // The type comes from the class itself, not from a script property, so scripts cannot change
      // it.
      return (int) DirectoryEntryTypes.Role;
    }
  }

  public class RoleObjectConstructor: ClrFunction {
    public RoleObjectConstructor(ScriptEngine engine): base(engine.Function.InstancePrototype, "Role", engine.Object.InstancePrototype) {}

    [JSConstructorFunction]
    public RoleObject Create(ObjectInstance prototype = null) {
      // An explicit prototype wins; otherwise the constructor's own InstancePrototype is used.
      return new RoleObject(prototype ?? InstancePrototype);
    }
  }
}
