/*
 * Traces directory service calls as a Spring method interceptor wrapped around the target. Invoke
 * finds a renderer for the arguments and one for the return value by method name. When both exist,
 * it traces the method name, the ambient transaction and the rendered arguments, then proceeds and
 * traces the rendered result; if the call throws, it logs the exception as an error and rethrows
 * it. Calls to other methods proceed untraced. DirectoryEntryRenderer turns entries into
 * multi-line text through the entry visitor, writing only whether binary fields are present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AopAlliance.Intercept;
using Flower.Logging;
using Flower.Services.Data;

namespace Flower.Directory.Host.Default.Advices
{
    class Logging : IMethodInterceptor
    {
        /// <summary>
        /// The source string is passed to LogManager.CreateLog to choose the log this interceptor
        /// writes to.
        /// </summary>
        public Logging(string source)
        {
            _log = LogManager.CreateLog(source);
        }

        /// <summary>
        /// Reads the System.Transactions ambient transaction at call time, so the trace shows the
        /// transaction the call runs in, if there is one.
        /// </summary>
        private string GetTransactionInfo()
        {
            if (System.Transactions.Transaction.Current != null)
            {
                return string.Format("Transaction {0} {1}.",
                                     System.Transactions.Transaction.Current.TransactionInformation.LocalIdentifier,
                                     System.Transactions.Transaction.Current.IsolationLevel);
            }

            return "No transaction";
        }

        /// <summary>
        /// Indent put before each entry when a list of entries is rendered.
        /// </summary>
        private const string IND = "  ";
        private const string FIELD_IND = "    ";

        /// <summary>
        /// NULL is written for a null value, and BLOB stands for binary content that is present;
        /// the bytes themselves are never written.
        /// </summary>
        private const string NULL = "null";
        private const string BLOB = "BLOB";

        /// <summary>
        /// Each instance collects one entry's text in _builder, so the public Render creates a new
        /// renderer for every entry instead of sharing one.
        /// </summary>
        private class DirectoryEntryRenderer : IDirectoryEntryVisitor
        {
            public static string Render(DirectoryEntry entry)
            {
                var renderer = new DirectoryEntryRenderer();
                entry.AcceptVisitor(renderer);
                return renderer._builder.ToString();
            }

            /// <summary>
            /// Renders each entry on its own line, prefixed with IND. An empty sequence gives an
            /// empty string, which the callers still wrap in brackets.
            /// </summary>
            public static string Render(IEnumerable<DirectoryEntry> entries)
            {
                var builder = new StringBuilder();

                foreach (var entry in entries)
                {
                    builder.AppendLine(IND + Render(entry));
                }

                return builder.ToString();
            }

            /// <summary>
            /// Joins the entries as role: permission pairs separated by semicolons. For example,
            /// two entries render as { role1: perm1; role2: perm2 }, and an empty list gives braces
            /// with two spaces between them.
            /// </summary>
            private static string Render(IEnumerable<AccessControlEntry> acl)
            {
                return "{ " + string.Join("; ",
                                          acl.Select(
                                              ent => string.Format("{0}: {1}", ent.Role, ent.Permission))) + " }";
            }

            private readonly StringBuilder _builder = new StringBuilder();

            /// <summary>
            /// Template shared by every Visit. It writes a header with the type name (the doubled
            /// brace in the format string is a literal brace), then the common fields each on an
            /// indented line, then the type-specific lines from renderFields, then a closing brace
            /// indented two spaces. For a Folder with Id 5 and no name, the text starts Folder {,
            /// followed by Id = 5 and Name = null on their own lines.
            /// </summary>
            private void Render(string entryType, DirectoryEntry entry, Action renderFields)
            {
                _builder.AppendFormat("{0} {{\n", entryType);
                _builder.AppendFormat("    Id = {0}\n", entry.Id ?? NULL);
                _builder.AppendFormat("    Name = {0}\n", entry.Name ?? NULL);
                _builder.AppendFormat("    CreatedOn = {0}\n", entry.CreatedOn);
                _builder.AppendFormat("    UpdatedOn = {0}\n", entry.UpdatedOn);
                _builder.AppendFormat("    AccessControlList = {0}\n",
                                     Render(entry.AccessControlList));

                renderFields();

                // The text ends without a newline; the list renderer adds one with AppendLine.
                _builder.Append("  }");
            }

            public void Visit(Assembly assembly)
            {
                Render("Assembly", assembly, () =>
                {
                    _builder.AppendFormat("    Image = {0}\n",
                        assembly.Image != null ? BLOB : NULL);
                });
            }

            public void Visit(Folder folder)
            {
                Render("Folder", folder, () => { });
            }

            public void Visit(Link link)
            {
                Render("Link", link, () =>
                {
                    _builder.AppendFormat("    Target = {0}\n", link.Target ?? NULL);
                });
            }

            public void Visit(Message message)
            {
                Render("Message", message, () =>
                {
                    _builder.AppendFormat("    Data = {0}\n",
                        message.Data != null ? BLOB : NULL);
                });
            }

            public void Visit(Process process)
            {
                Render("Process", process, () =>
                {
                    _builder.AppendFormat("    Workflow = {0}\n",
                        process.Workflow ?? NULL);
                });
            }

            public void Visit(Processor processor)
            {
                Render("Processor", processor, () =>
                {
                    // The processor's configuration is logged under the label
                    // CallbackEndpointConfiguration and shown only as BLOB or null.
                    _builder.AppendFormat("    CallbackEndpointConfiguration = {0}\n",
                        processor.Configuration != null ? BLOB : NULL);
                });
            }

            public void Visit(Role role)
            {
                Render("Role", role, () =>
                    {
                        // User names are joined with commas, so an empty list leaves nothing after
                        // the equals sign.
                        _builder.AppendFormat("    Users = {0}\n",
                            role.Users != null ? string.Join(", ", role.Users) : NULL);
                    });
            }

            public void Visit(ServiceContainer serviceContainer)
            {
                Render("ServiceContainer", serviceContainer, () =>
                {
                    _builder.AppendFormat("    Configuration = {0}\n",
                        serviceContainer.Configuration != null ? BLOB : NULL);
                });
            }

            public void Visit(Set set)
            {
                Render("Set", set, () =>
                {
                    _builder.AppendFormat("    MessageType = {0}\n", set.MessageType ?? NULL);
                    _builder.AppendFormat("    Capacity = {0}\n", set.Capacity);
                });
            }

            public void Visit(State state)
            {
                Render("State", state, () =>
                {
                    _builder.AppendFormat("    Data = {0}\n",
                        state.Data != null ? BLOB : NULL);
                });
            }

            public void Visit(Workflow workflow)
            {
                Render("Workflow", workflow, () =>
                    {
                        _builder.AppendFormat("    DefinitionType = {0}\n",
                                              workflow.DefinitionType
                                              ?? NULL);
                        _builder.AppendFormat("    PreferredProcessors = {0}\n",
                            workflow.PreferredProcessors != null
                                ? string.Join(", ", workflow.PreferredProcessors)
                                : NULL);
                    });
            }

            public void Visit(DirectoryEntryInfo directoryEntryInfo)
            {
                Render("DirectoryEntryInfo", directoryEntryInfo, () =>
                {
                    _builder.AppendFormat("    Type = {0}\n", directoryEntryInfo.Type);
                });
            }
        }

        /// <summary>
        /// Set once in the constructor; each instance writes to the log named by its source.
        /// </summary>
        private readonly Log _log;

        /// <summary>
        /// Argument renderers, keyed by method name. Most pass the whole Arguments array to
        /// string.Format, where it fills the params array so that element i replaces {i}. For
        /// example, GetChildren with parent /a, offset 0 and limit 10 renders parent: /a, then the
        /// middle arguments, then offset: 0 and limit: 10, each on its own indented line. Save
        /// renders its entry with DirectoryEntryRenderer instead, and ExecuteScript logs no
        /// arguments.
        /// </summary>
        private static readonly Dictionary<string, Func<IMethodInvocation, string>> InArgsRenderers =
            new Dictionary<string, Func<IMethodInvocation, string>>
            {
                {
                    "GetPathById", inv => string.Format("  id: {0}\n", inv.Arguments)
                },
                {
                    "Get", inv => string.Format("  what: {0}\n", inv.Arguments)
                },
                {
                    "GetInfo", inv => string.Format("  what: {0}\n", inv.Arguments)
                },
                {
                    "GetChildren", inv => string.Format("  parent: {0}\n  entryTypes: {1}\n  property: {2}\n  order: {3}\n  offset: {4}\n  limit: {5}\n", inv.Arguments)
                },
                {
                    "GetChildrenInfo", inv => string.Format("  parent: {0}\n  entryTypes: {1}\n  property: {2}\n  order: {3}\n  offset: {4}\n  limit: {5}\n", inv.Arguments)
                },
                {
                    "CountChildren", inv => string.Format("  parent: {0}\n  entryTypes: {1}\n", inv.Arguments)
                },
                {
                    "GetAncestor", inv => string.Format("  child: {0}\n  n: {1}\n  ancestorEntryTypes: {2}\n", inv.Arguments)
                },
                {
                    "GetAncestorInfo", inv => string.Format("  child: {0}\n  n: {1}\n  ancestorEntryTypes: {2}\n", inv.Arguments)
                },
                {
                    "Find", inv => string.Format("  what: {0}\n  entryTypes: {1}\n", inv.Arguments)
                },
                {
                    "Save", inv => string.Format("  parent: {0}\n  entry: {1}\n",
                        inv.Arguments[0],
                        DirectoryEntryRenderer.Render((DirectoryEntry) inv.Arguments[1]))
                },
                {
                    "Move", inv => string.Format("  what: {0}\n  where: {1}\n", inv.Arguments)
                },
                {
                    "Remove", inv => string.Format("  what: {0}\n", inv.Arguments)
                },
                {
                    "Exists", inv => string.Format("  what: {0}\n  timestamp: {1}\n", inv.Arguments)
                },
                {
                    "ExecuteScript", inv => string.Empty
                }
            };

        /// <summary>
        /// Return-value renderers, keyed by method name. When a renderer returns null, as for Move,
        /// Remove and ExecuteScript, Invoke logs that the method finished instead of what it
        /// returned. Single-entry results start with a newline and two spaces so the entry text
        /// begins on its own line, and sequences are wrapped in brackets with one entry per line.
        /// </summary>
        private static readonly Dictionary<string, Func<object, string>> RetvalsRenderers =
            new Dictionary<string, Func<object, string>>
            {
                {
                    "GetPathById", retval => retval.ToString()
                },
                {
                    "Get", retval => retval != null
                        ? "\n  " + DirectoryEntryRenderer.Render((DirectoryEntry) retval)
                        : "null"
                },
                {
                    "GetInfo", retval => retval != null
                        ? "\n  " + DirectoryEntryRenderer.Render((DirectoryEntry) retval)
                        : "null"
                },
                {
                    "GetChildren", retval => "[\n" +
                        DirectoryEntryRenderer.Render((IEnumerable<DirectoryEntry>) retval) + "]\n"
                },
                {
                    "GetChildrenInfo", retval => "[\n"
                        + DirectoryEntryRenderer.Render((IEnumerable<DirectoryEntry>) retval) + "]\n"
                },
                {
                    "CountChildren", retval => retval.ToString()
                },
                {
                    "GetAncestor", retval => retval != null
                        ? "\n  " + DirectoryEntryRenderer.Render((DirectoryEntry) retval)
                        : "null"
                },
                {
                    "GetAncestorInfo", retval => retval != null
                        ? "\n  " + DirectoryEntryRenderer.Render((DirectoryEntry) retval)
                        : "null"
                },
                {
                    "Find", retval => "[\n" +
                        DirectoryEntryRenderer.Render((IEnumerable<DirectoryEntry>) retval) + "]\n"
                },
                {
                    "Save", retval => retval.ToString()
                },
                {
                    "Move", retval => null
                },
                {
                    "Remove", retval => null
                },
                {
                    "Exists", retval => retval.ToString()
                },
                {
                    "ExecuteScript", retval => null
                }
            };

        public object Invoke(IMethodInvocation invocation)
        {
            var methodName = invocation.Method.Name;

            Func<IMethodInvocation, string> inArgsRenderer;

            // Both tables must hold the method name; if either one lacks it, the call proceeds
            // with no trace and no error logging.
            if (!InArgsRenderers.TryGetValue(methodName, out inArgsRenderer))
            {
                return invocation.Proceed();
            }

            Func<object, string> retValRenderer;

            if (!RetvalsRenderers.TryGetValue(methodName, out retValRenderer))
            {
                return invocation.Proceed();
            }

            // The message is built inside a delegate, so the argument renderer runs only when that
            // delegate is called.
            _log.Trace(()
                => string.Format("Executing method {0}\n{1}\n{2}",
                    methodName,
                    GetTransactionInfo(),
                    inArgsRenderer(invocation)));

            object retval;

            try
            {
                retval = invocation.Proceed();

                // retval is captured by the delegate, so the result is rendered only when the
                // trace message is built.
                _log.Trace(() =>
                {
                    var retValStr = retValRenderer(retval);

                    return retValStr == null
                        ? string.Format("Method {0} is finished", methodName)
                        : string.Format("Method {0} returned {1}", methodName, retValStr);
                });
            }
            catch (Exception ex)
            {
                // throw; rethrows the same exception with its stack trace, so logging here does
                // not change what the caller or any outer advice receives.
                _log.Error(() => string.Format("Method {0} thrown exception", methodName), ex);

                throw;
            }
            return retval;
        }
    }
}
