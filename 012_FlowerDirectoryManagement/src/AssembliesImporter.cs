/*
 * Uploads assembly files into the directory service. Each path is loaded reflection-only, and its
 * workflow definition types are created or repointed under /Workflows. Its image is saved under a
 * parent path derived from its name, and a "Latest" link beside it is created or moved to the
 * highest version. During loading, a temporary ReflectionOnlyAssemblyResolve handler serves
 * dependencies from the input list, then the current directory, then the domain base directory,
 * then by name. It records each dependency not found in the input, and afterwards warns about
 * recorded ones outside the System and Flower prefixes that the directory lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Flower.Logging;
using Flower.Services;
using Flower.Services.Data;
using Flower.Directory.Util;
using Flower.Workflow;
using Assembly = System.Reflection.Assembly;

namespace Flower.Directory.Management
{
	public static class AssembliesImporter
	{
		/// <summary>
		/// 0x100000 is 1,048,576 bytes; it sizes both the FileStream buffer and the initial
		/// MemoryStream capacity for the image copy.
		/// </summary>
		private const int ASSEMBLY_READ_BUFFER_SIZE = 0x100000;

		private static readonly Log Log = LogManager.CreateLog(typeof (AssembliesImporter).Name);

		public static void ImportAssemblies(this IDirectory directory, ICollection<string> paths)
		{
			Log.Info(string.Format("Assemblies to upload\n{0}", string.Join("\n", paths)));
			var dependencies = new List<AssemblyName>();
			// The handler closes over paths and dependencies, so it is built per call and is only
			// valid while this import runs.
			ResolveEventHandler resolveHandler = (sender, args) =>
			{
				Log.Trace(() => string.Format("Resolving assembly {0}.", args.Name));
				var requestedName = new AssemblyName(args.Name);
				foreach (var path in paths)
				{
					// Ordinal file name test: an input "C:\x\Foo.dll" serves a request for "Foo",
					// "C:\x\MyFoo.dll" does not.
					if (Path.GetFileName(path.Replace('\\', '/')) == requestedName.Name + ".dll")
					{
						Log.Trace(
							string.Format("Assembly {0} found in the input. Loading from {1}.", args.Name, path));
						return Assembly.ReflectionOnlyLoadFrom(path);
					}
				}
				// Only requests not served from the input list are recorded; they are checked
				// against the directory once all uploads finish.
				dependencies.Add(requestedName);
				// Example: a request for "Foo" with current directory C:\work probes
				// "C:\work\Foo.dll".
				var candidatePath = System.IO.Directory.GetCurrentDirectory() + "\\" + requestedName.Name + ".dll";
				if(File.Exists(candidatePath))
				{
					Log.Trace(string.Format("Loading assembly {0} from the current directory {1}.", args.Name, System.IO.Directory.GetCurrentDirectory()));
					return Assembly.ReflectionOnlyLoadFrom(candidatePath);
				}
				candidatePath = AppDomain.CurrentDomain.BaseDirectory + requestedName.Name + ".dll";
				if(File.Exists(candidatePath))
				{
					Log.Trace(string.Format("Loading assembly {0} from the current domain base path {1}.", args.Name, AppDomain.CurrentDomain.BaseDirectory));
					return Assembly.ReflectionOnlyLoadFrom(candidatePath);
				}
				Log.Trace(string.Format("Loading assembly {0} by name.", args.Name));
				return Assembly.ReflectionOnlyLoad(requestedName.FullName);
			};
			// Attached before the first load because type and attribute inspection in
			// reflection-only context triggers resolution; the finally detaches it even when an
			// upload throws.
			AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += resolveHandler;
			try
			{
				foreach (var assemblyPath in paths)
				{
					var assembly = Assembly.ReflectionOnlyLoadFrom(assemblyPath);
					var name = assembly.GetName();
					Log.Info(string.Format("Uploading assembly {0}.", assembly.FullName));
					// A non-null info means an entry already exists at this assembly's path; its
					// Id is reused below so Save overwrites it instead of adding a second one.
					var info = directory.GetInfo(DirectoryUtil.AssemblyNameToPath(name));
					if (info != null)
					{
						Log.Warning(string.Format("Assembly {0} is already uploaded. Rewriting.", assembly.FullName));
					}
					var parent = DirectoryUtil.MakeAssemblyEntryParentPath(name);
					// Runs before the image is saved and is where GetTypes forces dependency
					// resolution, so a missing dependency fails here before anything for this
					// assembly is stored.
					directory.UpdateWorkflowsOfAssembly(assembly);
					var assemblyEntry = new Services.Data.Assembly
					{
						Id = (info != null) ? info.Id : null,
						Name = DirectoryUtil.MakeAssemblyEntryName(name),
						AccessControlList = new List<AccessControlEntry>
						{
							new AccessControlEntry
							{
								Role = "Application",
								Permission = Permission.Read
							},
							new AccessControlEntry
							{
								Role = "Processor",
								Permission = Permission.Read
							}
						}
					};
					using (var fileStream = new FileStream(assemblyPath, FileMode.Open, FileAccess.Read, FileShare.Read,
						ASSEMBLY_READ_BUFFER_SIZE))
					{
						var memoryStream = new MemoryStream(ASSEMBLY_READ_BUFFER_SIZE);
						fileStream.CopyTo(memoryStream);
						assemblyEntry.Image = memoryStream.ToArray();
					}
					// The returned id becomes the target of the "Latest" link.
					var assemblyEntryId = directory.Save(parent, assemblyEntry);
					var lastAssemblyLink = directory.Get(parent + "/Latest") as Link;
					if (lastAssemblyLink != null)
					{
						var fullPath = directory.GetPathById(lastAssemblyLink.Target);
						string path;
						string latestVersion;
						DirectoryUtil.CutPathTailSegment(fullPath, out path, out latestVersion);
						if (name.Version.CompareTo(new Version(latestVersion)) > 0)
						{
							lastAssemblyLink.Target = assemblyEntryId;
							// The link is saved under the target's folder, which is its own folder
							// when the target was saved beside it.
							directory.Save(path, lastAssemblyLink);
						}
					}
					else
					{
						// First upload for this parent creates the link pointing at the entry just
						// saved.
						directory.Save(parent, new Link
						{
							Name = "Latest",
							Target = assemblyEntryId,
							AccessControlList = new List<AccessControlEntry>
							{
								new AccessControlEntry
								{
									Role = "Application",
									Permission = Permission.Read
								},
								new AccessControlEntry
								{
									Role = "Processor",
									Permission = Permission.Read
								}
							}
						});
					}
				}
			}
			finally
			{
				AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= resolveHandler;
			}
			// Prefix tests are ordinal and case-sensitive, so any name starting with "System" or
			// "Flower" is skipped; DateTime.MinValue is passed to Exists.
			var missingDependencies =
				dependencies.Where(dep =>
					!dep.Name.StartsWith("System", StringComparison.Ordinal) &&
					!dep.Name.StartsWith("Flower", StringComparison.Ordinal) &&
					!directory.Exists(DirectoryUtil.AssemblyNameToPath(dep), DateTime.MinValue)).Select(
						dep => dep.FullName).ToList();
			if (missingDependencies.Count > 0)
			{
				Log.Warning(string.Format("The following dependencies are not found in the directory:\n{0}",
					string.Join("\n", missingDependencies)));
			}
		}


		/// <summary>
		/// For each workflow type, builds its directory path, creates the workflow if nothing is
		/// there, and repoints an existing workflow only when its definition type's assembly
		/// version is strictly lower than the uploaded one. Example: type My.Orders.OrderFlow with
		/// no path attribute maps to "/Workflows/My/Orders/OrderFlow".
		/// </summary>
		private static void UpdateWorkflowsOfAssembly(this IDirectory directory, Assembly assembly)
		{
			foreach (var type in ExtractWorkflowDefinitionTypes(assembly))
			{
				Log.Info(string.Format("Workflow definition found {0}.", type.FullName));
				var workflowPath = GetWorkflowPath(type);
				if (workflowPath == null)
				{
					workflowPath = "/Workflows/" + (type.FullName ?? type.Name).Replace('.', '/');
				}
				string path;
				string workflowName;
				DirectoryUtil.CutPathTailSegment(workflowPath, out path, out workflowName);
				var directoryEntry = directory.Get(workflowPath);
				var workflow = directoryEntry as Services.Data.Workflow;
				if (directoryEntry != null)
				{
					if (workflow != null)
					{
						var assemblyName = DirectoryUtil.AssemblyNameFromTypeName(workflow.DefinitionType);
						if (assemblyName != null)
						{
							if (assemblyName.Version != null)
							{
								// Equal versions count as up to date, so re-uploading the same
								// version leaves the workflow's DefinitionType unchanged.
								if (assemblyName.Version.CompareTo(assembly.GetName().Version) < 0)
								{
									Log.Info(string.Format("Version of the assembly being uploaded is greater than the assembly version of the definition type {0} of the workflow {1}. The workflow needs to be updated.",
										workflow.DefinitionType, workflowPath));
									workflow.DefinitionType = type.AssemblyQualifiedName;
									directory.Save(path, workflow);
								}
								else
								{
									Log.Info(string.Format("The workflow {0} exists and doesn't need to be updated.", workflowPath));
								}
							}
							else
							{
								Log.Warning(string.Format("Failed to determine the assembly version of the definition type {0} of the workflow {1}. ",
									workflow.DefinitionType, workflowPath));
							}
						}
						else
						{
							Log.Warning(string.Format("The definition type {0} of the workflow {1} is not assembly qualified. Unable to determine assembly version.",
								workflow.DefinitionType, workflowPath));
						}
					}
					else
					{
						Log.Warning(string.Format("Directory entry {0} already exists and it is not a workflow.", workflowPath));
					}
				}
				else
				{
					Log.Info(string.Format("Creating workflow {0}.", workflowPath));
					// Roles come from the type's AllowStartTo attributes, each granted read
					// permission.
					directory.Save(path, new Services.Data.Workflow
					{
						Name = workflowName,
						DefinitionType = type.AssemblyQualifiedName,
						AccessControlList = GetWorkflowRoles(type).Select(role => new AccessControlEntry
						{
							Role = role,
							Permission = Permission.Read
						}).ToList()
					});
				}
			}
		}

		/// <summary>
		/// Interfaces are matched by generic definition FullName because types from a
		/// reflection-only load are not identical to the ones typeof yields here.
		/// </summary>
		private static IEnumerable<System.Type> ExtractWorkflowDefinitionTypes(Assembly assembly)
		{
			return from type in assembly.GetTypes()
				where type.FindInterfaces((it, _) => it.IsGenericType && it.GetGenericTypeDefinition().FullName == typeof (IWorkflow<,>).FullName, null).Length > 0
				select type;
		}

		/// <summary>
		/// Uses GetCustomAttributesData because attribute instances cannot be created in
		/// reflection-only context; the first Path attribute wins, e.g. Path("Billing") on
		/// OrderFlow gives "/Workflows/Billing/OrderFlow".
		/// </summary>
		private static string GetWorkflowPath(System.Type type)
		{
			foreach (var attribute in type.GetCustomAttributesData())
			{
				if (attribute.Constructor.DeclaringType != null &&
				    attribute.Constructor.DeclaringType.FullName == typeof (PathAttribute).FullName)
				{
					return "/Workflows/" + attribute.ConstructorArguments[0].Value.ToString() + "/" + type.Name;
				}
			}
			return null;
		}

		/// <summary>
		/// Lazy iterator yielding one role per AllowStartTo attribute; with none it yields the
		/// default pair "Application" and "Processor".
		/// </summary>
		private static IEnumerable<string> GetWorkflowRoles(System.Type type)
		{
			var anyRoleDefined = false;
			foreach (var attribute in type.GetCustomAttributesData())
			{
				if (attribute.Constructor.DeclaringType != null &&
				    attribute.Constructor.DeclaringType.FullName == typeof (AllowStartToAttribute).FullName)
				{
					yield return attribute.ConstructorArguments[0].Value.ToString();
					anyRoleDefined = true;
				}
			}
			if (!anyRoleDefined)
			{
				yield return "Application";
				yield return "Processor";
			}
		}
	}
}
