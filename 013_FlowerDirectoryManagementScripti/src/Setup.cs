/*
 * Builds a Jurassic script engine for directory management. The static constructor joins the
 * embedded script resources into one text, and InitEngine registers .NET callbacks as global
 * functions and objects, then runs that text. Most callbacks look up the global "$dir" each time
 * they are called and need it to be a DirectoryObject, so a caller must set it before scripts use
 * them, though registering does not need it. Each global function registered here reports failures
 * to scripts as a JavaScriptException of type Error.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Transactions;
using Flower.Directory.Scripting;
using Flower.Services.Data;
using Jurassic;
using Jurassic.Library;

namespace Flower.Directory.Management.Scripting
{
  /// <summary>
  /// A utility class that provides an instance of a ScriptEngine, initialized with the management functions.
  /// </summary>
  public static class Setup
  {
    private const string SCRIPTS_NAMESPACE = "Flower.Directory.Management.Scripting.Scripts";
    /// <summary>
    /// Every transaction() call uses ReadCommitted isolation and a 30-second timeout.
    /// </summary>
    private static readonly TransactionOptions TRANSACTION_OPTIONS = new TransactionOptions {IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TimeSpan.FromSeconds(30)};
    /// <summary>
    /// Holds the joined text of all matching resources and is set once by the static constructor.
    /// </summary>
    private static readonly string Scripts;

    static Setup()
    {
      var assembly = System.Reflection.Assembly.GetExecutingAssembly();
      var names = assembly.GetManifestResourceNames();

      var sb = new StringBuilder();
      // Resources are appended in the order GetManifestResourceNames returns them, with no
      // separator. Each script must therefore still be valid JavaScript when the next one is
      // joined to its end. For example, a file that ends in a line comment with no newline would
      // absorb the first line of the next file.
      foreach (var n in names)
      {
        // This is a prefix match, so a nested name such as
        // "Flower.Directory.Management.Scripting.Scripts.util.js" is included, while resources
        // under other namespaces are skipped.
        if (n.StartsWith(SCRIPTS_NAMESPACE))
        {
          var stream = assembly.GetManifestResourceStream(n);
          if (stream != null)
          {
            // Disposing the reader also disposes the resource stream.
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
              sb.Append(reader.ReadToEnd());
            }
          }
        }
      }

      Scripts = sb.ToString();
    }

    /// <summary>
    /// Registers the .NET methods.
    /// </summary>
    /// <param name="engine">The ScriptEngine.</param>
    /// <returns>The engine.</returns>
    public static ScriptEngine InitEngine(ScriptEngine engine)
    {
      // print and println differ only in the final flag passed to Printer.Print. A failure in
      // Printer reaches the script as an Error with the same message.
      engine.SetGlobalFunction("print", new Action<object>(obj =>
      {
        try
        {
          Printer.Print(Console.Out, obj, false);
        }
        catch (Exception ex)
        {
          throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
        }
      }));

      engine.SetGlobalFunction("println", new Action<object>(obj =>
      {
        try
        {
          Printer.Print(Console.Out, obj, true);
        }
        catch (Exception ex)
        {
          throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
        }
      }));

      engine.SetGlobalFunction("importFromFileSystem", new Action<string>(path =>
      {
        try
        {
          // "$dir" is read at call time, not at registration, so the import follows whatever
          // directory object is current. If "$dir" is missing or of another type, the
          // InvalidOperationException below becomes a script Error.
          var dirObj = engine.GetGlobalValue<ObjectInstance>("$dir");

          var dirObjTyped = dirObj as DirectoryObject;
          if (dirObjTyped != null)
          {
            DirectoryImporterExporter.ImportFromFileSystem(dirObjTyped.Directory, path);
          }
          else
            throw new InvalidOperationException("Directory object doesn't exist.");
        }
        catch (Exception ex)
        {
          throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
        }
      }));

      engine.SetGlobalFunction("importFromArchive", new Action<string>(path =>
      {
        try
        {
          var dirObj = engine.GetGlobalValue<ObjectInstance>("$dir");

          var dirObjTyped = dirObj as DirectoryObject;
          if (dirObjTyped != null)
          {
            DirectoryImporterExporter.ImportFromArchive(dirObjTyped.Directory, path);
          }
          else
            throw new InvalidOperationException("Directory object doesn't exist.");
        }
        catch (Exception ex)
        {
          throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
        }
      }));

      // The numeric second argument is cast straight to DirectoryEntryTypes, with no range check
      // here.
      engine.SetGlobalFunction("exportToFileSystem", new Action<string, int>((path, directoryEntryTypes) =>
      {
        try
        {
          var dirObj = engine.GetGlobalValue<ObjectInstance>("$dir");

          var dirObjTyped = dirObj as DirectoryObject;
          if (dirObjTyped != null)
          {
            DirectoryImporterExporter.ExportToFileSystem(dirObjTyped.Directory, path, (DirectoryEntryTypes) directoryEntryTypes);
          }
          else
            throw new InvalidOperationException("Directory object doesn't exist.");
        }
        catch (Exception ex)
        {
          throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
        }
      }));

      engine.SetGlobalFunction("exportToArchive", new Action<string, int>((path, directoryEntryTypes) =>
      {
        try
        {
          var dirObj = engine.GetGlobalValue<ObjectInstance>("$dir");

          var dirObjTyped = dirObj as DirectoryObject;
          if (dirObjTyped != null)
          {
            DirectoryImporterExporter.ExportToArchive(dirObjTyped.Directory, path, (DirectoryEntryTypes) directoryEntryTypes);
          }
          else
            throw new InvalidOperationException("Directory object doesn't exist.");
        }
        catch (Exception ex)
        {
          throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
        }
      }));

      engine.SetGlobalFunction("importAssemblies", new Action<object>(pathsObj =>
      {
        try
        {
          // Only a script array is accepted, so a plain string path is rejected before anything is
          // imported.
          var arrObj = pathsObj as ArrayInstance;
          if (arrObj == null)
            throw new InvalidOperationException("Argument must be an array of paths.");
          var paths = new string[arrObj.Length];
          for (int i = 0; i < arrObj.Length; i++)
          {
            var value = arrObj[i];
            // A null, JS null or undefined element rejects the whole call. Any other value is
            // converted to a string, for example the number 5 becomes "5".
            if (value == null || value is Null || value is Undefined)
              throw new InvalidOperationException("Argument must be an array of paths.");
            paths[i] = value.ToString();
          }

          var dirObj = engine.GetGlobalValue<ObjectInstance>("$dir");
          var dirObjTyped = dirObj as DirectoryObject;
          if (dirObjTyped != null)
          {
            AssembliesImporter.ImportAssemblies(dirObjTyped.Directory, paths);
          }
          else
            throw new InvalidOperationException("Directory object doesn't exist.");
        }
        catch (ReflectionTypeLoadException ex)
        {
          // The text becomes the exception message followed by each loader message joined with "
          // --> ", for example "msg, A --> B". The loader messages are left out when
          // LoaderExceptions is null.
          string loadExceptionMsgs = string.Empty;
          if (ex.LoaderExceptions != null)
            loadExceptionMsgs = string.Join(" --> ", ex.LoaderExceptions.Select(e => e.Message));
          throw new JavaScriptException(ErrorType.Error, ex.Message + ", " + loadExceptionMsgs, ex);
        }
        catch (Exception ex)
        {
          throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
        }
      }));

      engine.SetGlobalFunction("transaction", new Action<FunctionInstance>(f =>
      {
        try
        {
          // Required joins an ambient transaction if one exists and otherwise starts one. Complete
          // runs only if f returns normally. If f throws, disposing the scope without completing
          // it rolls the work back.
          using (var scope = new TransactionScope(TransactionScopeOption.Required, TRANSACTION_OPTIONS))
          {
            f.Call(Null.Value);
            scope.Complete();
          }
        }
        catch (Exception ex)
        {
          // An error thrown by script code passes through unchanged, so the script still sees its
          // own error object.
          if (ex is JavaScriptException)
            throw;
          throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
        }
      }));

      engine.SetGlobalFunction("find", new Func<object, object, object>((what, entryTypes) =>
      {
        try
        {
          var dirObj = engine.GetGlobalValue<ObjectInstance>("$dir");
          var dirObjTyped = dirObj as DirectoryObject;
          if (dirObjTyped != null)
          {
            // A missing search term is rejected before entry types are checked.
            if (what == null || what is Null || what is Undefined)
              throw new InvalidOperationException("Argument 'what' must be specified.");

            // entryTypes may arrive as a Number object or as a bare numeric value (the DET_ flags).
            if (!(entryTypes is NumberInstance) && !TypeUtilities.IsNumeric(entryTypes))
              throw new InvalidOperationException("Argument 'entryTypes' must be specified as a single or concatenation of the DET_ flags.");

            // The result array is created on the engine that owns the directory object, and each
            // found entry is converted with JsConvert before being pushed.
            var result = dirObjTyped.Engine.Array.New();
            // entryTypes is converted to Int32 and cast to the flags enum, so a script may pass
            // several DET_ flags combined into one number.
            var foundEntries = DirectoryFind.Find(dirObjTyped.Directory, what.ToString(), (DirectoryEntryTypes) TypeConverter.ToInt32(entryTypes));
            var foundEntryObjs = foundEntries.Select(ent => JsConvert.EntryToObject(dirObjTyped.Engine, ent));
            foreach (var entryObj in foundEntryObjs)
            {
              result.Push(entryObj);
            }
            return result;
          }
          else
            throw new InvalidOperationException("Directory object doesn't exist.");
        }
        catch (Exception ex)
        {
          throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
        }
      }));

      // These objects become script globals next to the functions above.
      engine.SetGlobalValue("$fs", new FileSystemObject(engine));
      engine.SetGlobalValue("dump", new Dump(engine));
      engine.SetGlobalValue("processor", new ProcessorObjectConstructor(engine));
      engine.SetGlobalValue("queue", new QueueObjectConstructor(engine));
      engine.SetGlobalValue("__jsonToSpringContainer", new JsonToSpringContainer(engine));
      engine.SetGlobalValue("decommissionProcessor", new DecommissionProcessor(engine));

      // The bundled scripts run last, after every global exists, so they can refer to any of them.
      // An error in these scripts escapes InitEngine instead of being wrapped.
      engine.Execute(Scripts);

      return engine;
    }
  }
}
