/*
 * Models a C# using statement as a custom extension expression node. It takes a resource
 * expression and a body, which is either a plain expression or a one-parameter lambda whose
 * parameter receives the resource. The constructor validates both inputs, then builds the reduced
 * tree once and caches it, and Reduce hands back that cached tree. The reduced form holds the
 * resource in a fresh variable, runs the body inside a try block and calls IDisposable.Dispose in
 * the finally, guarding that call by the resource's type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

using FluentStatement.Utilities;

namespace FluentStatement
{
    public class UsingExpression : Expression
    {
        public UsingExpression(Expression disposable, Expression body)
        {
            if (disposable == null)
                throw new ArgumentNullException("disposable");

            // The check uses the static type, so a resource typed as object is rejected even when
            // its runtime value is disposable.
            if (!typeof(IDisposable).IsAssignableFrom(disposable.Type))
                throw new ArgumentException("@object");

            if (body == null)
                throw new ArgumentNullException("body");

            LambdaExpression lambda = body as LambdaExpression;
            if (lambda != null)
            {
                // A lambda body must take exactly one parameter of a disposable type; the reduced
                // tree binds that parameter to the resource rather than invoking the lambda.
                if (lambda.Parameters.Count != 1 || !typeof(IDisposable).IsAssignableFrom(lambda.Parameters[0].Type))
                    throw new ArgumentException("body");
            }

            Disposable2 = disposable;
            Body2 = body;

            // Reduction runs only after both fields are set, because InternalReduce reads them
            // through the properties; errors from building the tree therefore surface in the
            // constructor.
            Expression2 = InternalReduce();
        }

        public Expression Disposable
        {
            get { return Disposable2; }
        }

        public Expression Body
        {
            get { return Body2; }
        }

        public override ExpressionType NodeType
        {
            get { return ExpressionType.Extension; }
        }

        public override bool CanReduce
        {
            get { return true; }
        }

        public override Type Type
        {
            get
            {
                // For a lambda body the result is the lambda's body type, not its delegate type,
                // matching the unwrapped body that ends the block; for example, r => r.Count()
                // gives int.
                LambdaExpression lambda = Body as LambdaExpression;
                if (lambda != null)
                    return lambda.Body.Type;

                return Body.Type;
            }
        }

        public override Expression Reduce()
        {
            return Expression2;
        }

        protected Expression InternalReduce()
        {
            List<ParameterExpression> body_variables = new List<ParameterExpression>();
            List<Expression> body_expressions = new List<Expression>();

            // An unnamed variable typed as the resource's static type holds the single evaluation,
            // so the finally disposes the same instance the body used.
            ParameterExpression inner_disposable = Expression.Variable(Disposable.Type);
            body_variables.Add(inner_disposable);

            // A struct resource is never null: it is assigned before the try and disposed with no null
            // test. On the other paths the assignment lands inside the try block. If evaluating the
            // resource throws, the finally still runs with the variable at its default.
            bool isvalue = Disposable.Type.IsValueType && !Disposable.Type.IsNullable();
            if (!isvalue)
                body_expressions.Add(Expression.Assign(inner_disposable, Disposable)); // Disposable object could have an implicit case operator that creates new instances each time -- adding in an Assign prior to the TryFinally prevents that

            LambdaExpression as_lambda = Body as LambdaExpression;
            if (as_lambda != null)
            {
                // The lambda parameter becomes a block variable assigned from the holder, and the
                // block's value is the last expression, the body itself.
                body_variables.Add(as_lambda.Parameters[0]);
                body_expressions.Add(Expression.Assign(as_lambda.Parameters[0], inner_disposable));
                body_expressions.Add(as_lambda.Body);
            }
            else
                body_expressions.Add(Body);

            #region Generate Output

            Expression output;
            if (isvalue)
                output = Expression.Block(
                    body_variables,
                    Expression.Assign(inner_disposable, Disposable),
                    Expression.TryFinally(
                        Expression.Block(body_expressions),
                        Expression.Call(inner_disposable, IDisposableDispose)
                    )
                );
            else
                if (Disposable.Type.IsNullable())
                {
                    // For the nullable case, HasValue and Value are read by reflection from the
                    // resource type, and Dispose is called on Value only when HasValue is true.
                    PropertyInfo hasvalue = Disposable.Type.GetProperty("HasValue");
                    PropertyInfo value = Disposable.Type.GetProperty("Value");

                    output = Expression.Block(
                        body_variables,
                        Expression.TryFinally(
                            Expression.Block(body_expressions),
                            Expression.IfThen(
                                Expression.Property(inner_disposable, hasvalue),
                                Expression.Call(
                                    Expression.Property(inner_disposable, value),
                                    IDisposableDispose
                                )
                            )
                        )
                    );
                }
                else
                {
                    // A null resource, or a variable still null because evaluating the resource
                    // threw inside the try, fails the reference test and skips Dispose.
                    output = Expression.Block(
                        body_variables,
                        Expression.TryFinally(
                            Expression.Block(body_expressions),
                            Expression.IfThen(
                                Expression.ReferenceNotEqual(
                                    inner_disposable,
                                    Expression.Constant(null)
                                ),
                                Expression.Call(inner_disposable, IDisposableDispose)
                            )
                        )
                    );
                }

            #endregion

            return output;
        }

        #region Static Methods

        /// <summary>
        /// Resolved once and shared by every instance for the Dispose calls in the finally blocks.
        /// </summary>
        protected static readonly MethodInfo IDisposableDispose =
            typeof(IDisposable).GetMethod("Dispose");

        #endregion

        /// <summary>
        /// Disposable2 and Body2 back the public properties; Expression2 holds the cached reduction
        /// that Reduce returns.
        /// </summary>
        protected readonly Expression Disposable2;
        protected readonly Expression Body2;
        protected readonly Expression Expression2;
    }
}
