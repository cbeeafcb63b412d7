/*
 * Builds Jurassic script engines that carry the host functions, directory entry constructors and
 * numeric constants that directory scripts use, followed by a shared JavaScript library. The
 * library text is put together once, in the static constructor, from the embedded resources under
 * the scripts namespace. It is then shrunk by removing block comments and collapsing runs of
 * spaces and tabs. InitEngine registers every global before it executes that text, so the library
 * can refer to them while it loads. CreateEngine does the same setup on a fresh engine.
 */
namespace Flower.Directory.Scripting
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using Flower.Directory.Scripting.DirectoryEntries;
    using Flower.Directory.Scripting.Functions;
    using Flower.Directory.Scripting.Functions.Locking;
    using Flower.Directory.Scripting.Functions.Messaging;
    using Flower.Directory.Scripting.Functions.Misc;
    using Flower.Directory.Scripting.Functions.Processes;
    using Flower.Directory.Scripting.Functions.ServiceContainers;
    using Flower.Directory.Scripting.Functions.Waiting;
    using Jurassic;
    using Jurassic.Library;

    /// <summary>
    /// Setup class that includes initialization code common for all <see cref="ScriptEngine"/> s.
    /// </summary>
    /// 
    public static class Setup
    {
        /// <summary>
        /// Manifest resource names carry their namespace as a prefix, so the StartsWith test picks
        /// out every embedded file under this namespace and no other.
        /// </summary>
        private const string SCRIPTS_NAMESPACE = "Flower.Directory.Scripting.Scripts";
        private static readonly string Scripts;

        /// <summary>
        /// Runs once, before Setup is first used. If reading a resource throws here, the type fails
        /// to initialize and every later use of Setup throws TypeInitializationException.
        /// </summary>
        static Setup()
        {
            Assembly scriptsAssembly = Assembly.GetExecutingAssembly();
            var resourceNames = scriptsAssembly.GetManifestResourceNames();
            StringBuilder scriptsBuilder = new StringBuilder();
            // Resources are appended in the order GetManifestResourceNames returns them, with no
            // separator, so one file's last line runs straight into the next file's first.
            foreach (var resourceName in resourceNames)
            {
                if (resourceName.StartsWith(SCRIPTS_NAMESPACE))
                {
                    var stream = scriptsAssembly.GetManifestResourceStream(resourceName);
                    // GetManifestResourceStream returns null for a resource it cannot supply, and
                    // such an entry adds nothing.
                    if (stream != null)
                    {
                        using (StreamReader scriptsReader = new StreamReader(stream, Encoding.UTF8))
                        {
                            scriptsBuilder.Append(scriptsReader.ReadToEnd());
                        }
                    }
                }
            }
            string script = scriptsBuilder.ToString();
            var regexes = new Dictionary<Regex, string>();
            // Removes block comments before whitespace collapsing. Line comments are left in
            // place; the next step keeps the newlines, so a "//" comment still ends at its line.
            regexes.Add(new Regex(@"/\*(?>(?:(?>[^*]+)|\*(?!/))*)\*/"), String.Empty); //http://stackoverflow.com/a/25411310
            // Any run of two or more spaces or tabs becomes a single space. This also changes
            // string literals that contain such runs.
            regexes.Add(new Regex(@"[ \t]{2,}"), " ");
            // Each pattern is applied to the whole text, working on the output of the one before.
            foreach (var regex in regexes)
            {
                script = regex.Key.Replace(script, regex.Value);
            }
            // Set once; every engine set up by InitEngine executes this same text.
            Scripts = script;
        }

        /// <summary>
        /// Creates and configures a new instance of a script engine.
        /// </summary>
        /// <returns>A configured instance of <see cref="ScriptEngine"/></returns>
        /// 
        public static ScriptEngine CreateEngine()
        {
            // Each call builds a new engine and pays the full setup cost, including executing the
            // library text again.
            var engine = new ScriptEngine();
            Setup.InitEngine(engine);
            return engine;
        }

        /// <summary>
        /// Initializes the specified script engine.
        /// </summary>
        /// <param name="engine">A script engine</param>
        /// <returns>The same instance of the script engine with initialized properties.</returns>
        /// 
        public static ScriptEngine InitEngine(ScriptEngine engine)
        {
            // Each global is an object bound to this engine, so the registrations are per engine
            // and are repeated for every new one.
            engine.SetGlobalValue("xml", new XmlObjectConstructor(engine));
            engine.SetGlobalValue("boolToXml", new BoolToXmlFunction(engine));
            engine.SetGlobalValue("intToXml", new IntToXmlFunction(engine));
            engine.SetGlobalValue("doubleToXml", new DoubleToXmlFunction(engine));
            engine.SetGlobalValue("stringToXml", new StringToXmlFunction(engine));
            engine.SetGlobalValue("__demandLock", new DemandLock(engine));
            engine.SetGlobalValue("__startProcess", new StartProcess(engine));
            engine.SetGlobalValue("__selectProcessor", new Functions.Processes.SelectProcessor(engine));
            engine.SetGlobalValue("__saveState", new SaveState(engine));
            engine.SetGlobalValue("__waitProcess", new WaitProcess(engine));
            engine.SetGlobalValue("__changeProcessStatus", new ChangeProcessStatus(engine));
            engine.SetGlobalValue("__changeProcessesStatuses", new ChangeProcessStatuses(engine));
            engine.SetGlobalValue("__wait", new Wait(engine));
            engine.SetGlobalValue("__releaseWaiters", new ReleaseWaiters(engine));
            engine.SetGlobalValue("__suspend", new Suspend(engine));
            engine.SetGlobalValue("__getSuspended", new GetSuspended(engine));
            engine.SetGlobalValue("__enqueueMessage", new EnqueueMessage(engine));
            engine.SetGlobalValue("__dequeueMessage", new DequeueMessage(engine));
            engine.SetGlobalValue("__getMessages", new GetMessages(engine));
            engine.SetGlobalValue("__enqueueMultipleMessages", new EnqueueMultipleMessages(engine));
            engine.SetGlobalValue("__lock", new Lock(engine));
            engine.SetGlobalValue("__unlock", new Unlock(engine));
            engine.SetGlobalValue("__removeAll", new RemoveAll(engine));
            engine.SetGlobalValue("__removeMessage", new RemoveMessage(engine));
            engine.SetGlobalValue("__getResolveLinks", new GetResolveLinks(engine));
            engine.SetGlobalValue("__getServiceContainer", new GetServiceContainer(engine));
            engine.SetGlobalValue("__getExpiredServiceContainersIds", new GetExpiredServiceContainersIds(engine));

            // One constructor for each directory entry kind, matching the eleven DET_ flags below.
            engine.SetGlobalValue("Assembly", new AssemblyObjectConstructor(engine));
            engine.SetGlobalValue("Folder", new FolderObjectConstructor(engine));
            engine.SetGlobalValue("Link", new LinkObjectConstructor(engine));
            engine.SetGlobalValue("Message", new MessageObjectConstructor(engine));
            engine.SetGlobalValue("Process", new ProcessObjectConstructor(engine));
            engine.SetGlobalValue("Processor", new ProcessorObjectConstructor(engine));
            engine.SetGlobalValue("ServiceContainer", new ServiceContainerObjectConstructor(engine));
            engine.SetGlobalValue("Set", new SetObjectConstructor(engine));
            engine.SetGlobalValue("State", new StateObjectConstructor(engine));
            engine.SetGlobalValue("Workflow", new WorkflowObjectConstructor(engine));
            engine.SetGlobalValue("Role", new RoleObjectConstructor(engine));

            // Each entry type has its own bit, so types combine with "|". DET_ALL is 0x7FF, the OR
            // of all eleven bits from 0x001 to 0x400, and DET_FOLDER | DET_LINK is 0x006.
            engine.SetGlobalValue("DET_ALL", 0x7FF);
            engine.SetGlobalValue("DET_ASSEMBLY", 0x001);
            engine.SetGlobalValue("DET_FOLDER", 0x002);
            engine.SetGlobalValue("DET_LINK", 0x004);
            engine.SetGlobalValue("DET_MESSAGE", 0x008);
            engine.SetGlobalValue("DET_PROCESS", 0x010);
            engine.SetGlobalValue("DET_PROCESSOR", 0x020);
            engine.SetGlobalValue("DET_ROLE", 0x040);
            engine.SetGlobalValue("DET_SERVICE_CONTAINER", 0x080);
            engine.SetGlobalValue("DET_SET", 0x100);
            engine.SetGlobalValue("DET_STATE", 0x200);
            engine.SetGlobalValue("DET_WORKFLOW", 0x400);

            engine.SetGlobalValue("SORT_DEFAULT", 0);
            engine.SetGlobalValue("SORT_BY_NAME", 1);
            engine.SetGlobalValue("SORT_BY_UPDATE_TIMESTAMP", 2);
            engine.SetGlobalValue("SORT_BY_CREATION_TIMESTAMP", 3);

            engine.SetGlobalValue("ASC", 0);
            engine.SetGlobalValue("DESC", 1);

            engine.SetGlobalValue("BLOB_FORMAT_TEXT", 0);
            engine.SetGlobalValue("BLOB_FORMAT_BIN", 1);
            engine.SetGlobalValue("BLOB_FORMAT_GZIP", 2);

            // Permission values are separate bits and combine the same way: READ | WRITE is 3, and
            // all three together make 7.
            engine.SetGlobalValue("READ", 1);
            engine.SetGlobalValue("WRITE", 2);
            engine.SetGlobalValue("CREATE_CHILDREN", 4);

            // Starts as an empty object on each engine, set before the library runs.
            engine.SetGlobalValue("$xmlns", engine.Object.Construct());
            // Runs last, after every global above is in place, so the library text can use them
            // while it loads; an error in that text is thrown out of InitEngine.
            engine.Execute(Scripts);
            return engine;
        }

        /// <summary>
        /// Class that defines the options provided to <see cref="Setup"/> class on engine initialization.
        /// </summary>  
        /// 

        public sealed class Options
        {
            /// <summary>
            /// Each Func property takes the engine being set up and returns an object built for
            /// that engine.
            /// </summary>
            public Func<ScriptEngine, ObjectInstance> DirectoryObject { get; set; }
            public Func<ScriptEngine, ObjectInstance> FileSystemObject { get; set; }
            public Func<ScriptEngine, ObjectInstance> InObject { get; set; }
            public bool CreateOutObject { get; set; }
        }
    }
}
