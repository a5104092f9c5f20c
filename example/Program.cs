using System;
using System.Linq.Expressions;
using FluentStatement;

// Sums 100 / i for i from 0 to n with locals, a loop and a TryCatch that skips the division by zero.
Expression<Func<int, int>> sum = n => Statement.Start<int>(s => s.Block(new { i = 0, total = 0 }, l => s
    .While(l.i <= n, s
        .TryCatch(s.Increase(l.total, 100 / l.i),
            s.MakeCatch<DivideByZeroException>(typeof(DivideByZeroException), e => s.Empty()))
        .PostIncrement(l.i))
    .Return(l.total)));

var compiled = sum.Expand().Compile();
Console.WriteLine($"sum(4) = {compiled(4)}");
Console.WriteLine($"sum(10) = {compiled(10)}");
