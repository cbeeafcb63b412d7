/*
 * Empty marker attribute; here it tags each static Exec overload that works directly on an
 * IDirectory.
 */
using System;

namespace Flower.Directory.Scripting {
  internal sealed class ClrScriptAttribute : Attribute {
    public ClrScriptAttribute() {}
  }
}
