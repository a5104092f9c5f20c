/*
 * Supplies the helper types for the Statement tests. There are collections that probe ForEach's
 * enumeration rules, disposable resources that record their disposal, and a custom Twice statement
 * with the Visitor subclass that expands it. The Disposed flags and the shared log list let the
 * tests see side effects of the compiled code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace FluentStatement.Tests
{
    /// <summary>A collection with only the GetEnumerator pattern, no IEnumerable.</summary>
    public class PatternCollection
    {
        public bool Disposed;

        public Enumerator GetEnumerator() { return new Enumerator(this); }

        public class Enumerator : IDisposable
        {
            private readonly PatternCollection owner;
            private int index;

            public Enumerator(PatternCollection owner) { this.owner = owner; }

            public int Current { get { return index * 100; } }

            /// <summary>
            /// MoveNext returns true for index 1, 2 and 3, so Current yields 100, 200, 300 and then
            /// the walk ends.
            /// </summary>
            public bool MoveNext() { return ++index <= 3; }

            /// <summary>
            /// Dispose marks the owner, so a test that holds only the collection can see the
            /// enumerator was disposed.
            /// </summary>
            public void Dispose() { owner.Disposed = true; }
        }
    }

    /// <summary>
    /// Implementing both IEnumerable&lt;int&gt; and IEnumerable&lt;string&gt; makes the item type
    /// ambiguous. The tests use this type only for a rejection at Expand.
    /// </summary>
    public class TwoSequences : IEnumerable<int>, IEnumerable<string>
    {
        IEnumerator<int> IEnumerable<int>.GetEnumerator() { throw new NotSupportedException(); }

        IEnumerator<string> IEnumerable<string>.GetEnumerator() { throw new NotSupportedException(); }

        IEnumerator IEnumerable.GetEnumerator() { throw new NotSupportedException(); }
    }

    public class Resource : IDisposable
    {
        public bool Disposed;

        public void Dispose() { Disposed = true; }
    }

    public struct StructResource : IDisposable
    {
        /// <summary>
        /// Log holds a list reference, so copies of the struct still write to the same list.
        /// </summary>
        public List<string> Log;

        public void Dispose() { Log.Add("disposed"); }
    }

    /// <summary>
    /// Twice serves only as a marker inside expression trees, and calling it directly throws.
    /// </summary>
    public static class MyStatements
    {
        /// <summary>Runs the block two times.</summary>
        public static Statement Twice(this Statement statement, Statement block) { throw new NotSupportedException(); }
    }

    public class TwiceVisitor : Visitor
    {
        private static readonly MethodInfo TwiceMethod = typeof(MyStatements).GetMethod(nameof(MyStatements.Twice));

        protected override bool ProcessMethodCall(Type declaringType, MethodInfo method)
        {
            return method == TwiceMethod || base.ProcessMethodCall(declaringType, method);
        }

        /// <summary>
        /// Arguments[0] is the statement Twice extends and Arguments[1] is the block. Only the
        /// block is visited, and the same reduced node appears twice in the result, so it runs two
        /// times.
        /// </summary>
        protected override Expression VisitStatementMethod(MethodCallExpression node, Type declaringType, MethodInfo method)
        {
            if (method != TwiceMethod)
                return base.VisitStatementMethod(node, declaringType, method);
            var block = Visit(node.Arguments[1]);
            return Expression.Block(block, block);
        }
    }
}
