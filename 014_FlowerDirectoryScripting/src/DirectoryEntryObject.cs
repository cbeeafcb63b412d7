/*
 * Base for script objects that wrap directory entries. The constructor copies an entry's id, name,
 * dates and ACL into script properties. Reading Entry copies them back into the held _entry, so
 * changes made by scripts show up in the returned entry.
 */
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Util;
using Flower.Services.Data;

namespace Flower.Directory.Scripting {
  public abstract class DirectoryEntryObject: ObjectInstance {
    /// <summary>
    /// Derived constructors assign this after the base constructor runs. Entry dereferences it, so
    /// it must be set before Entry is read.
    /// </summary>
    protected DirectoryEntry _entry;

    public virtual DirectoryEntry Entry {
      get {
        _entry.Id = this.GetString("id");
        _entry.Name = this.GetString("name");
        _entry.CreatedOn = this.GetDateTime("createdOn");
        _entry.UpdatedOn = this.GetDateTime("updatedOn");
        _entry.AccessControlList = this.GetAccessControlList("acl");
        return _entry;
      }
    }

    protected DirectoryEntryObject(ObjectInstance prototype, DirectoryEntry entry): base(prototype) {
      // Registers the methods marked JSFunction, such as getType, on this instance.
      this.PopulateFunctions();
      if (entry != null) {
        this.Set("id", entry.Id);
        this.Set("name", entry.Name);
        this.Set("createdOn", entry.CreatedOn);
        this.Set("updatedOn", entry.UpdatedOn);
        this.Set("acl", entry.AccessControlList);
      }
    }

    public abstract int GetDirectoryEntryType();
  }
}
