/*
 * Rewrites a LINQ expression tree in which code is written as chained calls on Statement into the
 * matching expression nodes: blocks, assignments, loops, labels and gotos, conditionals, switches,
 * locks, using and try/catch/finally. VisitMethodCall picks out calls whose declaring type
 * ProcessMethodCall accepts. It walks the fluent chain from its outermost call inward and sends
 * each call through the Methods table to a handler, which builds the replacement node and visits
 * its arguments recursively. The handlers share mutable state on the instance: the return label
 * and its use flag, a stack of break/continue targets for enclosing loops, label dictionaries that
 * resolve forward gotos, and the Locals map that rebinds lambda parameters to block variables
 * while a scope is visited. StartVisit is the entry point, since it creates the return label that
 * every return handler jumps to and appends that label once a return was used.
 */
using FluentStatement.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace FluentStatement
{
    /// <summary>
    /// The MethodInfo fields are resolved once from Statement by reflection. Each lookup that uses
    /// Single must find exactly one matching overload, and each GetMethod by name alone must find
    /// exactly one method, otherwise type initialization throws. Generic overloads are stored as
    /// open definitions, which is the form VisitMethodCall converts calls to before looking them
    /// up.
    /// </summary>
    public class Visitor : ExpressionVisitor
    {
        protected static readonly MethodInfo IDisposableDispose
            = typeof(IDisposable).GetMethod(nameof(IDisposable.Dispose));
        /// <summary>
        /// Start and StartT, like the other pairs below, are told apart by whether the overload is
        /// a generic method definition; both map to the same handler.
        /// </summary>
        protected static readonly MethodInfo Start
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.Start) && !p.IsGenericMethodDefinition).Single();
        protected static readonly MethodInfo StartT
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.Start) && p.IsGenericMethodDefinition).Single();
        protected static readonly MethodInfo Empty
            = typeof(Statement).GetMethod(nameof(Statement.Empty));
        protected static readonly MethodInfo Do
            = typeof(Statement).GetMethod(nameof(Statement.Do));
        protected static readonly MethodInfo Return
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.Return) && !p.IsGenericMethodDefinition).Single();
        protected static readonly MethodInfo ReturnT
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.Return) && p.IsGenericMethodDefinition).Single();
        protected static readonly MethodInfo Invoke
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.Invoke) && !p.IsGenericMethodDefinition).Single();
        protected static readonly MethodInfo InvokeT
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.Invoke) && p.IsGenericMethodDefinition).Single();
        protected static readonly MethodInfo Block
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.Block) && !p.IsGenericMethodDefinition).Single();
        protected static readonly MethodInfo BlockT
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.Block) && p.IsGenericMethodDefinition).Single();
        protected static readonly MethodInfo AssignT
            = typeof(Statement).GetMethod(nameof(Statement.Assign));
        protected static readonly MethodInfo PreIncrementT
            = typeof(Statement).GetMethod(nameof(Statement.PreIncrement));
        protected static readonly MethodInfo PreDecrementT
            = typeof(Statement).GetMethod(nameof(Statement.PreDecrement));
        protected static readonly MethodInfo PostIncrementT
            = typeof(Statement).GetMethod(nameof(Statement.PostIncrement));
        protected static readonly MethodInfo PostDecrementT
            = typeof(Statement).GetMethod(nameof(Statement.PostDecrement));
        protected static readonly MethodInfo IncreaseT
            = typeof(Statement).GetMethod(nameof(Statement.Increase));
        protected static readonly MethodInfo DecreaseT
            = typeof(Statement).GetMethod(nameof(Statement.Decrease));
        protected static readonly MethodInfo ValueT
            = typeof(Statement).GetMethod(nameof(Statement.Value));
        protected static readonly MethodInfo DefaultValueT
            = typeof(Statement).GetMethod(nameof(Statement.DefaultValue));
        protected static readonly MethodInfo Label
            = typeof(Statement).GetMethod(nameof(Statement.Label));
        protected static readonly MethodInfo Goto
            = typeof(Statement).GetMethod(nameof(Statement.Goto));
        protected static readonly MethodInfo While
            = typeof(Statement).GetMethod(nameof(Statement.While));
        protected static readonly MethodInfo DoWhile
            = typeof(Statement).GetMethod(nameof(Statement.DoWhile));
        protected static readonly MethodInfo DoUntil
            = typeof(Statement).GetMethod(nameof(Statement.DoUntil));
        protected static readonly MethodInfo ForT
            = typeof(Statement).GetMethod(nameof(Statement.For));
        /// <summary>
        /// The two ForEach overloads differ only in their count of generic arguments, one or two;
        /// both go to ForEachTStatement.
        /// </summary>
        protected static readonly MethodInfo ForEachT
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.ForEach) && p.GetGenericArguments().Length == 1).Single();
        protected static readonly MethodInfo ForEachTU
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.ForEach) && p.GetGenericArguments().Length == 2).Single();
        protected static readonly MethodInfo Break
            = typeof(Statement).GetMethod(nameof(Statement.Break));
        protected static readonly MethodInfo Continue
            = typeof(Statement).GetMethod(nameof(Statement.Continue));
        /// <summary>
        /// The If overloads are picked by exact parameter types: condition plus then-statement, or
        /// condition plus then- and else-statement.
        /// </summary>
        protected static readonly MethodInfo If
            = typeof(Statement).GetMethod(nameof(Statement.If), new Type[] { typeof(bool), typeof(Statement) });
        protected static readonly MethodInfo IfElse
            = typeof(Statement).GetMethod(nameof(Statement.If), new Type[] { typeof(bool), typeof(Statement), typeof(Statement) });
        protected static readonly MethodInfo MakeIf
            = typeof(Statement).GetMethod(nameof(Statement.MakeIf));
        /// <summary>
        /// The chained-if overload takes a leading Statement and an array of (bool, Statement)
        /// tuples; IfElseIfStatement treats the leading one as the final fallback.
        /// </summary>
        protected static readonly MethodInfo IfElseIf
            = typeof(Statement).GetMethod(nameof(Statement.If), new Type[] { typeof(Statement), typeof(Tuple<bool, Statement>[]) });
        /// <summary>
        /// MakeCase overloads are told apart by whether the first parameter is an array;
        /// SwitchDefaultTStatement wraps the single form into an array so both yield a list of case
        /// values.
        /// </summary>
        protected static readonly MethodInfo MakeCaseSingleT
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.MakeCase) && !p.GetParameters()[0].ParameterType.IsArray).Single();
        protected static readonly MethodInfo MakeCaseArrayT
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.MakeCase) && p.GetParameters()[0].ParameterType.IsArray).Single();
        /// <summary>
        /// Switch overloads are told apart by parameter count: two for value and cases, three when
        /// a default body sits between them.
        /// </summary>
        protected static readonly MethodInfo SwitchT
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.Switch) && p.IsGenericMethodDefinition && p.GetParameters().Length == 2).Single();
        protected static readonly MethodInfo SwitchDefaultT
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.Switch) && p.IsGenericMethodDefinition && p.GetParameters().Length == 3).Single();
        protected static readonly MethodInfo Lock
            = typeof(Statement).GetMethod(nameof(Statement.Lock));
        /// <summary>
        /// The TryLock overloads differ only in the timeout type, milliseconds as int or a
        /// TimeSpan.
        /// </summary>
        protected static readonly MethodInfo TryLockInt32
            = typeof(Statement).GetMethod(nameof(Statement.TryLock), new Type[] { typeof(object), typeof(int), typeof(Func<bool, Statement>) });
        protected static readonly MethodInfo TryLockTimeSpan
            = typeof(Statement).GetMethod(nameof(Statement.TryLock), new Type[] { typeof(object), typeof(TimeSpan), typeof(Func<bool, Statement>) });
        protected static readonly MethodInfo UsingT
            = typeof(Statement).GetMethod(nameof(Statement.Using));
        protected static readonly MethodInfo Throw
            = typeof(Statement).GetMethod(nameof(Statement.Throw));
        protected static readonly MethodInfo Rethrow
            = typeof(Statement).GetMethod(nameof(Statement.Rethrow));
        /// <summary>
        /// The non-generic MakeCatch takes the exception Type and a handler over object; the
        /// generic one is matched as a definition inside TryCatchFinallyStatement.
        /// </summary>
        protected static readonly MethodInfo MakeCatch
            = typeof(Statement).GetMethod(nameof(Statement.MakeCatch), new Type[] { typeof(Type), typeof(Func<object, Statement>) });
        protected static readonly MethodInfo MakeCatchT
            = typeof(Statement).GetMethods().Where(p => p.Name == nameof(Statement.MakeCatch) && p.IsGenericMethodDefinition).Single();
        protected static readonly MethodInfo TryCatch
            = typeof(Statement).GetMethod(nameof(Statement.TryCatch));
        protected static readonly MethodInfo TryFinally
            = typeof(Statement).GetMethod(nameof(Statement.TryFinally));
        protected static readonly MethodInfo TryCatchFinally
            = typeof(Statement).GetMethod(nameof(Statement.TryCatchFinally));
        /// <summary>
        /// Generic definition of the two-argument Tuple.Create. It is closed here for if-cases,
        /// closed at visit time for switch cases, and compared against definitions for catch cases.
        /// </summary>
        protected static readonly MethodInfo TupleCreate
            = typeof(Tuple).GetMethods().Where(p => p.Name == nameof(Tuple.Create) && p.ContainsGenericParameters && p.GetGenericArguments().Length == 2).Single();
        /// <summary>
        /// Closed form matched against the cases of IfElseIf, so Tuple.Create(condition, statement)
        /// is accepted as a branch.
        /// </summary>
        protected static readonly MethodInfo TupleBoolActionCreate
            = TupleCreate.MakeGenericMethod(typeof(bool), typeof(Statement));

        /// <summary>
        /// Dispatch table from Statement method (generic ones as open definitions) to the instance
        /// handler that rewrites a call. Several keys share a handler, which then compares its
        /// method argument to tell the overloads apart. Helpers such as MakeIf, MakeCase and
        /// MakeCatch are not keys, so they are only accepted as elements inside the arrays of the
        /// statements that read them; reached on their own, they make VisitStatementMethod throw
        /// NotSupportedException.
        /// </summary>
        protected static readonly Dictionary<MethodInfo, Func<Visitor, MethodCallExpression, Type, MethodInfo, Expression>> Methods
            = new Dictionary<MethodInfo, Func<Visitor, MethodCallExpression, Type, MethodInfo, Expression>>
            {
                { Start, (environment, callExpression, declaringType, method) => environment.StartStatement(callExpression, declaringType, method) },
                { StartT, (environment, callExpression, declaringType, method) => environment.StartStatement(callExpression, declaringType, method) },
                { Empty, (environment, callExpression, declaringType, method) => environment.EmptyStatement(callExpression, declaringType, method) },
                { Do, (environment, callExpression, declaringType, method) => environment.DoStatement(callExpression, declaringType, method) },
                { Return, (environment, callExpression, declaringType, method) => environment.ReturnStatement(callExpression, declaringType, method) },
                { ReturnT, (environment, callExpression, declaringType, method) => environment.ReturnTStatement(callExpression, declaringType, method) },
                { Invoke, (environment, callExpression, declaringType, method) => environment.InvokeStatement(callExpression, declaringType, method) },
                { InvokeT, (environment, callExpression, declaringType, method) => environment.InvokeStatement(callExpression, declaringType, method) },
                { Block, (environment, callExpression, declaringType, method) => environment.BlockStatement(callExpression, declaringType, method) },
                { BlockT, (environment, callExpression, declaringType, method) => environment.BlockTStatement(callExpression, declaringType, method) },
                { AssignT, (environment, callExpression, declaringType, method) => environment.AssignTStatement(callExpression, declaringType, method) },
                { PreIncrementT, (environment, callExpression, declaringType, method) => environment.PreIncrementTStatement(callExpression, declaringType, method) },
                { PreDecrementT, (environment, callExpression, declaringType, method) => environment.PreDecrementTStatement(callExpression, declaringType, method) },
                { PostIncrementT, (environment, callExpression, declaringType, method) => environment.PostIncrementTStatement(callExpression, declaringType, method) },
                { PostDecrementT, (environment, callExpression, declaringType, method) => environment.PostDecrementTStatement(callExpression, declaringType, method) },
                { IncreaseT, (environment, callExpression, declaringType, method) => environment.IncreaseTStatement(callExpression, declaringType, method) },
                { DecreaseT, (environment, callExpression, declaringType, method) => environment.DecreaseTStatement(callExpression, declaringType, method) },
                { ValueT, (environment, callExpression, declaringType, method) => environment.ValueTDefaultValueTStatement(callExpression, declaringType, method) },
                { DefaultValueT, (environment, callExpression, declaringType, method) => environment.ValueTDefaultValueTStatement(callExpression, declaringType, method) },
                { Label, (environment, callExpression, declaringType, method) => environment.LabelStatement(callExpression, declaringType, method) },
                { Goto, (environment, callExpression, declaringType, method) => environment.GotoStatement(callExpression, declaringType, method) },
                { While, (environment, callExpression, declaringType, method) => environment.WhileStatement(callExpression, declaringType, method) },
                { DoWhile, (environment, callExpression, declaringType, method) => environment.DoWhileStatement(callExpression, declaringType, method) },
                { DoUntil, (environment, callExpression, declaringType, method) => environment.DoUntilStatement(callExpression, declaringType, method) },
                { ForT, (environment, callExpression, declaringType, method) => environment.ForTStatement(callExpression, declaringType, method) },
                { ForEachT, (environment, callExpression, declaringType, method) => environment.ForEachTStatement(callExpression, declaringType, method) },
                { ForEachTU, (environment, callExpression, declaringType, method) => environment.ForEachTStatement(callExpression, declaringType, method) },
                { Break, (environment, callExpression, declaringType, method) => environment.BreakStatement(callExpression, declaringType, method) },
                { Continue, (environment, callExpression, declaringType, method) => environment.ContinueStatement(callExpression, declaringType, method) },
                { If, (environment, callExpression, declaringType, method) => environment.IfElseStatement(callExpression, declaringType, method) },
                { IfElse, (environment, callExpression, declaringType, method) => environment.IfElseStatement(callExpression, declaringType, method) },
                { IfElseIf, (environment, callExpression, declaringType, method) => environment.IfElseIfStatement(callExpression, declaringType, method) },
                { SwitchT, (environment, callExpression, declaringType, method) => environment.SwitchDefaultTStatement(callExpression, declaringType, method) },
                { SwitchDefaultT, (environment, callExpression, declaringType, method) => environment.SwitchDefaultTStatement(callExpression, declaringType, method) },
                { Lock, (environment, callExpression, declaringType, method) => environment.LockStatement(callExpression, declaringType, method) },
                { TryLockInt32, (environment, callExpression, declaringType, method) => environment.TryLockStatement(callExpression, declaringType, method) },
                { TryLockTimeSpan, (environment, callExpression, declaringType, method) => environment.TryLockStatement(callExpression, declaringType, method) },
                { UsingT, (environment, callExpression, declaringType, method) => environment.UsingTStatement(callExpression, declaringType, method) },
                { Throw, (environment, callExpression, declaringType, method) => environment.ThrowStatement(callExpression, declaringType, method) },
                { Rethrow, (environment, callExpression, declaringType, method) => environment.RethrowStatement(callExpression, declaringType, method) },
                { TryCatch, (environment, callExpression, declaringType, method) => environment.TryCatchFinallyStatement(callExpression, declaringType, method) },
                { TryFinally, (environment, callExpression, declaringType, method) => environment.TryCatchFinallyStatement(callExpression, declaringType, method) },
                { TryCatchFinally, (environment, callExpression, declaringType, method) => environment.TryCatchFinallyStatement(callExpression, declaringType, method) },
            };

        #region Statement methods implementation

        /// <summary>
        /// Argument 0 is the lambda that holds the code. Only its body is visited, and the result
        /// is null when that argument is null or a null constant.
        /// </summary>
        protected Expression StartStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            return VisitBodyLambda(node.Arguments[0]);
        }

        protected Expression EmptyStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            return Expression.Empty();
        }

        /// <summary>
        /// Same as StartStatement, but a missing lambda yields an empty expression so a chained
        /// block never holds null for this step.
        /// </summary>
        protected Expression DoStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var body = VisitBodyLambda(node.Arguments[0]);
            return body ?? Expression.Empty();
        }

        /// <summary>
        /// Setting the flag makes StartVisit append ReturnLabel at the end; without it the jump
        /// would target a label placed nowhere in the tree.
        /// </summary>
        protected Expression ReturnStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            ReturnLabelUsed = true;
            return Expression.Return(ReturnLabel);
        }

        /// <summary>
        /// The return uses the value's own type, which must match the type StartVisit gave the
        /// label. A null visited value produces a jump with no value, typed void.
        /// </summary>
        protected Expression ReturnTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            ReturnLabelUsed = true;
            var value = Visit(node.Arguments[0]);
            return Expression.Return(ReturnLabel, value, value != null ? value.Type : typeof(void));
        }

        /// <summary>
        /// Argument 0 is an expression that evaluates to a lambda expression object, so it is
        /// compiled and run here, at rewrite time, to get that lambda. Argument 1 must be the array
        /// of call arguments, one per lambda parameter, or ArgumentException is thrown. The lambda
        /// is inlined, not invoked.
        /// </summary>
        protected Expression InvokeStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var quoted = (Expression)Expression.Lambda(node.Arguments[0]).Compile().DynamicInvoke();
            var arguments = ExpressionOfType<NewArrayExpression>(Visit(node.Arguments[1]));
            var lambda = ExpressionOfType<LambdaExpression>(quoted);
            if (arguments.Expressions.Count != lambda.Parameters.Count)
                throw new ArgumentException();
            Expression result;
            // With no parameters the body is inlined as it is.
            if (lambda.Parameters.Count == 0)
            {
                result = VisitBodyLambda(lambda);
            }
            else
            {
                // Each argument is assigned to the lambda's own parameter, and those parameters
                // become the block's variables, so the inlined body keeps referring to them
                // unchanged. Example: a lambda (int x, int y) with arguments 1 and 2 becomes
                // Block(x, y) { x = 1; y = 2; body }.
                var variables = new List<Expression>();
                for (var i = 0; i < arguments.Expressions.Count; i++)
                {
                    var argument = Visit(arguments.Expressions[i]);
                    // Arguments arrive through an object array, so a value passed for a typed
                    // parameter is boxed by a Convert to object; stripping that Convert assigns
                    // the original value. Example: 5 for an int parameter appears as Convert(5,
                    // object) and is assigned as 5.
                    if (argument.Type != lambda.Parameters[i].Type
                        && argument.NodeType == ExpressionType.Convert
                        && argument.Type == typeof(object)
                        && argument is UnaryExpression unary)
                    {
                        argument = unary.Operand;
                    }
                    variables.Add(Expression.Assign(lambda.Parameters[i], argument));
                }

                variables.Add(VisitBodyLambda(lambda));
                result = Expression.Block(lambda.Parameters, variables);
            }
            return result;
        }

        /// <summary>
        /// Argument 0 is already a Statement chain, not a lambda, so it is visited directly; null
        /// becomes an empty expression.
        /// </summary>
        protected Expression BlockStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            return Visit(node.Arguments[0]) ?? Expression.Empty();
        }

        /// <summary>
        /// Argument 0 supplies the initial values of the locals, and argument 1 is a one-parameter
        /// lambda whose parameter stands for them. While the body is visited, Locals rebinds that
        /// parameter to the new block variables. The mapping is removed afterwards so the parameter
        /// is not rewritten outside this block.
        /// </summary>
        protected Expression BlockTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var locals = node.Arguments[0];
            var lambda = ExpressionOfType<LambdaExpression>(node.Arguments[1]);

            if (locals == null && lambda == null)
                return Expression.Empty();

            // Without a lambda, a placeholder object variable takes the parameter's place so
            // LoadLocals still has something to register.
            var @params = new[] { lambda != null ? lambda.Parameters[0] : Expression.Variable(typeof(object)) };

            var blockVariables = new List<ParameterExpression>();
            var block = new List<Expression>();
            LoadLocals(locals, @params, blockVariables, block);
            var body = VisitBodyLambda(lambda);
            if (body != null)
                block.Add(body);
            if (@params != null)
                UnloadLocals(@params);

            // The block holds the assignments of the locals followed by the body; a lone
            // expression with no variables is returned without a block.
            if (block.Count != 0)
            {
                if (blockVariables.Count != 0 || block.Count != 1)
                    return Expression.Block(blockVariables, block);
                else
                    return block[0];
            }
            else
                return Expression.Empty();
        }

        /// <summary>
        /// FixIndexers turns an array element or indexer read into a writable node, since
        /// Expression.Assign rejects the read-only forms. A null value assigns the default of the
        /// target's type, for example 0 for an int.
        /// </summary>
        protected Expression AssignTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var variable = FixIndexers(Visit(node.Arguments[0]));
            var value = Visit(node.Arguments[1]);
            return Expression.Assign(variable, value ?? Expression.Default(variable.Type));
        }

        /// <summary>
        /// Increment and decrement assignments need a writable target just as Assign does, so
        /// indexers are fixed first. The post forms yield the old value and the pre forms the new
        /// one.
        /// </summary>
        protected Expression PreIncrementTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var variable = FixIndexers(Visit(node.Arguments[0]));
            return Expression.PreIncrementAssign(variable);
        }

        protected Expression PreDecrementTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var variable = FixIndexers(Visit(node.Arguments[0]));
            return Expression.PreDecrementAssign(variable);
        }

        protected Expression PostIncrementTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var variable = FixIndexers(Visit(node.Arguments[0]));
            return Expression.PostIncrementAssign(variable);
        }

        protected Expression PostDecrementTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var variable = FixIndexers(Visit(node.Arguments[0]));
            return Expression.PostDecrementAssign(variable);
        }

        /// <summary>
        /// Compound addition; Expression.AddAssign requires the value's type to fit the variable's
        /// type, as in int += int.
        /// </summary>
        protected Expression IncreaseTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var variable = FixIndexers(Visit(node.Arguments[0]));
            var value = Visit(node.Arguments[1]);
            return Expression.AddAssign(variable, value);
        }

        /// <summary>
        /// Compound subtraction under the same rules as IncreaseTStatement.
        /// </summary>
        protected Expression DecreaseTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var variable = FixIndexers(Visit(node.Arguments[0]));
            var value = Visit(node.Arguments[1]);
            return Expression.SubtractAssign(variable, value);
        }

        /// <summary>
        /// Shared by Value and DefaultValue: Value visits its argument, while DefaultValue starts
        /// from nothing. When the result is missing, void, or still of type Statement while the
        /// generic argument differs, default of the generic argument is appended so the expression
        /// takes that type. Example: Value&lt;int&gt; over a void statement becomes
        /// Block(statement, default(int)), typed int; DefaultValue&lt;string&gt; becomes
        /// default(string).
        /// </summary>
        protected Expression ValueTDefaultValueTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var result = method == ValueT ? Visit(node.Arguments[0]) : null;
            Type type = null;
            // The assignment to type happens only in the third clause. In the other cases, the
            // Default call below reads the generic argument itself.
            if (result == null || result.Type == typeof(void) || (result.Type == typeof(Statement) && (type = node.Method.GetGenericArguments()[0]) != result.Type))
            {
                var defaultValue = Expression.Default(type ?? node.Method.GetGenericArguments()[0]);
                result = result == null ? defaultValue : Expression.Block(result, defaultValue);
            }
            return result;
        }

        /// <summary>
        /// The label name must visit to a constant string. A name that is already declared throws
        /// NotSupportedException, and names stay unique for the whole life of this visitor because
        /// Labels is not cleared here.
        /// </summary>
        protected Expression LabelStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var constant = ExpressionOfType<ConstantExpression>(Visit(node.Arguments[0]));
            var labelName = (string)constant.Value;
            if (Labels.ContainsKey(labelName))
                throw new NotSupportedException();
            LabelTarget target;
            // A goto visited earlier may already have created the target. Reusing it, and moving
            // the name from MissingLabels to Labels, makes that forward jump land here.
            if (MissingLabels.TryGetValue(labelName, out target))
                MissingLabels.Remove(labelName);
            else
                target = Expression.Label(labelName);
            Labels.Add(labelName, target);
            return Expression.Label(target);
        }

        /// <summary>
        /// A label already declared or already awaited is reused. Otherwise a new target is
        /// recorded in MissingLabels for a later LabelStatement to claim, which is what makes
        /// forward gotos work.
        /// </summary>
        protected Expression GotoStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var constant = ExpressionOfType<ConstantExpression>(Visit(node.Arguments[0]));
            var labelName = (string)constant.Value;
            LabelTarget target;
            if (!(Labels.TryGetValue(labelName, out target) || MissingLabels.TryGetValue(labelName, out target)))
            {
                target = Expression.Label(labelName);
                MissingLabels.Add(labelName, target);
            }
            return Expression.Goto(target);
        }

        /// <summary>
        /// The break/continue pair is pushed before the condition and body are visited so that
        /// Break and Continue inside them resolve to this loop. It is popped in finally so the
        /// stack stays balanced when visiting throws.
        /// </summary>
        protected Expression WhileStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var breakTarget = Expression.Label();
            var continueTarget = Expression.Label();
            Breaks.Push(Tuple.Create(breakTarget, continueTarget));
            try
            {
                var condition = Visit(node.Arguments[0]);
                // The body is a Statement chain visited directly, and MakeVoid discards any value
                // it yields.
                var body = ExpressionOfType<Expression>(Visit(node.Arguments[1])) ?? Expression.Empty();
                var bodyv = MakeVoid(body);
                return ExpressionEx.While(condition, bodyv, breakTarget, continueTarget);
            }
            finally
            {
                Breaks.Pop();
            }
        }

        /// <summary>
        /// Same target handling as WhileStatement, with the body in argument 0 and the condition in
        /// argument 1.
        /// </summary>
        protected Expression DoWhileStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var breakTarget = Expression.Label();
            var continueTarget = Expression.Label();
            Breaks.Push(Tuple.Create(breakTarget, continueTarget));
            try
            {
                var body = ExpressionOfType<Expression>(Visit(node.Arguments[0])) ?? Expression.Empty();
                var bodyv = MakeVoid(body);
                var condition = Visit(node.Arguments[1]);
                return ExpressionEx.DoWhile(bodyv, condition, breakTarget, continueTarget);
            }
            finally
            {
                Breaks.Pop();
            }
        }

        /// <summary>
        /// Same layout as DoWhileStatement; building the loop itself is left to
        /// ExpressionEx.DoUntil.
        /// </summary>
        protected Expression DoUntilStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var breakTarget = Expression.Label();
            var continueTarget = Expression.Label();
            Breaks.Push(Tuple.Create(breakTarget, continueTarget));
            try
            {
                var body = ExpressionOfType<Expression>(Visit(node.Arguments[0])) ?? Expression.Empty();
                var bodyv = MakeVoid(body);
                var condition = Visit(node.Arguments[1]);
                return ExpressionEx.DoUntil(bodyv, condition, breakTarget, continueTarget);
            }
            finally
            {
                Breaks.Pop();
            }
        }

        /// <summary>
        /// The arguments are the locals, then the condition, increment and body lambdas, each
        /// taking one parameter that stands for the locals. All of these parameters are registered
        /// to the same variables, so each lambda sees the same locals under its own parameter.
        /// </summary>
        protected Expression ForTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var locals = node.Arguments[0];
            var condition = ExpressionOfType<LambdaExpression>(node.Arguments[1]);
            var increment = ExpressionOfType<LambdaExpression>(node.Arguments[2]);
            var body = ExpressionOfType<LambdaExpression>(node.Arguments[3]);

            var breakTarget = Expression.Label();
            var continueTarget = Expression.Label();
            var blockVariables = new List<ParameterExpression>();
            var block = new List<Expression>();
            Breaks.Push(Tuple.Create(breakTarget, continueTarget));
            try
            {
                ParameterExpression[] @params = null;
                // Without locals no mapping is registered, and the lambda bodies are visited as
                // they are.
                if (locals != null)
                {
                    var parameters = new List<ParameterExpression>();
                    if (condition != null)
                    {
                        parameters.Add(condition.Parameters[0]);
                    }
                    if (body != null)
                    {
                        parameters.Add(body.Parameters[0]);
                    }
                    if (increment != null)
                    {
                        parameters.Add(increment.Parameters[0]);
                    }
                    @params = parameters.ToArray();

                    LoadLocals(locals, @params, blockVariables, block);
                }
                // Each missing part becomes an empty expression, and the body is made void so any
                // value it yields is discarded.
                var conditionv = VisitBodyLambda(condition) ?? Expression.Empty();
                var bodyv = VisitBodyLambda(body) ?? Expression.Empty();
                var bodyvv = MakeVoid(bodyv);
                var incrementv = VisitBodyLambda(increment) ?? Expression.Empty();
                Expression @for = ExpressionEx.For(incrementv, conditionv, bodyvv, breakTarget, continueTarget);

                // The loop is wrapped in a block that declares the locals and runs their initial
                // assignments first. The mapping is removed only after all three lambdas were
                // visited.
                if (@params != null)
                {
                    block.Add(@for);
                    @for = Expression.Block(blockVariables, Expression.Block(block));
                    UnloadLocals(@params);
                }
                return @for;
            }
            finally
            {
                Breaks.Pop();
            }
        }

        /// <summary>
        /// Both ForEach overloads land here. A null enumerable or a missing body lambda throws
        /// NotSupportedException.
        /// </summary>
        protected Expression ForEachTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var breakTarget = Expression.Label();
            var continueTarget = Expression.Label();
            Breaks.Push(Tuple.Create(breakTarget, continueTarget));
            try
            {
                var enumerable = Visit(node.Arguments[0]);
                if (enumerable == null)
                    throw new NotSupportedException();
                var body = ExpressionOfType<LambdaExpression>(node.Arguments[1]);
                if (body == null)
                    throw new NotSupportedException();
                var bodyv = VisitBodyLambda(body) ?? Expression.Empty();
                var bodyvv = MakeVoid(bodyv);
                // The lambda is rebuilt on the original parameters so that references to them in
                // the rewritten body stay bound; ExpressionEx.ForEach receives it together with
                // the loop's targets.
                var lambda = Expression.Lambda(bodyvv, body.Parameters);
                return ExpressionEx.ForEach(enumerable, lambda, breakTarget, continueTarget);
            }
            finally
            {
                Breaks.Pop();
            }
        }

        /// <summary>
        /// Targets the innermost enclosing loop, which is on top of Breaks. Outside any loop the
        /// stack is empty and Peek throws InvalidOperationException.
        /// </summary>
        protected Expression BreakStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            return Expression.Break(Breaks.Peek().Item1);
        }

        /// <summary>
        /// Same as BreakStatement, but uses the continue target of the innermost loop.
        /// </summary>
        protected Expression ContinueStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            return Expression.Continue(Breaks.Peek().Item2);
        }

        /// <summary>
        /// Handles both If overloads; without a third argument the else branch is empty. The result
        /// is void, as Expression.IfThenElse always is.
        /// </summary>
        protected Expression IfElseStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var condition = Visit(node.Arguments[0]);
            if (condition == null)
                throw new NotSupportedException();
            var ifTrue = Visit(node.Arguments[1]) ?? Expression.Empty();
            var ifFalse = node.Arguments.Count > 2 ? Visit(node.Arguments[2]) : null;
            return Expression.IfThenElse(condition, ifTrue, ifFalse ?? Expression.Empty());
        }

        /// <summary>
        /// Builds the chain from the last case back to the first, so each earlier condition gets
        /// the chain built so far as its else branch, and argument 0 sits innermost as the final
        /// else. Example: fallback Z with cases (a, X), (b, Y) gives if (a) X else if (b) Y else Z.
        /// Without a fallback, the last case becomes a plain IfThen.
        /// </summary>
        protected Expression IfElseIfStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var initial = Visit(node.Arguments[0]);
            var cases = ExpressionOfType<NewArrayExpression>(node.Arguments[1]);
            if (cases == null || cases.Expressions.Count == 0)
                return initial ?? Expression.Empty();

            Expression result = null;
            if (initial != null)
                result = initial;
            for (var i = cases.Expressions.Count - 1; i >= 0; i--)
            {
                ReadOnlyCollection<Expression> arguments;
                // A case may be written as Tuple.Create(bool, Statement), as MakeIf, or as new
                // Tuple<bool, Statement>(...). Any other form, such as a variable holding a tuple,
                // throws NotSupportedException.
                if (cases.Expressions[i] is MethodCallExpression call && (call.Method == TupleBoolActionCreate || call.Method == MakeIf))
                    arguments = call.Arguments;
                else if (cases.Expressions[i] is NewExpression @new && @new.Type == typeof(Tuple<bool, Statement>))
                    arguments = @new.Arguments;
                else
                    throw new NotSupportedException();
                var condition = Visit(arguments[0]);
                if (condition == null)
                    throw new NotSupportedException();
                var value = Visit(arguments[1]) ?? Expression.Empty();
                if (result != null)
                    result = Expression.IfThenElse(condition, value, result);
                else
                    result = Expression.IfThen(condition, value);
            }
            return result;
        }

        /// <summary>
        /// Handles Switch with or without a default; the argument positions shift by one when a
        /// default body is present. The case helper methods are closed over the switch value's
        /// type, so a case whose generic type differs from it is rejected.
        /// </summary>
        protected Expression SwitchDefaultTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var hasDefault = method == SwitchDefaultT;
            var switchValue = Visit(node.Arguments[0]);
            var defaultBody = hasDefault ? Visit(node.Arguments[1]) : null;
            var cases = ExpressionOfType<NewArrayExpression>(node.Arguments[hasDefault ? 2 : 1]);
            var type = switchValue.Type;
            var caseExpressions = cases != null ? new SwitchCase[cases.Expressions.Count] : new SwitchCase[0];
            // With no cases, the switch value is still evaluated into a temporary so its side
            // effects run, followed by the default body if there is one.
            if (cases == null || cases.Expressions.Count == 0)
            {
                var variable = Expression.Variable(switchValue.Type);
                var blockExpressions = new List<Expression>
                    {
                        Expression.Assign(variable, switchValue)
                    };
                if (defaultBody != null)
                    blockExpressions.Add(defaultBody);
                return Expression.Block(new[] { variable }, blockExpressions);
            }
            var arrayType = type.MakeArrayType();
            var tupleType = typeof(Tuple<,>).MakeGenericType(arrayType, typeof(Statement));
            var tupleCreateMethodInfo = TupleCreate.MakeGenericMethod(arrayType, typeof(Statement));
            var singleCaseMethodInfo = MakeCaseSingleT.MakeGenericMethod(type);
            var arrayCaseMethodInfo = MakeCaseArrayT.MakeGenericMethod(type);
            for (var i = 0; i < caseExpressions.Length; i++)
            {
                ReadOnlyCollection<Expression> arguments;
                Expression arrayExpression;
                if (cases.Expressions[i] is MethodCallExpression call)
                {
                    if (call.Method != tupleCreateMethodInfo && call.Method != singleCaseMethodInfo && call.Method != arrayCaseMethodInfo)
                        throw new NotSupportedException();
                    arguments = call.Arguments;
                    // A single-value MakeCase is wrapped in a one-element array so every case form
                    // ends up as an array of values.
                    arrayExpression = call.Method != singleCaseMethodInfo ? arguments[0] : Expression.NewArrayInit(type, arguments[0]);
                }
                else if (cases.Expressions[i] is NewExpression @new)
                {
                    if (@new.Type != tupleType)
                        throw new NotSupportedException();
                    arguments = @new.Arguments;
                    arrayExpression = arguments[0];
                }
                else
                    throw new NotSupportedException();
                // The values must visit to an array initializer, since each element becomes one
                // test value of the case; an array obtained any other way throws
                // NotSupportedException.
                var values = ExpressionOfType<NewArrayExpression>(Visit(arrayExpression));
                if (values == null)
                    throw new NotSupportedException();
                var body = Visit(arguments[1]) ?? Expression.Empty();
                caseExpressions[i] = Expression.SwitchCase(body, values.Expressions);
            }

            // With a default, the switch takes the common type of the default and all case bodies:
            // int when all are int, void when any is void or they differ. Without a default it is
            // void.
            Type resultType;
            if (defaultBody != null)
                resultType = FindCommonType(new[] { defaultBody }.Concat(caseExpressions.Select(p => p.Body)));
            else
                resultType = typeof(void);
            return Expression.Switch(resultType, switchValue, defaultBody, null, caseExpressions);
        }

        /// <summary>
        /// Argument 1 is a Statement chain visited directly as the locked body; building the lock
        /// itself is left to ExpressionEx.Lock.
        /// </summary>
        protected Expression LockStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var @object = Visit(node.Arguments[0]);
            var body = Visit(node.Arguments[1]);
            return ExpressionEx.Lock(@object, body);
        }

        /// <summary>
        /// Handles both timeout overloads. The body lambda takes a bool parameter. When the lambda
        /// or its body is missing, a lambda with an unused bool parameter and an empty body is
        /// passed instead, so ExpressionEx.TryLock always receives a lambda.
        /// </summary>
        protected Expression TryLockStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var @object = Visit(node.Arguments[0]);
            var timeout = Visit(node.Arguments[1]);
            var lambda = ExpressionOfType<LambdaExpression>(node.Arguments[2]);
            var body = VisitBodyLambda(lambda);
            var function = body != null ? Expression.Lambda(body, lambda.Parameters) : Expression.Lambda(Expression.Empty(), Expression.Parameter(typeof(bool)));
            return ExpressionEx.TryLock(@object, timeout, function);
        }

        /// <summary>
        /// The lambda is rebuilt on its original parameters around the visited body. When the
        /// lambda or its body is missing, an empty expression goes to ExpressionEx.Using in place
        /// of a lambda.
        /// </summary>
        protected Expression UsingTStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var disposable = Visit(node.Arguments[0]);
            var lambda = ExpressionOfType<LambdaExpression>(node.Arguments[1]);
            var lambdaBody = VisitBodyLambda(lambda);
            var function = lambdaBody == null ? Expression.Empty() : (Expression)Expression.Lambda(lambdaBody, lambda.Parameters);
            return ExpressionEx.Using(disposable, function);
        }

        protected Expression ThrowStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            return Expression.Throw(Visit(node.Arguments[0]));
        }

        /// <summary>
        /// Expression.Rethrow is only valid inside a catch body once the tree is compiled.
        /// </summary>
        protected Expression RethrowStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            return Expression.Rethrow();
        }

        /// <summary>
        /// Serves TryCatch (try, catches), TryFinally (try, finally) and TryCatchFinally (try,
        /// finally, catches). The catch array sits at index 1 or 2 and is absent for TryFinally
        /// with two arguments.
        /// </summary>
        protected Expression TryCatchFinallyStatement(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            var hasFinally = method == TryFinally || method == TryCatchFinally;
            var tryStatement = Visit(node.Arguments[0]);
            var finallyStatement = hasFinally ? Visit(node.Arguments[1]) : null;
            var cases = !hasFinally || node.Arguments.Count > 2
                ? ExpressionOfType<NewArrayExpression>(node.Arguments[hasFinally ? 2 : 1])
                : null;
            // Without catches, no try node is needed when one side is missing: the finally part
            // alone, or the try part alone, is returned.
            if ((cases == null || cases.Expressions.Count == 0))
            {
                if (tryStatement == null)
                    return finallyStatement ?? Expression.Empty();
                if (finallyStatement == null)
                    return tryStatement;
            }

            CatchBlock[] catchs = null;
            if ((cases != null && cases.Expressions.Count != 0))
            {
                catchs = new CatchBlock[cases.Expressions.Count];
                for (var i = 0; i < catchs.Length; i++)
                {
                    ReadOnlyCollection<Expression> arguments;
                    // A catch may be MakeCatch with a Type, the generic MakeCatch, Tuple.Create
                    // over a Type and a Func from an exception type to Statement, or new
                    // Tuple<Type, Func<Exception, Statement>>(...). Anything else throws
                    // NotSupportedException.
                    if (cases.Expressions[i] is MethodCallExpression call)
                    {
                        if (call.Method != MakeCatch)
                        {
                            var isValid = false;
                            if (call.Method.IsGenericMethod)
                            {
                                var definition = call.Method.GetGenericMethodDefinition();
                                if (definition == MakeCatchT)
                                    isValid = true;
                                else if (definition == TupleCreate)
                                {
                                    var parameters = call.Method.GetParameters();
                                    if (parameters[0].ParameterType == typeof(Type) && parameters[1].ParameterType.IsGenericType && parameters[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>))
                                    {
                                        var genericArguments = parameters[1].ParameterType.GetGenericArguments();
                                        isValid = typeof(Exception).IsAssignableFrom(genericArguments[0]) && typeof(Statement).IsAssignableFrom(genericArguments[1]);
                                    }
                                }
                            }
                            if (!isValid)
                                throw new NotSupportedException();
                        }
                        arguments = call.Arguments;
                    }
                    else if (cases.Expressions[i] is NewExpression @new)
                    {
                        if (@new.Type != typeof(Tuple<Type, Func<Exception, Statement>>))
                            throw new NotSupportedException();
                        arguments = @new.Arguments;
                    }
                    else
                        throw new NotSupportedException();
                    // The caught type must be a constant, and the handler's parameter type must be
                    // assignable from it. Catching ArgumentException with a handler over Exception
                    // passes; catching Exception with a handler over ArgumentException throws.
                    var constant = ExpressionOfType<ConstantExpression>(Visit(arguments[0]));
                    if (constant == null)
                        throw new NotSupportedException();
                    var value = (Type)constant.Value;
                    var lambda = ExpressionOfType<LambdaExpression>(arguments[1]);
                    var filterType = lambda != null ? lambda.Parameters[0].Type : null;
                    if (filterType != null && !filterType.IsAssignableFrom(value))
                        throw new NotSupportedException();
                    var body = VisitBodyLambda(lambda);
                    // With no handler body, the exception is caught without a variable and the
                    // catch does nothing.
                    if (body == null)
                        catchs[i] = Expression.MakeCatchBlock(value, null, Expression.Empty(), null);
                    else if (filterType != null && value != filterType)
                    {
                        // When the handler's parameter type is wider than the caught type, the
                        // exception is caught into a fresh variable of the caught type and copied
                        // into the handler's parameter. The visited body therefore still refers to
                        // that parameter.
                        var variable = Expression.Variable(value);
                        var localVariables = new[] { lambda.Parameters[0] };
                        var localBlockExpressions = Expression.Block(localVariables, Expression.Assign(lambda.Parameters[0], variable), body);
                        catchs[i] = Expression.MakeCatchBlock(value, variable, localBlockExpressions, null);
                    }
                    else
                        catchs[i] = Expression.MakeCatchBlock(value, lambda.Parameters[0], body, null);
                }
            }
            if (tryStatement == null)
                tryStatement = Expression.Empty();
            // Without catches, the node takes the try body's type. With catches it takes the
            // common type of the try body and all catch bodies, for example void when the try
            // yields int but a catch yields nothing.
            Type resultType;
            if (catchs == null)
                resultType = tryStatement.Type;
            else
                resultType = FindCommonType(new[] { tryStatement }.Concat(catchs.Select(p => p.Body)));
            return Expression.MakeTry(resultType, tryStatement, finallyStatement, null, catchs);
        }

        #endregion

        #region Base overrides
        /// <summary>
        /// Created by StartVisit with the requested return type; every Return handler jumps to it.
        /// </summary>
        protected LabelTarget ReturnLabel { get; set; }

        /// <summary>
        /// Set by the Return handlers; StartVisit reads it to decide whether the label has to be
        /// placed.
        /// </summary>
        protected bool ReturnLabelUsed { get; set; }

        /// <summary>
        /// The return label must exist before any handler runs, and a null return type means void.
        /// When a return was used, the label is appended last with default(returnType) as its
        /// fall-through value. Example: with int, a body that does Return(5) on one path and falls
        /// off the end on another yields 5 or 0.
        /// </summary>
        public virtual Expression StartVisit(Expression expression, Type returnType = null)
        {
            ReturnLabel = Expression.Label(returnType ?? typeof(void));
            var expressionRes = Visit(expression);
            if (ReturnLabelUsed)
                expressionRes = AddEndLabel(expressionRes, returnType ?? typeof(void));
            return expressionRes;
        }

        /// <summary>
        /// Wraps a non-void expression in a void block so its value is discarded; null and void
        /// expressions pass through unchanged.
        /// </summary>
        protected static Expression MakeVoid(Expression expression)
        {
            if (expression == null || expression.Type == typeof(void))
                return expression;
            else
            {
                return Expression.Block(typeof(void), expression);
            }
        }

        /// <summary>
        /// Hook that decides which calls are statement calls. The base accepts only methods
        /// declared on Statement, and a subclass can widen it.
        /// </summary>
        protected virtual bool ProcessMethodCall(Type declaringType, MethodInfo method)
        {
            return declaringType == typeof(Statement);
        }

        /// <summary>
        /// Looks the method up in Methods, and a method without an entry throws
        /// NotSupportedException. The method is virtual so a subclass can handle methods of its
        /// own.
        /// </summary>
        protected virtual Expression VisitStatementMethod(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            Func<Visitor, MethodCallExpression, Type, MethodInfo, Expression> del;
            if (!Methods.TryGetValue(method, out del))
                throw new NotSupportedException();
            return del(this, node, declaringType, method);
        }

        /// <summary>
        /// A fluent chain such as Start(a).Do(b).Do(c) appears with the last call outermost. The
        /// loop rewrites the outer call, then steps inward through the call's target until the next
        /// node is not a method call. For an extension method declared outside Statement, it steps
        /// through argument 0 instead.
        /// </summary>
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            var method = node.Method;
            var declaringType = method.DeclaringType;
            method = method.IsGenericMethod ? method.GetGenericMethodDefinition() : method;
            if (ProcessMethodCall(declaringType, method))
            {
                // The stack reverses the walk. Stack enumerates newest first, so the block runs
                // the rewritten steps in source order, for example Start(a), Do(b), Do(c). A
                // single step is returned without a block.
                var statements = new Stack<Expression>();
                while (true)
                {
                    // Inner calls are not checked by ProcessMethodCall again; each goes straight
                    // to VisitStatementMethod, so a call in the chain that Methods does not know
                    // throws there.
                    statements.Push(VisitStatementMethod(node, declaringType, method));

                    if (method.DeclaringType != typeof(Statement) && TypeEx.IsExtensionMethodOf(method, typeof(Statement)))
                        node = node.Arguments[0] as MethodCallExpression;
                    else
                        node = node.Object as MethodCallExpression;
                    if (node == null)
                        break;
                    method = node.Method;
                    declaringType = method.DeclaringType;
                    method = method.IsGenericMethod ? method.GetGenericMethodDefinition() : method;
                }

                if (statements.Count == 1)
                    return statements.Pop();
                return Expression.Block(statements);
            }
            return base.VisitMethodCall(node);
        }

        /// <summary>
        /// A parameter bound to a single local becomes that local's variable. A parameter bound to
        /// an anonymous-type container may only be used through member access, which VisitMember
        /// handles, so using it directly throws NotSupportedException.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node)
        {
            Tuple<Dictionary<MemberInfo, ParameterExpression>, ParameterExpression> desiredVariable;
            if (Locals.TryGetValue(node, out desiredVariable))
            {
                if (desiredVariable.Item1 != null)
                    throw new NotSupportedException(string.Format("Can't use directly the container '{0}'", node.Name));
                else
                    return desiredVariable.Item2;
            }
            return base.VisitParameter(node);
        }

        /// <summary>
        /// Member access on a container parameter, such as v.count, is replaced by the variable
        /// created for that member; any other member access is visited normally.
        /// </summary>
        protected override Expression VisitMember(MemberExpression node)
        {
            var param = node.Expression as ParameterExpression;
            return GetVariable(node, param) ?? base.VisitMember(node);
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Maps a lambda parameter that stands for locals to one of two forms: a member-to-variable
        /// dictionary with a null variable for anonymous-type locals, or a null dictionary with one
        /// variable for a single local. Several parameters can share one entry, as in For, where
        /// the condition, body and increment lambdas all see the same locals.
        /// </summary>
        protected readonly Dictionary<ParameterExpression, Tuple<Dictionary<MemberInfo, ParameterExpression>, ParameterExpression>> Locals
            = new Dictionary<ParameterExpression, Tuple<Dictionary<MemberInfo, ParameterExpression>, ParameterExpression>>();
        /// <summary>
        /// Break and continue targets of the enclosing loops, innermost on top.
        /// </summary>
        protected readonly Stack<Tuple<LabelTarget, LabelTarget>> Breaks = new Stack<Tuple<LabelTarget, LabelTarget>>();
        /// <summary>
        /// Labels already declared by LabelStatement, keyed by name.
        /// </summary>
        protected readonly Dictionary<string, LabelTarget> Labels = new Dictionary<string, LabelTarget>();
        /// <summary>
        /// Targets created by gotos whose label has not been declared yet; LabelStatement moves
        /// them into Labels.
        /// </summary>
        protected readonly Dictionary<string, LabelTarget> MissingLabels = new Dictionary<string, LabelTarget>();

        /// <summary>
        /// Places ReturnLabel after the body; default(returnType) is the value when control reaches
        /// the end without a return.
        /// </summary>
        protected Expression AddEndLabel(Expression expression, Type returnType)
        {
            return Expression.Block(expression, Expression.Label(ReturnLabel, Expression.Default(returnType)));
        }

        /// <summary>
        /// Treats a null expression and a constant null alike as missing, so optional arguments
        /// written as null yield null. Any other node is cast directly, so a node of another kind
        /// throws InvalidCastException.
        /// </summary>
        protected T ExpressionOfType<T>(Expression expression) where T : Expression
        {
            if (expression == null)
                return null;
            var constant = expression as ConstantExpression;
            if (constant != null && constant.Value == null)
                return null;
            return (T)expression;
        }

        protected Expression VisitBodyLambda(Expression expression)
        {
            return VisitBodyLambda(ExpressionOfType<LambdaExpression>(expression));
        }

        /// <summary>
        /// Only the body is visited; the lambda's parameters are left for Locals, VisitParameter
        /// and VisitMember to rebind.
        /// </summary>
        protected Expression VisitBodyLambda(LambdaExpression expression)
        {
            if (expression == null)
                return null;
            return Visit(expression.Body);
        }

        /// <summary>
        /// Turns read forms of element access into writable ones. a[i] on a one-dimensional array
        /// (an ArrayIndex binary) and a[i, j] on a multi-dimensional array (a call to its Get
        /// method) become ArrayAccess. A call to an indexer getter such as list[0] becomes an
        /// IndexExpression on the matching property. Anything else is returned unchanged.
        /// </summary>
        protected Expression FixIndexers(Expression expression)
        {
            if (expression.NodeType == ExpressionType.ArrayIndex)
            {
                var binary = expression as BinaryExpression;
                if (binary != null)
                    expression = Expression.ArrayAccess(binary.Left, binary.Right);
            }
            else if (expression.NodeType == ExpressionType.Call)
            {
                var call = expression as MethodCallExpression;
                if (call != null)
                {
                    if (call.Object.Type.IsArray)
                    {
                        if (call.Method.Name == "Get")
                            expression = Expression.ArrayAccess(call.Object, call.Arguments);
                    }
                    else if (call.Method.IsSpecialName && call.Method.Name.StartsWith("get_"))
                    {
                        // The property is found by the getter's name without the get_ prefix, its
                        // return type and its parameter types. No match, or a getter other than
                        // the called method, throws NotSupportedException. A plain property getter
                        // with no index parameters is left as a call.
                        var types = Array.ConvertAll(call.Method.GetParameters(), p => p.ParameterType);
                        var property = call.Method.DeclaringType.GetProperty(call.Method.Name.Substring(4), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, call.Method.ReturnType, types, null);
                        if (property == null)
                            throw new NotSupportedException();
                        var method = property.GetGetMethod(true);
                        if (method != call.Method)
                            throw new NotSupportedException();
                        if (property.GetIndexParameters().Length != 0)
                            expression = Expression.MakeIndex(call.Object, property, call.Arguments);
                    }
                }
            }
            return expression;
        }

        /// <summary>
        /// Returns void if any expression is void or the types cannot be unified. Value types must
        /// all be equal, while reference types widen to the more general of two related types.
        /// Examples: string then object gives object; int then long gives void; object then int
        /// gives object, but int then object gives void, since a value type in first place requires
        /// exact matches. An empty sequence gives void.
        /// </summary>
        protected Type FindCommonType(IEnumerable<Expression> expressions)
        {
            Type type = null;

            foreach (var item in expressions)
            {
                if (item.Type == typeof(void))
                    return typeof(void);
                else if (type == null)
                    type = item.Type;
                else if (type.IsValueType)
                {
                    if (type != item.Type)
                        return typeof(void);
                }
                else if (type != item.Type && !type.IsAssignableFrom(item.Type))
                {
                    if (item.Type.IsAssignableFrom(type))
                        type = item.Type;
                    else
                        return typeof(void);
                }
            }
            return type ?? typeof(void);
        }

        /// <summary>
        /// Resolves v.member for a container parameter v to that member's variable. A member
        /// without a variable throws NotSupportedException; in every other case the result is null,
        /// so VisitMember falls back to the base visit.
        /// </summary>
        protected ParameterExpression GetVariable(MemberExpression member, ParameterExpression param)
        {
            Tuple<Dictionary<MemberInfo, ParameterExpression>, ParameterExpression> desiredVariable;
            if (member != null && param != null && Locals.TryGetValue(param, out desiredVariable) && desiredVariable.Item1 != null)
            {
                ParameterExpression variable;
                if (desiredVariable.Item1.TryGetValue(member.Member, out variable))
                    return variable;
                else
                    throw new NotSupportedException(string.Format("Missing variable '{1}' from container '{0}'", param.Name, member.Member.Name));
            }
            return null;
        }

        /// <summary>
        /// An anonymous-type new expression creates one variable per member; any other expression
        /// creates one variable for the whole value. Each created variable and its initial
        /// assignment are appended to blockVariables and block. Registering a parameter that is
        /// already in Locals makes Dictionary.Add throw ArgumentException.
        /// </summary>
        protected ParameterExpression[] LoadLocals(Expression locals, ParameterExpression[] @params, List<ParameterExpression> blockVariables, List<Expression> block)
        {
            if (locals == null)
                return null;
            else if (locals is NewExpression && TypeEx.IsAnonymousType(locals.Type))
            {
                var localsNew = ExpressionOfType<NewExpression>(locals);
                LoadLocalsImpl(localsNew, @params, blockVariables, block);
            }
            else
                LoadLocalImpl(locals, @params, blockVariables, block);
            return @params;
        }

        /// <summary>
        /// The initial value is visited before the parameters are registered, so the initializer is
        /// rewritten in the enclosing scope.
        /// </summary>
        protected void LoadLocalImpl(Expression local, ParameterExpression[] @params, List<ParameterExpression> blockVariables, List<Expression> block)
        {
            var variable = Expression.Variable(local.Type);
            var value = Expression.Assign(variable, Visit(local));
            var tuple = Tuple.Create<Dictionary<MemberInfo, ParameterExpression>, ParameterExpression>(null, variable);
            for (var i = 0; i < @params.Length; i++)
                Locals.Add(@params[i], tuple);
            blockVariables.Add(variable);
            block.Add(value);
        }

        /// <summary>
        /// The parameters share one entry whose dictionary is filled as the members are read.
        /// Member i pairs with constructor argument i, and each variable takes the property's name.
        /// Example: new { i = 0, n = 10 } yields variables i and n assigned 0 and 10.
        /// </summary>
        protected void LoadLocalsImpl(NewExpression locals, ParameterExpression[] @params, List<ParameterExpression> blockVariables, List<Expression> block)
        {
            var tuple = Tuple.Create(new Dictionary<MemberInfo, ParameterExpression>(), (ParameterExpression)null);
            for (var i = 0; i < @params.Length; i++)
                Locals.Add(@params[i], tuple);
            for (var i = 0; i < locals.Members.Count; i++)
            {
                var property = (PropertyInfo)locals.Members[i];
                var variable = Expression.Variable(property.PropertyType, property.Name);
                var value = Expression.Assign(variable, Visit(locals.Arguments[i]));
                blockVariables.Add(variable);
                block.Add(value);
                tuple.Item1.Add(property, variable);
            }
        }

        /// <summary>
        /// Removes the parameters' mappings. Callers run it only after visiting the code that uses
        /// them, so references to these parameters elsewhere stay untouched. Parameters that were
        /// never registered are ignored by Dictionary.Remove.
        /// </summary>
        protected void UnloadLocals(ParameterExpression[] @params)
        {
            for (var i = 0; i < @params.Length; i++)
                Locals.Remove(@params[i]);
        }
        #endregion
    }
}
