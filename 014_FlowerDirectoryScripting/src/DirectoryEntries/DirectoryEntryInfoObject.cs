/*
 * Script object for a DirectoryEntryInfo. It adds a numeric "type" property to the common fields
 * the base class keeps, and writes that property back into the wrapped entry when Entry is read.
 */
using System;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Util;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.DirectoryEntries {
  public class DirectoryEntryInfoObject: DirectoryEntryObject {

    // Returns a DirectoryEntryInfo as a DirectoryEntry.
    public override DirectoryEntry Entry {
      get {
        ((DirectoryEntryInfo) _entry).Type = (DirectoryEntryTypes) this.GetInt("type");
        return base.Entry;
      }
    }

    public DirectoryEntryInfoObject(ObjectInstance prototype, DirectoryEntryInfo entry): base(prototype, entry) {
      _entry = entry;
      // A null entry leaves "type" unset on the script object.
      if (entry != null) {
        this.Set("type", (int) entry.Type);
      }
    }

    /// <summary>
    /// Chaining with null sets no script properties. The fresh DirectoryEntryInfo gives Entry an
    /// object to fill.
    /// </summary>
    public DirectoryEntryInfoObject(ObjectInstance prototype): this(prototype, null) {
      _entry = new DirectoryEntryInfo();
    }

    [JSFunction(Name = "getType")]
    public override int GetDirectoryEntryType() {
      return this.GetInt("type");
    }
  }
}
