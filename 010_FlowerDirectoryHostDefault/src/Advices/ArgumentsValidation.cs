/*
 * Checks the arguments of directory service calls before the target method runs, as a Spring
 * before advice. Before looks up the called method's name in the Validations table and, if it
 * finds an entry, runs it against the raw argument array; methods with no entry are not checked.
 * Each check reports a failure by throwing a FaultException<DirectoryFault> with the
 * InvalidArgument code, and that exception keeps the call from reaching the target. For Save, the
 * general checks on the entry are followed by DirectoryEntryValidator, a visitor that adds rules
 * for each concrete entry type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using AopAlliance.Aop;
using Flower.Services;
using Flower.Services.Data;
using Spring.Aop;
using Flower.Directory.Util;

namespace Flower.Directory.Host.Default.Advices
{
    class ArgumentsValidation : IMethodBeforeAdvice
    {
        /// <summary>
        /// The advice returns nothing, so throwing is the only way it can reject a call and keep
        /// the target method from running.
        /// </summary>
        public void Before(MethodInfo method, object[] args, object target)
        {
            Action<object[]> validation;
            if (Validations.TryGetValue(method.Name, out validation))
            {
                validation(args);
            }
        }

        /// <summary>
        /// Checks are keyed by method name alone, so every overload of a name gets the same check.
        /// Each lambda reads arguments by position, with args[0] being the first parameter of the
        /// service method.
        /// </summary>
        private static readonly Dictionary<string, Action<object[]>> Validations = new Dictionary<string, Action<object[]>>
        {
            {
                "GetPathById", args =>
                {
                    // The as cast yields null for a non-string argument, so a missing or wrongly
                    // typed id takes the same path as an empty one.
                    var id = args[0] as string;

                    if (string.IsNullOrEmpty(id))
                    {
                        ThrowArgumentNull("id");
                    }

                    // A non-empty string that is not a valid id is also reported with the
                    // InvalidArgument code and the "is null" message.
                    if (!DirectoryUtil.IsId(id))
                    {
                        ThrowArgumentNull("id");
                    }
                }
            },
            {
                "Get", args =>
                {
                    // Get, GetInfo, Find, Remove and Exists only require a non-empty first
                    // argument; their other arguments are not checked.
                    if (string.IsNullOrEmpty(args[0] as string))
                    {
                        ThrowArgumentNull("what");
                    }
                }
            },
            {
                "GetInfo", args =>
                {
                    if (string.IsNullOrEmpty(args[0] as string))
                    {
                        ThrowArgumentNull("what");
                    }
                }
            },
            {
                "GetChildren", args =>
                {
                    if (string.IsNullOrEmpty(args[0] as string))
                    {
                        ThrowArgumentNull("parent");
                    }

                    // args[4] and args[5] are unboxed as long, and only negative values are
                    // rejected, so an offset of 0 or a limit of 0 passes. Both failures go through
                    // ThrowArgumentNull, so the message reads, for example, Argument offset is
                    // null.
                    if ((long) args[4] < 0)
                    {
                        ThrowArgumentNull("offset");
                    }

                    if ((long) args[5] < 0)
                    {
                        ThrowArgumentNull("limit");
                    }
                }
            },
            {
                "GetChildrenInfo", args =>
                {
                    if (string.IsNullOrEmpty(args[0] as string))
                    {
                        ThrowArgumentNull("parent");
                    }

                    if ((long) args[4] < 0)
                    {
                        ThrowArgumentNull("offset");
                    }

                    if ((long) args[5] < 0)
                    {
                        ThrowArgumentNull("limit");
                    }
                }
            },
            {
                "CountChildren", args =>
                {
                    if (string.IsNullOrEmpty(args[0] as string))
                    {
                        ThrowArgumentNull("parent");
                    }
                }
            },
            {
                "GetAncestor", args =>
                {
                    if (string.IsNullOrEmpty(args[0] as string))
                    {
                        ThrowArgumentNull("child");
                    }
                }
            },
            {
                "GetAncestorInfo", args =>
                {
                    if (string.IsNullOrEmpty(args[0] as string))
                    {
                        ThrowArgumentNull("child");
                    }
                }
            },
            {
                "Find", args =>
                {
                    if (string.IsNullOrEmpty(args[0] as string))
                    {
                        ThrowArgumentNull("what");
                    }
                }
            },
            {
                "Save", args =>
                {
                    // A second argument that is not a DirectoryEntry becomes null here and is
                    // reported as a missing entry.
                    var entry = args[1] as DirectoryEntry;

                    if (entry == null)
                    {
                        ThrowArgumentNull("entry");
                    }

                    // The parent may be empty only when the entry already has an Id. For example,
                    // an entry with a null Id and an empty parent fails, while an entry with its
                    // Id set passes with any parent.
                    if (string.IsNullOrEmpty(args[0] as string) && entry.Id == null)
                    {
                        ThrowArgumentNull("parent");
                    }

                    // Id and Name are both optional, but when present each must pass its
                    // DirectoryUtil check.
                    if (entry.Id != null && !DirectoryUtil.IsId(entry.Id))
                    {
                        ThrowInvalidArgument("Entry id is invalid.");
                    }

                    if (entry.Name != null && !DirectoryUtil.IsValidDirectoryEntryName(entry.Name))
                    {
                        ThrowInvalidArgument("Entry name is invalid.");
                    }
                    
                    // Dispatches to the Visit overload for the entry's concrete type, which
                    // applies the type-specific rules below.
                    entry.AcceptVisitor(new DirectoryEntryValidator());
                }
            },
            {
                "Move", args =>
                {
                    if (string.IsNullOrEmpty(args[0] as string))
                    {
                        ThrowArgumentNull("what");
                    }

                    if (string.IsNullOrEmpty(args[1] as string))
                    {
                        ThrowArgumentNull("where");
                    }
                }
            },
            {
                "Remove", args =>
                {
                    if (string.IsNullOrEmpty(args[0] as string))
                    {
                        ThrowArgumentNull("what");
                    }
                }
            },
            {
                "Exists", args =>
                {
                    if (string.IsNullOrEmpty(args[0] as string))
                    {
                        ThrowArgumentNull("what");
                    }
                }
            },
            {
                "ExecuteScript", args =>
                {
                    if (string.IsNullOrEmpty(args[0] as string))
                    {
                        ThrowArgumentNull("script");
                    }

                    // The collection is tested for null before the Any calls, and null elements
                    // are rejected before arg.Name is read, so the name check never meets a null
                    // element.
                    var parameters = args[1] as ICollection<ScriptParameter>;

                    if (parameters == null)
                    {
                        ThrowArgumentNull("args");
                    }

                    if (parameters.Any(arg => arg == null))
                    {
                        ThrowInvalidArgument("Parameter args contains null.");
                    }

                    if (parameters.Any(arg => string.IsNullOrEmpty(arg.Name)))
                    {
                        ThrowInvalidArgument("Parameter name is null.");
                    }
                }
            }
        };

        /// <summary>
        /// This method never returns normally, and the checks rely on that: Save reads entry.Id
        /// only after the null test, because this call has already thrown for a null entry.
        /// </summary>
        private static void ThrowArgumentNull(string argName)
        {
            throw new FaultException<DirectoryFault>(
                new DirectoryFault {Code = DirectoryFaultCode.InvalidArgument},
                string.Format("Argument {0} is null.", argName));
        }

        private static void ThrowInvalidArgument(string reason)
        {
            // This uses the same InvalidArgument code as ThrowArgumentNull, so callers tell the two
            // kinds apart only by the message text.
            throw new FaultException<DirectoryFault>(
                new DirectoryFault {Code = DirectoryFaultCode.InvalidArgument},
                reason);
        }

        /// <summary>
        /// Type-specific rules for Save. Each Visit throws on the first rule that is broken; Folder
        /// and DirectoryEntryInfo have no rules.
        /// </summary>
        private class DirectoryEntryValidator : IDirectoryEntryVisitor
        {
            public void Visit(Flower.Services.Data.Assembly assembly)
            {
                if (assembly.Image == null)
                {
                    ThrowArgumentNull("Assembly.Image");
                }
            }

            public void Visit(Folder folder)
            {
            }

            public void Visit(Link link)
            {
                if (link.Target == null)
                {
                    ThrowArgumentNull("Link.Target");
                }
            }

            public void Visit(Message message)
            {
                // Message data is optional, but a blob that is present must carry its bytes.
                // Processor configuration follows the same rule.
                if (message.Data != null && message.Data.Data == null)
                {
                    ThrowArgumentNull("Blob.Data");
                }
            }

            public void Visit(Process process)
            {
                if (process.Workflow == null)
                {
                    ThrowArgumentNull("Process.Workflow");
                }
            }

            public void Visit(Processor processor)
            {
                if (processor.Configuration != null && processor.Configuration.Data == null)
                {
                    ThrowArgumentNull("Blob.Data");
                }
            }

            public void Visit(Role role)
            {
                // Users is required and is tested for null before Any, since Any on a null
                // collection would throw instead of producing the fault.
                if (role.Users == null)
                {
                    ThrowArgumentNull("Role.Users");
                }

                if (role.Users.Any(u => u == null))
                {
                    ThrowInvalidArgument("Role.Users contains nulls.");
                }
            }

            public void Visit(ServiceContainer serviceContainer)
            {
                // Unlike Message and Processor, a service container must have its configuration
                // blob, and that blob must have data.
                if (serviceContainer.Configuration == null)
                {
                    ThrowArgumentNull("ServiceContainer.Configuration");
                }

                if (serviceContainer.Configuration.Data == null)
                {
                    ThrowArgumentNull("Blob.Data");
                }
            }

            public void Visit(Set set)
            {
                if (set.MessageType == null)
                {
                    ThrowArgumentNull("Set.MessageType");
                }
            }

            public void Visit(State state)
            {
                // State data is required at both levels, and the outer level is checked first.
                if (state.Data == null)
                {
                    ThrowArgumentNull("State.Data");
                }

                if (state.Data.Data == null)
                {
                    ThrowArgumentNull("Blob.Data");
                }
            }

            public void Visit(Workflow workflow)
            {
                if (workflow.DefinitionType == null)
                {
                    ThrowArgumentNull("Workflow.DefinitionType");
                }
            }

            public void Visit(DirectoryEntryInfo directoryEntryInfo)
            {
            }
        }
    }
}
