/*
 * Exercises the Statement builder end to end. Each test writes a lambda whose body is a
 * Statement.Start chain, calls Expand, compiles the result and checks return values or side
 * effects. Most tests trace a small input through locals, loops, jumps, exception handling, locks
 * and disposal. Others check that malformed chains throw when Expand runs, before any code
 * executes. The later tests build ExpressionEx nodes by hand and compile them without Expand, and
 * the last one plugs in a custom Visitor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Xunit;

namespace FluentStatement.Tests
{
    public class StatementTests
    {
        [Fact]
        public void ExpandRunsStatementsInWrittenOrderAndReturns()
        {
            // x = 5 takes the If and returns 1. x = 1 skips it and reaches Return(2), so an If
            // without an else falls through to the next statement in the chain.
            Expression<Func<int, int>> f = x => Statement.Start<int>(s => s.If(x > 3, s.Return(1)).Return(2));
            var compiled = f.Expand().Compile();
            Assert.Equal(1, compiled(5));
            Assert.Equal(2, compiled(1));

            var log = new List<int>();
            // Empty and the nested Block sit between the logging calls. The expected list 1, 2, 3
            // shows each statement runs once, in chain order, and Empty adds nothing.
            Expression<Action> g = () => Statement.Start(s => s.Do(() => log.Add(1)).Empty().Block(s.Do(() => log.Add(2))).Do(() => log.Add(3)).Return());
            g.Expand().Compile()();
            Assert.Equal(new[] { 1, 2, 3 }, log);

            // A null return value of a reference type comes back as null.
            Expression<Func<string>> h = () => Statement.Start<string>(s => s.Return<string>(null));
            Assert.Null(h.Expand().Compile()());

            Expression<Func<int>> k = () => Statement.Start<int>(s => s.Return(7));
            // Expand also works on the lambda's body alone. Its result is wrapped here in a new
            // parameterless lambda.
            Assert.Equal(7, Expression.Lambda<Func<int>>(k.Body.Expand()).Compile()());
        }

        [Fact]
        public void LocalsParametersArrayElementsAndIndexersAreAssigned()
        {
            // Trace: i goes 0 → 5 → 6 → 7, and sum goes 10 → 9 → 8, then plus i is 15 and minus 1
            // is 14. a[0] is set to 14 and post-incremented to 15, a[1] drops to -1, and list[1]
            // becomes 4 then 5, which the asserts below check.
            Expression<Func<int[], List<int>, int>> f = (a, list) => Statement.Start<int>(s => s.Block(new { i = 0, sum = 10 }, l => s
                .Assign(l.i, 5).PreIncrement(l.i).PostIncrement(l.i)
                .PreDecrement(l.sum).PostDecrement(l.sum)
                .Increase(l.sum, l.i).Decrease(l.sum, 1)
                .Assign(a[0], l.sum).PostIncrement(a[0]).PreDecrement(a[1])
                .Assign(list[1], 4).Increase(list[1], 1)
                .Return(l.sum)));
            var array = new[] { 0, 0 };
            var items = new List<int> { 0, 0 };
            Assert.Equal(14, f.Expand().Compile()(array, items));
            Assert.Equal(new[] { 15, -1 }, array);
            Assert.Equal(5, items[1]);

            // An int seed instead of an anonymous object gives a single local v = 3. v becomes 5,
            // the lambda parameter x is itself assigned 4 * 5 = 20, and x is returned.
            Expression<Func<int, int>> g = x => Statement.Start<int>(s => s.Block(3, v => s.Increase(v, 2).Assign(x, x * v).Return(x)));
            Assert.Equal(20, g.Expand().Compile()(4));
        }

        [Fact]
        public void UsingTheLocalsContainerItselfThrows()
        {
            // The anonymous object only names the locals. Handing it out as a value is rejected
            // when Expand runs, not at Compile or call time.
            Expression<Func<object>> f = () => Statement.Start<object>(s => s.Block(new { i = 0 }, l => s.Return(l)));
            Assert.Throws<NotSupportedException>(() => f.Expand());
        }

        [Fact]
        public void ValueYieldsTheStatementsValueAndDefaultValueTheDefault()
        {
            // For x = 5 the test expects the block to yield 6, the incremented v, and Value of
            // Empty to yield 0, so the sum is 6.
            Expression<Func<int, int>> f = x => Statement.Start<int>(s => s.Return(s.Value<int>(s.Block(x, v => s.Increase(v, 1))) + s.Value<int>(s.Empty())));
            Assert.Equal(6, f.Expand().Compile()(5));

            Expression<Func<string>> g = () => Statement.Start<string>(s => s.Return(s.DefaultValue<string>()));
            Assert.Null(g.Expand().Compile()());
        }

        [Fact]
        public void IfElseAndElseIfChainsPickTheMatchingBranch()
        {
            // The else statement comes before the conditions, so Return(99) runs when neither x ==
            // 0 nor x < 10 holds. Trace: -5 returns -1 from the first If, 0 and 5 match the first
            // and second MakeIf, and 50 falls through to 99.
            Expression<Func<int, int>> f = x => Statement.Start<int>(s => s
                .If(x < 0, s.Return(-1), s.Empty())
                .If(s.Return(99), s.MakeIf(x == 0, s.Return(0)), s.MakeIf(x < 10, s.Return(1))));
            var compiled = f.Expand().Compile();
            Assert.Equal(new[] { -1, 0, 1, 99 }, new[] { -5, 0, 5, 50 }.Select(compiled));
        }

        [Fact]
        public void SwitchRunsTheMatchingCaseOrTheDefault()
        {
            // The default statement is the second argument. A case can be a single value, an array
            // of values, or a Tuple of values and a statement. 5 matches no case and returns 0.
            Expression<Func<int, int>> f = x => Statement.Start<int>(s => s
                .Switch(x, s.Return(0), s.MakeCase(1, s.Return(10)), s.MakeCase(new[] { 2, 3 }, s.Return(20)), Tuple.Create(new[] { 4 }, s.Return(40))));
            var compiled = f.Expand().Compile();
            Assert.Equal(new[] { 10, 20, 20, 40, 0 }, new[] { 1, 2, 3, 4, 5 }.Select(compiled));

            // With no default, an unmatched value leaves the Switch and reaches the following
            // Return(0).
            Expression<Func<int, int>> g = x => Statement.Start<int>(s => s.Switch(x, s.MakeCase(1, s.Return(10))).Return(0));
            Assert.Equal(new[] { 10, 0 }, new[] { 1, 2 }.Select(g.Expand().Compile()));
        }

        [Fact]
        public void LoopsRunWithBreakAndContinue()
        {
            // Trace for n = 4: the While adds i = 1, 3, 4 and skips 2, so sum = 8. The DoWhile
            // stops at i = 3 without its Break firing, and the DoUntil runs until i = 5. The For
            // adds 100 for j = 0, 2, 3, skips j = 1 and breaks at 4, so sum = 308. Its step still
            // runs after Continue, or the loop would never pass j = 1. Result: 308 + 5 * 1000 =
            // 5308.
            Expression<Func<int, int>> f = n => Statement.Start<int>(s => s.Block(new { i = 0, sum = 0 }, l => s
                .While(l.i < n, s.PostIncrement(l.i).If(l.i == 2, s.Continue()).Increase(l.sum, l.i))
                .Assign(l.i, 0)
                .DoWhile(s.PostIncrement(l.i).If(l.i > 100, s.Break()), l.i < 3)
                .DoUntil(s.PostIncrement(l.i), l.i >= 5)
                .For(new { j = 0 }, k => k.j < 10, k => s.PostIncrement(k.j), k => s.If(k.j == 4, s.Break()).If(k.j == 1, s.Continue()).Increase(l.sum, 100))
                .Return(l.sum + l.i * 1000)));
            Assert.Equal(5308, f.Expand().Compile()(4));
        }

        [Fact]
        public void BreakAndContinueActOnTheInnermostLoop()
        {
            // Break leaves only the inner While(true). Each of the three outer passes counts two
            // inner passes, so c = 6.
            Expression<Func<int>> f = () => Statement.Start<int>(s => s.Block(new { i = 0, j = 0, c = 0 }, l => s
                .While(l.i < 3, s.Assign(l.j, 0).While(true, s.If(l.j >= 2, s.Break()).PostIncrement(l.j).PostIncrement(l.c)).PostIncrement(l.i))
                .Return(l.c)));
            Assert.Equal(6, f.Expand().Compile()());

            var a = new[] { 1, 2, 3 };
            // Continue in the ForEach skips only v = 2 and leaves the For body's Increase(l.c, 10)
            // in place. Each pass adds 1 + 3 + 10 = 14, and three passes give 42.
            Expression<Func<int>> g = () => Statement.Start<int>(s => s.Block(new { c = 0 }, l => s
                .For(new { i = 0 }, k => k.i < 3, k => s.PostIncrement(k.i), k => s.ForEach(a, v => s.If(v == 2, s.Continue()).Increase(l.c, v)).Increase(l.c, 10))
                .Return(l.c)));
            Assert.Equal(42, g.Expand().Compile()());
        }

        [Fact]
        public void ForEachWalksEveryKindOfCollection()
        {
            // Covers an array, List<T>, IEnumerable<T>, IList<T>, the non-generic ArrayList with
            // object items, string, and a type that has only a GetEnumerator method.
            var pattern = new PatternCollection();
            var list = new List<int> { 1, 2 };
            IEnumerable<int> sequence = new[] { 3, 4 };
            IList<int> ilist = new List<int> { 5 };
            Expression<Func<int>> f = () => Statement.Start<int>(s => s.Block(new { sum = 0 }, l => s
                .ForEach(new[] { 10, 20 }, v => s.Increase(l.sum, v))
                .ForEach<List<int>, int>(list, v => s.Increase(l.sum, v))
                .ForEach(sequence, v => s.Increase(l.sum, v))
                .ForEach<IList<int>, int>(ilist, v => s.Increase(l.sum, v))
                .ForEach<ArrayList, object>(new ArrayList { 100 }, v => s.Increase(l.sum, (int)v))
                .ForEach<string, char>("ab", v => s.Increase(l.sum, v - 'a' + 1000))
                .ForEach<PatternCollection, int>(pattern, v => s.Increase(l.sum, v))
                .Return(l.sum)));
            // The string contributes 1000 + 1001 and the pattern collection 100 + 200 + 300.
            // Disposed shows its enumerator was disposed after the loop.
            Assert.Equal(10 + 20 + 1 + 2 + 3 + 4 + 5 + 100 + 2001 + 600, f.Expand().Compile()());
            Assert.True(pattern.Disposed);
        }

        [Fact]
        public void ForEachOverAnArrayVisitsEveryElementEachTimeItRuns()
        {
            var a = new[] { 1, 2 };
            // Three While passes each sum the array to 3, giving 9. The nested loops over the same
            // array add 1*1 + 1*2 + 2*1 + 2*2 = 9.
            Expression<Func<int>> f = () => Statement.Start<int>(s => s.Block(new { i = 0, c = 0 }, l => s
                .While(l.i < 3, s.ForEach(a, v => s.Increase(l.c, v)).PostIncrement(l.i))
                .ForEach(a, v => s.ForEach(a, w => s.Increase(l.c, v * w)))
                .Return(l.c)));
            Assert.Equal(9 + 9, f.Expand().Compile()());
        }

        [Fact]
        public void ForEachRejectsCollectionsItCannotWalk()
        {
            // Expand rejects each case before anything runs. object has no enumerator,
            // TwoSequences offers two IEnumerable<T> item types, and int items cannot be taken as
            // long.
            Expression<Action> noEnumerator = () => Statement.Start(s => s.ForEach<object, int>(new object(), v => s.Empty()));
            Assert.Throws<NotSupportedException>(() => noEnumerator.Expand());
            Expression<Action> twoSequences = () => Statement.Start(s => s.ForEach<TwoSequences, int>(new TwoSequences(), v => s.Empty()));
            Assert.Throws<NotSupportedException>(() => twoSequences.Expand());
            Expression<Action> otherItemType = () => Statement.Start(s => s.ForEach<int[], long>(new[] { 1 }, v => s.Empty()));
            Assert.Throws<NotSupportedException>(() => otherItemType.Expand());
        }

        [Fact]
        public void GotoJumpsBackAndForwardToLabels()
        {
            // Jumping to check first means n = 0 returns 0 without incrementing. For n = 5 the
            // loop label is revisited until i reaches 5.
            Expression<Func<int, int>> f = n => Statement.Start<int>(s => s.Block(new { i = 0 }, l => s
                .Goto("check")
                .Label("loop").PostIncrement(l.i)
                .Label("check").If(l.i < n, s.Goto("loop"))
                .Return(l.i)));
            Assert.Equal(5, f.Expand().Compile()(5));

            // Expand rejects two labels with the same name in one chain.
            Expression<Action> twice = () => Statement.Start(s => s.Label("a").Label("a"));
            Assert.Throws<NotSupportedException>(() => twice.Expand());
        }

        [Fact]
        public void TryCatchFinallyThrowAndRethrow()
        {
            var log = new List<string>();
            // Arguments go in the order try body, finally, then catches. MakeCatch<Exception> with
            // typeof(InvalidOperationException) catches that type into a variable typed Exception.
            // For x = 1 the inner catch logs and rethrows, and the outer catch returns the
            // message. The finally logs after the catch, and the later TryFinally never runs.
            Expression<Func<int, string>> f = x => Statement.Start<string>(s => s
                .TryCatchFinally(
                    s.TryCatch(
                        s.If(x > 0, s.Throw(new InvalidOperationException("inner"))),
                        s.MakeCatch(typeof(InvalidOperationException), e => s.Do(() => log.Add("caught")).Rethrow())),
                    s.Do(() => log.Add("finally")),
                    s.MakeCatch<Exception>(typeof(InvalidOperationException), e => s.Return(e.Message)))
                .TryFinally(s.Do(() => log.Add("body")), s.Do(() => log.Add("end")))
                .Return("ok"));
            var compiled = f.Expand().Compile();
            Assert.Equal("inner", compiled(1));
            Assert.Equal(new[] { "caught", "finally" }, log);
            log.Clear();
            // For x = 0 nothing throws. The finally still logs, then the TryFinally runs its body
            // and end.
            Assert.Equal("ok", compiled(0));
            Assert.Equal(new[] { "finally", "body", "end" }, log);

            // A catch variable typed narrower than the caught type is refused, since a caught
            // ArgumentException need not be an ArgumentNullException.
            Expression<Action> narrower = () => Statement.Start(s => s.TryCatch(s.Empty(), s.MakeCatch<ArgumentNullException>(typeof(ArgumentException), e => s.Empty())));
            Assert.Throws<NotSupportedException>(() => narrower.Expand());
        }

        [Fact]
        public void LockHoldsTheMonitorAndTryLockTellsWhetherItGotIt()
        {
            var o = new object();
            // The lock body sees the monitor held, and after the chain it is released.
            Expression<Func<bool>> f = () => Statement.Start<bool>(s => s.Block(new { held = false }, l => s.Lock(o, s.Assign(l.held, Monitor.IsEntered(o))).Return(l.held)));
            Assert.True(f.Expand().Compile()());
            Assert.False(Monitor.IsEntered(o));

            // On a free monitor, each of the three TryLock passes with an int timeout of 100
            // succeeds, and the TimeSpan.Zero attempt adds 10, giving 13. IsEntered afterwards
            // shows every pass released the monitor.
            Expression<Func<int>> g = () => Statement.Start<int>(s => s.Block(new { i = 0, c = 0 }, l => s
                .While(l.i < 3, s.TryLock(o, 100, ok => s.If(ok, s.PostIncrement(l.c))).PostIncrement(l.i))
                .TryLock(o, TimeSpan.Zero, ok => s.If(ok, s.Increase(l.c, 10)))
                .Return(l.c)));
            var compiled = g.Expand().Compile();
            Assert.Equal(13, compiled());
            Assert.False(Monitor.IsEntered(o));

            using (var entered = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // The entered event makes sure the other thread holds o before compiled() runs.
                // Then every TryLock fails, ok is false throughout, and the result is 0. release
                // lets the holder exit, and Join waits for it.
                var holder = new Thread(() => { lock (o) { entered.Set(); release.Wait(); } });
                holder.Start();
                entered.Wait();
                Assert.Equal(0, compiled());
                release.Set();
                holder.Join();
            }
        }

        [Fact]
        public void UsingDisposesClassAndStructResourcesAndSkipsNull()
        {
            var log = new List<string>();
            var resource = new Resource();
            // Using a null resource still runs its body and only skips disposal. The struct's
            // Dispose logs through its list reference, so "disposed" comes right after the struct
            // body.
            Expression<Func<int>> f = () => Statement.Start<int>(s => s
                .Using(resource, r => s.Do(() => log.Add("class")))
                .Using((Resource)null, r => s.Do(() => log.Add("null")))
                .Using(new StructResource { Log = log }, d => s.Do(() => log.Add("struct")))
                .Return(1));
            Assert.Equal(1, f.Expand().Compile()());
            Assert.True(resource.Disposed);
            Assert.Equal(new[] { "class", "null", "struct", "disposed" }, log);

            var thrown = new Resource();
            // When the body throws, the resource is still disposed before the exception reaches
            // the caller.
            Expression<Action> g = () => Statement.Start(s => s.Using(thrown, r => s.Throw(new InvalidOperationException())));
            var compiled = g.Expand().Compile();
            Assert.Throws<InvalidOperationException>(() => compiled());
            Assert.True(thrown.Disposed);
        }

        [Fact]
        public void InvokeInlinesALambdaWithItsArguments()
        {
            Expression<Func<int, int>> square = v => v * v;
            Expression<Action<List<int>, int>> add = (items, v) => items.Add(v);
            var log = new List<int>();
            // Invoke inlines add with (log, 2), then square with x + 1 = 3, which returns 9.
            Expression<Func<int, int>> f = x => Statement.Start<int>(s => s.Invoke(add, log, x).Return(s.Invoke<int>(square, x + 1)));
            Assert.Equal(9, f.Expand().Compile()(2));
            Assert.Equal(new[] { 2 }, log);

            // Passing two arguments to the one-parameter square fails at Expand with
            // ArgumentException.
            Expression<Func<int>> wrongCount = () => Statement.Start<int>(s => s.Return(s.Invoke<int>(square, 1, 2)));
            Assert.Throws<ArgumentException>(() => wrongCount.Expand());
        }

        [Fact]
        public void ExpressionNodesReduceInsideAnOrdinaryLambda()
        {
            var i = Expression.Variable(typeof(int), "i");
            var w = Expression.Variable(typeof(int), "w");
            var v = Expression.Parameter(typeof(int), "v");
            var ok = Expression.Parameter(typeof(bool), "ok");
            var brk = Expression.Label();
            var gate = Expression.Constant(new object());
            var resource = new Resource();
            // Trace of i: the While pre-increments it to 3 and stores its last pass's value in w.
            // The DoWhile stops at 5 and the DoUntil at 7. The For increments until i == 9, then
            // breaks to brk. Lock, TryLock on the free gate and Using each add one, giving 12.
            // ForEach yields its last body value, 3 * 10 = 30. Result: 1200 + 3000 + 30.
            var body = Expression.Block(new[] { i, w },
                Expression.Assign(i, Expression.Constant(0)),
                Expression.Assign(w, ExpressionEx.While(Expression.LessThan(i, Expression.Constant(3)), Expression.PreIncrementAssign(i))),
                ExpressionEx.DoWhile(Expression.PostIncrementAssign(i), Expression.LessThan(i, Expression.Constant(5))),
                ExpressionEx.DoUntil(Expression.PostIncrementAssign(i), Expression.GreaterThanOrEqual(i, Expression.Constant(7))),
                ExpressionEx.For(Expression.Empty(), Expression.Constant(true), Expression.IfThenElse(Expression.Equal(i, Expression.Constant(9)), Expression.Break(brk), Expression.PostIncrementAssign(i)), brk),
                ExpressionEx.Lock(gate, Expression.PostIncrementAssign(i)),
                ExpressionEx.TryLock(gate, Expression.Constant(10), Expression.Lambda(Expression.IfThen(ok, Expression.PreIncrementAssign(i)), ok)),
                ExpressionEx.Using(Expression.Constant(resource), Expression.PreIncrementAssign(i)),
                Expression.Add(Expression.Add(Expression.Multiply(i, Expression.Constant(100)), Expression.Multiply(w, Expression.Constant(1000))),
                    ExpressionEx.ForEach(Expression.Constant(new[] { 1, 2, 3 }), Expression.Lambda(Expression.Multiply(v, Expression.Constant(10)), v))));
            Assert.Equal(1200 + 3000 + 30, Expression.Lambda<Func<int>>(body).Compile()());
            // The same tree also runs under the interpreter, so the nodes must reduce to forms it
            // accepts too.
            Assert.Equal(1200 + 3000 + 30, Expression.Lambda<Func<int>>(body).Compile(preferInterpretation: true)());
            Assert.True(resource.Disposed);

            // A valued loop that runs no pass on a later run yields default, not the earlier run's value.
            var jagged = Expression.Parameter(typeof(int[][]), "jagged");
            var a = Expression.Parameter(typeof(int[]), "a");
            var nested = Expression.Block(new[] { w }, Expression.Assign(w, Expression.Constant(0)),
                ExpressionEx.ForEach(jagged, Expression.Lambda(Expression.AddAssign(w, ExpressionEx.ForEach(a, Expression.Lambda(v, v))), a)), w);
            // Here the first inner array leaves w = 3 and the empty second array adds 0, giving 3
            // rather than 6.
            Assert.Equal(3, Expression.Lambda<Func<int[][], int>>(nested, jagged).Compile()(new[] { new[] { 1, 2, 3 }, new int[0] }));

            // The builders check arguments when called: a non-bool While condition and a long
            // TryLock timeout both throw ArgumentException.
            Assert.Throws<ArgumentException>(() => ExpressionEx.While(Expression.Constant(1), Expression.Empty()));
            Assert.Throws<ArgumentException>(() => ExpressionEx.TryLock(gate, Expression.Constant(10L), Expression.Lambda(Expression.Empty(), ok)));
        }

        [Fact]
        public void CustomVisitorExpandsItsOwnStatements()
        {
            // TwiceVisitor expands Twice into its block run two times, so c goes 1 → 2 → 3. A type
            // that is not a Visitor is refused with ArgumentException.
            Expression<Func<int, int>> f = x => Statement.Start<int>(s => s.Block(new { c = x }, l => s.Twice(s.PostIncrement(l.c)).Return(l.c)));
            Assert.Equal(3, f.Expand(typeof(TwiceVisitor)).Compile()(1));
            Assert.Throws<ArgumentException>(() => f.Expand(typeof(string)));
        }
    }
}
