/*
 * Turns a fluent sequence of structured statement calls into a flat list of activities, where
 * branches and loops become jump activities whose targets are indexes into that list. Each opening
 * call pushes a scope that records its first activity index and the depth of the matching
 * forward-jump stack. End pops the scope, emits its closing activities, sets the opening
 * activity's target and patches every forward jump pushed since the scope opened. Loop and try
 * scopes also record the scopes opened inside them, so Break, Continue and Catch can emit unlock
 * and ForEach cleanup before leaving. Every activity is named through AssignNameAndLocation, and
 * CheckEndState throws while any scope remains open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Flower.Workflow;
using Flower.Processing.Activities;
using Flower.Processing.Interruptions;

namespace Flower.Processing {
	internal class ProcessBuilder: IProcessBuilder {
		/// <summary>
		/// When false, Breakpoint emits nothing and returns at once.
		/// </summary>
		private readonly bool _emitBreakpoints;
		/// <summary>
		/// Owner of __ForEachData; ForEach, End and UnrollScopes emit actions that add or remove
		/// its last entry at run time.
		/// </summary>
		private readonly Process _process;
		/// <summary>
		/// Pending name set by Name or Breakpoint; the next activity passed to
		/// AssignNameAndLocation takes it and clears it.
		/// </summary>
		private string _lastName;

		/// <summary>
		/// Start is the index in _activities of the scope's first activity: the jump whose Position
		/// End patches for If, While, For, ForEach and Lock, the Jump after the If body for Else,
		/// and the EraseWaitBackLinks for Wait. ForwardJumpsStart is the size of the scope's
		/// forward-jump stack when it opened, so End patches only jumps pushed inside it.
		/// </summary>
		private class Scope {
			public ScopeType Type;
			public int Start;
			public int ForwardJumpsStart;
		}

		/// <summary>
		/// Carries the name that GetScopePrefix puts before the names of activities emitted inside
		/// this scope.
		/// </summary>
		private class NamedScope: Scope {
			public string Name;
		}

		/// <summary>
		/// NestedScopes holds the scopes opened while this one is the innermost loop or try scope
		/// and not yet closed; UnrollScopes reads it to undo them early.
		/// </summary>
		private abstract class ContainerScope: Scope {
			public readonly Stack<Scope> NestedScopes;

			protected ContainerScope() {
				NestedScopes = new Stack<Scope>();
			}
		}

		private enum ScopeType {
			If,
			Else,
			While,
			For,
			ForEach,
			TryCatch,
			Wait,
			Lock,
			Named
		}

		/// <summary>
		/// Opened by While, For and ForEach and also pushed on _loopScopes, which Break and
		/// Continue target.
		/// </summary>
		private class LoopScope: ContainerScope {
		}

		/// <summary>
		/// Opened by Try and pushed on _tryCatchScopes; it stays open through Catch and Finally
		/// until End.
		/// </summary>
		private class TryCatchScope: ContainerScope {
		}

		/// <summary>
		/// Keeps the compiled resource and owner delegates so End and UnrollScopes can emit an
		/// Unlock for the same resources as the Lock.
		/// </summary>
		private class LockScope: Scope {
			internal Func<IContext, IEnumerable<string>> Resources;
			internal Func<IContext, string> Owner;
		}

		/// <summary>
		/// Compiled subset of each open ForEach, innermost on top; UpdateCurrent takes the top one.
		/// </summary>
		private readonly Stack<Func<IContext, string>> _forEachSubsets = new Stack<Func<IContext, string>>();
		/// <summary>
		/// Each Else or ElseIf pushes the Jump that ends the previous branch, and the End of the
		/// chain patches all of them to the index after it.
		/// </summary>
		private readonly Stack<Jump> _elseIfJumps = new Stack<Jump>();
		/// <summary>
		/// Break jumps, patched by the End of their loop to the loop exit.
		/// </summary>
		private readonly Stack<Jump> _breakJumps = new Stack<Jump>();
		/// <summary>
		/// Jumps that skip a catch handler, patched by Finally to its start, or else by the End of
		/// the try scope.
		/// </summary>
		private readonly Stack<Jump> _finallyJumps = new Stack<Jump>();
		/// <summary>
		/// Wait activities emitted inside a WaitAny; the End of the wait scope repoints each one
		/// past its back jump.
		/// </summary>
		private readonly Stack<Jump> _waitJumps = new Stack<Jump>();
		private readonly Stack<Scope> _scopes = new Stack<Scope>();
		private readonly Stack<LoopScope> _loopScopes = new Stack<LoopScope>();
		private readonly Stack<TryCatchScope> _tryCatchScopes = new Stack<TryCatchScope>();
		private readonly Stack<Scope> _waitScopes = new Stack<Scope>();
		/// <summary>
		/// Step actions of open For loops, innermost on top; Continue peeks and End pops.
		/// </summary>
		private readonly Stack<Action<IContext>> _forLoopActions = new Stack<Action<IContext>>();
		private readonly List<IActivity> _activities = new List<IActivity>();
		/// <summary>
		/// Count of each statement kind emitted so far, used to number activity names and
		/// locations.
		/// </summary>
		private readonly Dictionary<string, int> _statementCounters = new Dictionary<string, int>();

		/// <summary>
		/// Returns the live list being built, not a copy.
		/// </summary>
		public List<IActivity> Activities
		{
			get { return _activities; }
		} 

		public ProcessBuilder(Process process, bool emitBreakpoints) {
			_process = process;
			_emitBreakpoints = emitBreakpoints;
		}

		/// <summary>
		/// An open scope means an If, loop, try, lock, wait or Begin has no matching End.
		/// </summary>
		public void CheckEndState() {
			if (_scopes.Count > 0) {
				throw new ProcessBuilderException("Unexpected end of process.");
			}
		}

		/// <summary>
		/// The scope is recorded in the innermost loop and innermost try scope. A new loop or try
		/// scope is pushed on _loopScopes or _tryCatchScopes only after this call, so it lands in
		/// the enclosing one's NestedScopes and not its own.
		/// </summary>
		private void PushScope(Scope scope) {
			_scopes.Push(scope);
			if (_loopScopes.Count > 0) {
				_loopScopes.Peek().NestedScopes.Push(scope);
			}
			if (_tryCatchScopes.Count > 0) {
				_tryCatchScopes.Peek().NestedScopes.Push(scope);
			}
		}

		/// <summary>
		/// The innermost loop or try scope is itself on _scopes but not in its own NestedScopes: it
		/// was recorded in the enclosing loop or try scope, so it is popped from that one's.
		/// </summary>
		private Scope PopScope() {
			Scope scope = _scopes.Pop();
			// End pops a loop scope from _loopScopes only after this call, so the closing loop is
			// still on top and must be skipped to reach the one that recorded it.
			LoopScope loopScope = _loopScopes.FirstOrDefault(s => s != scope);
			if (loopScope != null) {
				loopScope.NestedScopes.Pop();
			}
			TryCatchScope tryCatchScope = _tryCatchScopes.FirstOrDefault(s => s != scope);
			if (tryCatchScope != null) {
				tryCatchScope.NestedScopes.Pop();
			}
			return scope;
		}


		/// <summary>
		/// Emits, for each scope still recorded in containerScope, the activity that undoes it: an
		/// Unlock for a lock scope and removal of the last ForEachData for a ForEach scope; other
		/// scope types need nothing. Break, Continue and a Catch handler call it because they leave
		/// those scopes without passing their End.
		/// </summary>
		private void UnrollScopes(ContainerScope containerScope, string statement, int statementIndex) {
			// Stack enumeration runs top first; Reverse gives push order, so outer scopes are
			// undone before inner ones.
			foreach(Scope scope in containerScope.NestedScopes.Reverse()) {
				LockScope lockScope = scope as LockScope;
				if(lockScope != null)
					_activities.Add(AssignNameAndLocation(new Unlock { Resources = lockScope.Resources, Owner = lockScope.Owner }, statement, statementIndex));
				else if(scope.Type == ScopeType.ForEach)
					_activities.Add(AssignNameAndLocation(new Execute { Action = ctx => _process.__ForEachData.RemoveAt(_process.__ForEachData.Count - 1) }, statement, statementIndex));
			}
		}

		/// <summary>
		/// Numbers occurrences of each statement from 1, separately per kind: the first If gets 1
		/// and the second 2, whatever the count for While.
		/// </summary>
		private int GetStatementIndex(string statement) {
			int result;
			if (_statementCounters.TryGetValue(statement, out result)) {
				result++;
			} else {
				result = 1;
			}
			_statementCounters[statement] = result;
			return result;
		}

		/// <summary>
		/// Stack enumeration runs from the top, so the innermost name comes first: Begin("A") then
		/// Begin("B") gives "B : A : ".
		/// </summary>
		private string GetScopePrefix() {
			StringBuilder sb = new StringBuilder();
			foreach (Scope scope in _scopes) {
				var namedScope = scope as NamedScope;
				if (namedScope != null) {
					sb.Append(namedScope.Name).Append(" : ");
				}
			}
			return sb.ToString();
		}


		/// <summary>
		/// A pending Name is used after the scope prefix and must be unique among the activities
		/// emitted so far, else ProcessBuilderException; generated names are not checked. Without
		/// one the name is built, for example "A : If[2](ConditionalJump)" for the second If inside
		/// Begin("A"); generic activity types show their arity suffix, such as ForEach`1.
		/// </summary>
		private Activity AssignNameAndLocation(Activity activity, string statement, int statementIndex) {
			if (_lastName != null) {
				string activityName = GetScopePrefix() + _lastName;
				if (_activities.Any(act => act.Name == activityName)) {
					throw new ProcessBuilderException(string.Format("Activity with the name '{0}' already exists.", activityName));
				}
				activity.Name = activityName;
				_lastName = null;
			}else {
				activity.Name = string.Format("{0}{1}[{2}]({3})", GetScopePrefix(), statement, statementIndex, activity.GetType().Name);
			}
			activity.Location = new ActivityLocation {
				StatementIndex = statementIndex,
				StatementType = statement
			};

			return activity;
		}

		/// <summary>
		/// Names only the next activity emitted; for statements that emit several, such as For or
		/// ForEach, that is the first of them, the init or data-pushing Execute.
		/// </summary>
		public IProcessBuilder Name(string name) {
			if (name == null)
				throw new ArgumentNullException("name");

			_lastName = name;

			return this;
		}

		/// <summary>
		/// Opens a named scope without emitting an activity; its End emits only an End activity and
		/// patches no jumps.
		/// </summary>
		public IProcessBuilder Begin(string name) {
			if (name == null)
				throw new ArgumentNullException("name");

			PushScope(new NamedScope { Type = ScopeType.Named, Name = name});

			return this;
		}

		/// <summary>
		/// The ConditionalJump emitted here sits at Start, and its Position is set later: by Else
		/// or ElseIf to the next branch, or by End to the index after the If.
		/// </summary>
		public IProcessBuilder If(Expression<Func<IContext, bool>> condition) {
			if(condition == null)
				throw new ArgumentNullException("condition");

			// ForwardJumpsStart records the depth of _elseIfJumps, so the chain's End patches only
			// the jumps from this chain.
			PushScope(new Scope { ForwardJumpsStart = _elseIfJumps.Count, Type = ScopeType.If, Start = _activities.Count });

			_activities.Add(AssignNameAndLocation(new ConditionalJump { Condition = condition.Compile() }, "If", GetStatementIndex("If")));
			return this;
		}

		/// <summary>
		/// Closes the If branch with an End and a Jump past the else body, then points the If's
		/// ConditionalJump after that Jump. Example: ConditionalJump at 0, body at 1, End at 2,
		/// Jump at 3; the ConditionalJump gets Position 4, and the closing End patches the Jump.
		/// </summary>
		public IProcessBuilder Else() {
			if(_activities.Count == 0)
				throw new ProcessBuilderException("Process cannot start with Else.");
			if(_scopes.Count == 0)
				throw new ProcessBuilderException(string.Format("Unexpected Else after {0}.", _activities[_activities.Count - 1].Name));

			Scope scope = PopScope();
			if(scope.Type != ScopeType.If)
				throw new ProcessBuilderException(string.Format("Unexpected Else after {0}.", _activities[_activities.Count - 1].Name));

			var statementIndex = GetStatementIndex("Else");
			_activities.Add(AssignNameAndLocation(new End(), "Else", statementIndex));

			// The else scope inherits the chain's ForwardJumpsStart, so its End patches the jumps
			// from every branch.
			PushScope(new Scope { ForwardJumpsStart = scope.ForwardJumpsStart, Type = ScopeType.Else, Start = _activities.Count });

			Jump jump = new Jump();
			_elseIfJumps.Push(jump);

			_activities.Add(AssignNameAndLocation(jump, "Else", statementIndex));

			((ConditionalJump)_activities[scope.Start]).Position = _activities.Count;

			return this;
		}

		/// <summary>
		/// Works like Else but opens a fresh If scope whose ConditionalJump becomes the target of
		/// the previous one, forming a chain that a single End closes.
		/// </summary>
		public IProcessBuilder ElseIf(Expression<Func<IContext, bool>> condition) {
			if(condition == null)
				throw new ArgumentNullException("condition");
			if(_activities.Count == 0)
				throw new ProcessBuilderException("Process cannot start with ElseIf.");

			Scope scope = PopScope();
			if(scope.Type != ScopeType.If)
				throw new ProcessBuilderException(string.Format("Unexpected ElseIf after {0}.", _activities[_activities.Count - 1].Name));

			var statementIndex = GetStatementIndex("ElseIf");
			_activities.Add(AssignNameAndLocation(new End(), "ElseIf", statementIndex));

			Jump jump = new Jump();
			_elseIfJumps.Push(jump);

			_activities.Add(AssignNameAndLocation(jump, "ElseIf", statementIndex));

			// Start is the index the new ConditionalJump is about to take, which is also where the
			// previous ConditionalJump's Position is set to point.
			PushScope(new Scope { ForwardJumpsStart = scope.ForwardJumpsStart, Type = ScopeType.If, Start = _activities.Count });

			((ConditionalJump)_activities[scope.Start]).Position = _activities.Count;

			_activities.Add(AssignNameAndLocation(new ConditionalJump { Condition = condition.Compile() }, "ElseIf", statementIndex));

			return this;
		}

		/// <summary>
		/// Start is the ConditionalJump itself: End's back Jump returns to it, and End sets its
		/// Position to the loop exit.
		/// </summary>
		public IProcessBuilder While(Expression<Func<IContext, bool>> condition) {
			if(condition == null)
				throw new ArgumentNullException("condition");

			var scope = new LoopScope { ForwardJumpsStart = _breakJumps.Count, Type = ScopeType.While, Start = _activities.Count };
			PushScope(scope);
			_loopScopes.Push(scope);

			_activities.Add(AssignNameAndLocation(new ConditionalJump { Condition = condition.Compile() }, "While", GetStatementIndex("While")));

			return this;
		}

		/// <summary>
		/// init is emitted before the loop scope opens, so the back jump at End returns to the
		/// condition and not to init. The step action waits on _forLoopActions and is emitted at
		/// End and at each Continue.
		/// </summary>
		public IProcessBuilder For(Action<IContext> init, Expression<Func<IContext, bool>> condition, Action<IContext> loop) {
			if(init == null)
				throw new ArgumentNullException("init");
			if(condition == null)
				throw new ArgumentNullException("condition");
			if(loop == null)
				throw new ArgumentNullException("loop");

			var statementIndex = GetStatementIndex("For");
			_activities.Add(AssignNameAndLocation(new Execute { Action = init }, "For", statementIndex));

			var scope = new LoopScope { ForwardJumpsStart = _breakJumps.Count, Type = ScopeType.For, Start = _activities.Count };
			PushScope(scope);
			_loopScopes.Push(scope);

			_activities.Add(AssignNameAndLocation(new ConditionalJump { Condition = condition.Compile() }, "For", statementIndex));
			_forLoopActions.Push(loop);

			return this;
		}

		/// <summary>
		/// Undoes the locks and ForEach data opened inside the innermost loop, then emits End and a
		/// forward Jump that the loop's End patches to the exit. For a ForEach, that exit is the
		/// Execute that removes the loop's own data entry.
		/// </summary>
		public IProcessBuilder Break() {
			if (_activities.Count == 0)
				throw new ProcessBuilderException("Process cannot start with Break.");

			if(_loopScopes.Count == 0)
				throw new ProcessBuilderException(string.Format("Break outside a loop after {0}.", _activities[_activities.Count - 1].Name));

			var statementIndex = GetStatementIndex("Break");

			var scope = _loopScopes.Peek();

			UnrollScopes(scope, "Break", statementIndex);

			_activities.Add(AssignNameAndLocation(new End(), "Break", statementIndex));

			Jump jump = new Jump();
			_breakJumps.Push(jump);

			_activities.Add(AssignNameAndLocation(jump, "Break", statementIndex));

			return this;
		}

		/// <summary>
		/// Jumps back to the loop condition; in a For loop the step action runs first, as at End.
		/// </summary>
		public IProcessBuilder Continue() {
			if(_activities.Count == 0)
				throw new ProcessBuilderException("Process cannot start with Continue.");

			if(_loopScopes.Count == 0)
				throw new ProcessBuilderException(string.Format("Continue outside a loop after {0}.", _activities[_activities.Count - 1].Name));

			var statementIndex = GetStatementIndex("Continue");
			var scope = _loopScopes.Peek();

			UnrollScopes(scope, "Continue", statementIndex);

			_activities.Add(AssignNameAndLocation(new End(), "Continue", statementIndex));

			// Peek, because the For scope stays open; End pops the step action.
			if(scope.Type == ScopeType.For)
				_activities.Add(AssignNameAndLocation(new Execute { Action = _forLoopActions.Peek() }, "Continue", statementIndex));

			_activities.Add(AssignNameAndLocation(new Jump { Position = scope.Start }, "Continue", statementIndex));

			return this;
		}

		/// <summary>
		/// Pops the innermost scope and emits End, then the step action for a For, then the back
		/// Jump for loops, then an Unlock or InterruptJump by type. The opening jump and every
		/// forward jump pushed inside the scope then target the next index, where a ForEach or Wait
		/// adds its cleanup, so normal exits and breaks both run it.
		/// </summary>
		public IProcessBuilder End() {
			if(_activities.Count == 0)
				throw new ProcessBuilderException("Process cannot start with End.");

			if(_scopes.Count == 0)
				throw new ProcessBuilderException(string.Format("Unexpected End after {0}.", _activities[_activities.Count - 1].Name));

			var statementIndex = GetStatementIndex("End");
			var scope = PopScope();

			_activities.Add(AssignNameAndLocation(new End(), "End", statementIndex));

			if(scope.Type == ScopeType.For)
				_activities.Add(AssignNameAndLocation(new Execute { Action = _forLoopActions.Pop() }, "End", statementIndex));
			
			// Example for While: ConditionalJump at 0, body at 1 and 2, End at 3, back Jump at 4;
			// the ConditionalJump and any Break jumps get Position 5.
			if (scope.Type == ScopeType.While || scope.Type == ScopeType.For || scope.Type == ScopeType.ForEach) {
				_activities.Add(AssignNameAndLocation(new Jump { Position = scope.Start }, "End", statementIndex));
				_loopScopes.Pop();
			}

			switch (scope.Type) {
				case ScopeType.If:
				case ScopeType.While:
				case ScopeType.For:
				case ScopeType.ForEach:
					((Jump) _activities[scope.Start]).Position = _activities.Count;
					break;
				// The Unlock is added before the patch, so the Lock's Position points past it.
				case ScopeType.Lock:
					LockScope lockScope = (LockScope) scope;
					_activities.Add(AssignNameAndLocation(new Unlock { Resources = lockScope.Resources, Owner = lockScope.Owner }, "End", statementIndex ));
					((Jump) _activities[scope.Start]).Position = _activities.Count;
					break;
				// The try scope emits nothing here; its skip jumps and handlers came from Catch
				// and Finally.
				case ScopeType.TryCatch:
					_tryCatchScopes.Pop();
					break;
				case ScopeType.Wait:
					// Returns to the EraseWaitBackLinks at the WaitAny start with the Waiting
					// interruption; the wait activities patched below target the index after it.
					_activities.Add(AssignNameAndLocation(new InterruptJump { Position = scope.Start, Interruption = Waiting.Instance }, "End", statementIndex));
					_waitScopes.Pop();
					break;
			}

			Stack<Jump> jumps = null;
			switch (scope.Type) {
				case ScopeType.If:
				case ScopeType.Else:
					jumps = _elseIfJumps;
					break;
				case ScopeType.While:
				case ScopeType.For:
				case ScopeType.ForEach:
					jumps = _breakJumps;
					break;
				case ScopeType.TryCatch:
					jumps = _finallyJumps;
					break;
				case ScopeType.Wait:
					jumps = _waitJumps;
					break;
			}
			if (jumps != null) {
				// Pops down to the depth recorded when the scope opened, so jumps owned by outer
				// scopes stay pending.
				while (jumps.Count > scope.ForwardJumpsStart) {
					jumps.Pop().Position = _activities.Count;
				}
			}

			switch (scope.Type) {
				case ScopeType.ForEach:
					_forEachSubsets.Pop();
					// Both normal exit and Break target this index, so it removes the entry added
					// by the Execute that ForEach emitted.
					_activities.Add(AssignNameAndLocation(new Execute { Action = ctx => _process.__ForEachData.RemoveAt(_process.__ForEachData.Count - 1) }, "End", statementIndex));
					break;
				case ScopeType.Wait:
					// Placed at the target of the wait jumps, so every way out of the WaitAny
					// passes through it.
					_activities.Add(AssignNameAndLocation(new EraseWaitBackLinks(), "End", statementIndex));
					break;
			}

			return this;
		}

		/// <summary>
		/// An Execute is emitted before the ForEach activity and pushes a fresh ForEachData, which
		/// End removes after the loop and Break, Continue and Catch drop through UnrollScopes. The
		/// loop scope starts at the ForEach activity itself, so the back jump does not add more data.
		/// </summary>
		public IProcessBuilder ForEach<T>(
						Expression<Func<IContext, string>> subset,
						Expression<Func<IContext, MessageProperty>> orderBy,
						Expression<Func<IContext, SortOrder>> order,
						Expression<Func<IContext, int>> batchSize,
						Expression<Func<IContext, bool>> wait,
						Action<string, T> item) {
			if(subset == null)
				throw new ArgumentNullException("subset");
			if(orderBy == null)
				throw new ArgumentNullException("orderBy");
			if(order == null)
				throw new ArgumentNullException("order");
			if(batchSize == null)
				throw new ArgumentNullException("batchSize");
			if(wait == null)
				throw new ArgumentNullException("wait");
			if(item == null)
				throw new ArgumentNullException("item");

			var statementIndex = GetStatementIndex("ForEach");

			var subsetCompiled = subset.Compile();
			var forEach = new ForEach<T> {
				Subset = subsetCompiled,
				BatchSize = batchSize.Compile(),
				Order = order.Compile(),
				OrderBy = orderBy.Compile(),
				Wait = wait.Compile(),
				Item = item
			};

			// Emitted before the loop scope opens, so it runs once per loop entry; a pending Name
			// goes to this Execute.
			Exec("ForEach", statementIndex, ctx => _process.__ForEachData.Add(new Process.ForEachData()));

			// Named after the Execute so both share one statement index; the ForEach joins the
			// list only after the scope records that index as Start.
			AssignNameAndLocation(forEach, "ForEach", statementIndex);

			_forEachSubsets.Push(subsetCompiled);

			var scope = new LoopScope { ForwardJumpsStart = _breakJumps.Count, Type = ScopeType.ForEach, Start = _activities.Count };
			PushScope(scope);
			_loopScopes.Push(scope);

			_activities.Add(forEach);

			return this;
		}

		public IProcessBuilder RemoveCurrent() {
			_activities.Add(AssignNameAndLocation(new RemoveCurrent(), "RemoveCurrent", GetStatementIndex("RemoveCurrent")));

			return this;
		}


		/// <summary>
		/// Takes the subset of the innermost open ForEach, so it must be called inside one; with
		/// none, Peek on the empty stack throws InvalidOperationException.
		/// </summary>
		public IProcessBuilder UpdateCurrent<T>(Expression<Func<IContext, string>> name, Expression<Func<IContext, T>> message, Expression<Func<IContext, MessageFormat>> format) {
			if(name == null)
				throw new ArgumentNullException("name");
			if(message == null)
				throw new ArgumentNullException("message");
			if(format == null)
				throw new ArgumentNullException("format");

			_activities.Add(AssignNameAndLocation(new UpdateCurrent<T> {
				MessageName = name.Compile(),
				Subset = _forEachSubsets.Peek(),
				Message = message.Compile(),
				Format = format.Compile()
			}, "UpdateCurrent", GetStatementIndex("UpdateCurrent")));

			return this;
		}

		/// <summary>
		/// Emits nothing; Start is the first activity of the try body, from which Catch attaches
		/// exception containers.
		/// </summary>
		public IProcessBuilder Try() {
			var scope = new TryCatchScope { ForwardJumpsStart = _finallyJumps.Count, Type = ScopeType.TryCatch, Start = _activities.Count };
			PushScope(scope);
			_tryCatchScopes.Push(scope);

			return this;
		}

		public IProcessBuilder Catch<TException>(Action<IContext, TException> handler) where TException: Exception {
			if(handler == null)
				throw new ArgumentNullException("handler");
			if(_activities.Count == 0)
				throw new ProcessBuilderException("Process cannot start with Catch.");
			if(_tryCatchScopes.Count == 0)
				throw new ProcessBuilderException(string.Format("Unexpected Catch after {0}.", _activities[_activities.Count - 1].Name));

			// A Jump to Finally or End precedes each handler, so the Try body and earlier handlers
			// skip it. Every activity from the Try start up to that Jump, including earlier handlers
			// and the Jump, gets this handler's container, and the handler begins by releasing
			// locks and ForEach data opened in the Try.
			var statementIndex = GetStatementIndex("Catch");
			var jump = new Jump();
			_finallyJumps.Push(jump);

			_activities.Add(AssignNameAndLocation(jump, "Catch", statementIndex));

			var handlerPosition = _activities.Count;
			UnrollScopes(_tryCatchScopes.Peek(), "Catch", statementIndex);

			var tryCatchScope = _tryCatchScopes.Peek();
			// HandlerPosition is the first index after the skip Jump, where the unroll activities
			// and then the Catch activity go.
			var exceptionContainer = new ExceptionContainer { ExceptionType = typeof(TException), HandlerPosition = handlerPosition };
			// Example: the try body spans 3 to 5 and Catch emits its Jump at 6, so activities 3 to
			// 6 get the container with HandlerPosition 7; a second Catch also covers the first
			// handler.
			for (int i = tryCatchScope.Start; i < handlerPosition; i++) {
				((Activity) _activities[i]).ExceptionContainers.Add(exceptionContainer);
			}

			_activities.Add(AssignNameAndLocation(new Catch<TException> {
				ExceptionContainer = exceptionContainer,
				Handler = handler
			}, "Catch", statementIndex));

			return this;
		}

		/// <summary>
		/// Points every Catch skip Jump of the innermost try at the next index, where the finally
		/// body begins; the try's End then has none left to patch. The try scope must be the
		/// innermost open scope.
		/// </summary>
		public IProcessBuilder Finally() {
			if(_activities.Count == 0)
				throw new ProcessBuilderException("Process cannot start with Finally.");

			var scope = _scopes.Peek();
			if(scope.Type != ScopeType.TryCatch)
				throw new ProcessBuilderException(string.Format("Unexpected Finally after {0}.", _activities[_activities.Count - 1].Name));

			while(_finallyJumps.Count > scope.ForwardJumpsStart)
				_finallyJumps.Pop().Position = _activities.Count;

			return this;
		}

		public IProcessBuilder Throw<TException>(Expression<Func<IContext, TException>> exception) where TException: Exception {
			if(exception == null)
				throw new ArgumentNullException("exception");
	
			// The expression is compiled inside the action, so compilation happens each time the
			// activity runs rather than when the process is built.
			return Exec(ctx => { throw exception.Compile().Invoke(ctx); } );
		}

		public IProcessBuilder Exec(Action<IContext> action) {
			if(action == null)
				throw new ArgumentNullException("action");

			return Exec("Exec", GetStatementIndex("Exec"), action);
		}

		/// <summary>
		/// Shared by Exec and ForEach so the caller chooses the statement label and index.
		/// </summary>
		private IProcessBuilder Exec(string statement, int statementIndex, Action<IContext> action) {
			_activities.Add(AssignNameAndLocation(new Execute { Action = action }, statement, statementIndex));

			return this;
		}

		public IProcessBuilder ExecAsync(Func<IContext, Task> action) {
			_activities.Add(AssignNameAndLocation(new ExecuteAsync { Action = action }, "ExecAsync", GetStatementIndex("ExecAsync")));

			return this;
		}

		public IProcessBuilder ExecAndSave(Action<IContext> action) {
			if(action == null)
				throw new ArgumentNullException("action");

			_activities.Add(AssignNameAndLocation(new ExecuteAndSave { Action = action }, "ExecAndSave", GetStatementIndex("ExecAndSave")));

			return this;
		}

		/// <summary>
		/// The service is found from a path computed from the context at run time; the overload
		/// below takes a service object instead.
		/// </summary>
		public IProcessBuilder Invoke<TSvc>(Expression<Func<IContext, string>> servicePath, Action<IContext, TSvc> call, ExecutionFlags flags = ExecutionFlags.None) {
			if(servicePath == null)
				throw new ArgumentNullException("servicePath");
			if(call == null)
				throw new ArgumentNullException("call");

			_activities.Add(AssignNameAndLocation(new Invoke<TSvc>(flags) {
				ServicePath = servicePath.Compile(),
				Call = call
			}, "Invoke", GetStatementIndex("Invoke")));

			return this;
		}

		public IProcessBuilder Invoke<TSvc>(TSvc service, Action<IContext, TSvc> call, ExecutionFlags flags = ExecutionFlags.None) {
			if(call == null)
				throw new ArgumentNullException("call");

			_activities.Add(AssignNameAndLocation(new Invoke<TSvc>(flags) {
				Service = service,
				Call = call
			}, "Invoke", GetStatementIndex("Invoke")));

			return this;
		}

		public IProcessBuilder StartProcess<TIn, TOut>(Expression<Func<IContext, string>> workflowPath, Expression<Func<IContext, TIn>> arg, Action<IContext, string, TOut> result) {
			if(workflowPath == null)
				throw new ArgumentNullException("workflowPath");
			if(arg == null)
				throw new ArgumentNullException("arg");
			if(result == null)
				throw new ArgumentNullException("result");

			_activities.Add(AssignNameAndLocation(new StartProcess<TIn, TOut> {
				WorkflowPath = workflowPath.Compile(),
				Arg = arg.Compile(),
				Result = result
			}, "StartProcess", GetStatementIndex("StartProcess")));


			return this;
		}

		/// <summary>
		/// The scope's Start is the EraseWaitBackLinks emitted here; wait activities added until
		/// the matching End get Interrupt false and are collected on _waitJumps.
		/// </summary>
		public IProcessBuilder WaitAny() {
			var scope = new Scope { ForwardJumpsStart = _waitJumps.Count, Type = ScopeType.Wait, Start = _activities.Count };
			PushScope(scope);
			_waitScopes.Push(scope);

			var statementIndex = GetStatementIndex("WaitAny");
			_activities.Add(AssignNameAndLocation(new EraseWaitBackLinks(), "WaitAny", statementIndex));

			return this;
		}

		public IProcessBuilder JoinProcess(Expression<Func<IContext, string>> pid, Action<IContext> waitingFinished) {
			if(pid == null)
				throw new ArgumentNullException("pid");

			// Outside any WaitAny the activity interrupts on its own; inside one it is left to the
			// wait scope, whose End repoints it past the wait loop.
			bool interrupt = _waitScopes.Count <= 0;
			var joinProcess = new JoinProcess { Pid = pid.Compile(), WaitingFinished = waitingFinished, Interrupt = interrupt };
			if(!interrupt)
				_waitJumps.Push(joinProcess);

			_activities.Add(AssignNameAndLocation(joinProcess, "JoinProcess", GetStatementIndex("JoinProcess")));

			// Position defaults to the next activity; inside a WaitAny, End later overwrites it.
			joinProcess.Position = _activities.Count;

			return this;
		}

		public IProcessBuilder Enqueue<TMsg>(Expression<Func<IContext, TMsg>> message, Expression<Func<IContext, MessageFormat>> format) {
			// A null subset, message name and waitingFinished leave those fields of the Enqueue
			// null.
			return Enqueue(null, null, message, format, null);
		}

		public IProcessBuilder Enqueue<TMsg>(Expression<Func<IContext, string>> subset, Expression<Func<IContext, TMsg>> message, Expression<Func<IContext, MessageFormat>> format, Action<IContext> waitingFinished) {
			return Enqueue(subset, null, message, format, waitingFinished);
		}

		public IProcessBuilder Enqueue<TMsg>(Expression<Func<IContext, string>> subset, Expression<Func<IContext, string>> messageName, Expression<Func<IContext, TMsg>> message, Expression<Func<IContext, MessageFormat>> format, Action<IContext> waitingFinished) {
			if(message == null)
				throw new ArgumentNullException("message");
			if(format == null)
				throw new ArgumentNullException("format");

			bool interrupt = _waitScopes.Count <= 0;

			var enqueue = new Enqueue<TMsg>
			{ Subset = subset != null ? subset.Compile() : null,
			  MessageName = messageName != null ? messageName.Compile() : null,
			  Message = message.Compile(),
			  Format = format.Compile(),
			  WaitingFinished = waitingFinished,
			  Interrupt = interrupt };
			if (!interrupt)
				_waitJumps.Push(enqueue);

			_activities.Add(AssignNameAndLocation(enqueue, "Enqueue", GetStatementIndex("Enqueue")));

			enqueue.Position = _activities.Count;

			return this;
		}

		public IProcessBuilder Dequeue<TMsg>(Expression<Func<IContext, string>> subset, Action<IContext, TMsg> message) {
			if (message == null)
				throw new ArgumentNullException("message");

			bool interrupt = _waitScopes.Count <= 0;

			// A null subset leaves Subset null.
			var dequeue = new Dequeue<TMsg> { Subset = subset != null ? subset.Compile() : null, Message = message, Interrupt = interrupt };
			if (!interrupt)
				_waitJumps.Push(dequeue);


			_activities.Add(AssignNameAndLocation(dequeue, "Dequeue", GetStatementIndex("Dequeue")));

			dequeue.Position = _activities.Count;

			return this;
		}

		public IProcessBuilder Dequeue<TMsg>(Action<IContext, TMsg> message) {
			return Dequeue<TMsg>(null, message);
		}

		public IProcessBuilder WaitUntil(Expression<Func<IContext, DateTime>> moment, Action<IContext> waitingFinished) {
			if(moment == null)
				throw new ArgumentNullException("moment");

			bool interrupt = _waitScopes.Count <= 0;
			var waitUntil = new WaitUntil {
				Moment = moment.Compile(),
				Interrupt = interrupt,
				WaitingFinished = waitingFinished
			};
			if (!interrupt)
				_waitJumps.Push(waitUntil);

			_activities.Add(AssignNameAndLocation(waitUntil, "WaitUntil", GetStatementIndex("WaitUntil")));

			waitUntil.Position = _activities.Count;

			return this;
		}

		public IProcessBuilder Lock(Expression<Func<IContext, IEnumerable<string>>> resources, Expression<Func<IContext, string>> owner, Expression<Func<IContext, bool>> wait, Action<IContext, LockFailure[]> result) {
			if(resources == null)
				throw new ArgumentNullException("resources");
			if(owner == null)
				throw new ArgumentNullException("owner");
			if(wait == null)
				throw new ArgumentNullException("wait");

			// Same interrupt rule as the other wait activities: Interrupt is true only when no
			// WaitAny is open.
			bool interrupt = _waitScopes.Count <= 0;
			var lockActivity = new Lock {
				Resources = resources.Compile(),
				Owner = owner.Compile(),
				Wait = wait.Compile(),
				Interrupt = interrupt,
				Result = result
			};
			if (!interrupt)
				_waitJumps.Push(lockActivity);

			_activities.Add(AssignNameAndLocation(lockActivity, "Lock", GetStatementIndex("Lock")));

			lockActivity.Position = _activities.Count;

			return this;
		}

		public IProcessBuilder Unlock(Expression<Func<IContext, IEnumerable<string>>> resources, Expression<Func<IContext, string>> owner) {
			if(resources == null)
				throw new ArgumentNullException("resources");
			if(owner == null)
				throw new ArgumentNullException("owner");

			_activities.Add(AssignNameAndLocation(new Unlock {
				Resources = resources.Compile(),
				Owner = owner.Compile()
			}, "Unlock", GetStatementIndex("Unlock")));

			return this;
		}

		/// <summary>
		/// Unlike Lock, always sets Interrupt true and is never collected by an open WaitAny. It
		/// opens a lock scope whose End emits the matching Unlock, and Break, Continue or Catch
		/// emit one as well when they leave the scope.
		/// </summary>
		public IProcessBuilder BeginLock(Expression<Func<IContext, IEnumerable<string>>> resources, Expression<Func<IContext, string>> owner, Expression<Func<IContext, bool>> wait, Action<IContext, LockFailure[]> result) {
			if(resources == null)
				throw new ArgumentNullException("resources");
			if(owner == null)
				throw new ArgumentNullException("owner");
			if(wait == null)
				throw new ArgumentNullException("wait");

			var resourcesCompiled = resources.Compile();
			var ownerCompiled = owner.Compile();

			// Resources and owner are compiled once and shared by the Lock and every Unlock
			// emitted for this scope.
			var scope = new LockScope { Resources = resourcesCompiled, Owner = ownerCompiled, Type = ScopeType.Lock, Start = _activities.Count };
			PushScope(scope);

			_activities.Add(AssignNameAndLocation(new Lock {
				Resources = resourcesCompiled,
				Owner = ownerCompiled,
				Wait = wait.Compile(),
				Interrupt = true,
				Result = result
			}, "BeginLock", GetStatementIndex("BeginLock")));

			return this;
		}

		/// <summary>
		/// The breakpoint name becomes the activity name, so two breakpoints with the same name
		/// under the same named scopes throw ProcessBuilderException. When breakpoints are off,
		/// nothing is emitted and the pending name is left untouched.
		/// </summary>
		public IProcessBuilder Breakpoint(string name) {
			if (name == null)
				throw new ArgumentNullException("name");

			if (!_emitBreakpoints)
				return this;

			Name(name);

			// Position is the index right after this activity, since the activity is added at
			// _activities.Count.
			_activities.Add(AssignNameAndLocation(new InterruptJump {
				Interruption = new Breakpoint { Name = name },
				Position = _activities.Count + 1
			}, "Breakpoint", GetStatementIndex("Breakpoint")));

			return this;
		}

		/// <summary>
		/// Position is this activity's own index, because the count is read before the add.
		/// </summary>
		public IProcessBuilder Finish() {
			_activities.Add(AssignNameAndLocation(new InterruptJump {
				Interruption = Interruptions.Finish.Instance,
				Position = _activities.Count
			}, "Finish", GetStatementIndex("Finish")));

			return this;
		}

	}
}
