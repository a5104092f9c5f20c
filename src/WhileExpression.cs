/*
 * Builds a custom while-loop node for expression trees: Condition is tested at the top of each
 * pass, and Body runs while it holds. The lowered tree is built once in the constructor and
 * returned by Reduce. A void DefaultExpression as Condition drops the test, giving an endless loop
 * that can only be left through the break label.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using FluentStatement.Utilities;

namespace FluentStatement
{
	public class WhileExpression : Expression
	{
		protected readonly Expression Condition2;
		protected readonly Expression Body2;
		protected readonly LabelTarget BreakLabel2;
		protected readonly LabelTarget ContinueLabel2;
		protected readonly Expression Expression2;

		public WhileExpression(Expression condition, Expression body, LabelTarget @break, LabelTarget @continue)
		{
			if (condition == null)
				throw new ArgumentNullException("condition");
			// The condition rule matches ForExpression: bool, or a void Expression.Default()
			// meaning no test.
			if (condition.Type != typeof(bool) && !(condition.Type == typeof(void) && condition is DefaultExpression))
				throw new ArgumentException("condition");

			if (body == null)
				throw new ArgumentNullException("body");

			// Unlike ForExpression, a void break label gets no exemption here, so it must also
			// pass the assignability check against the body type.
			if (@break != null && !TypeEx.IsSimplyAssignableFrom(@break.Type, body.Type))
				throw new ArgumentException("@break");

			Condition2 = condition;
			Body2 = body;
			BreakLabel2 = @break ?? Expression.Label(body.Type);
			ContinueLabel2 = @continue ?? Expression.Label();

			Expression2 = InternalReduce();
		}

		public Expression Condition
		{
			get { return Condition2; }
		}

		public Expression Body
		{
			get { return Body2; }
		}

		public LabelTarget BreakLabel
		{
			get { return BreakLabel2; }
		}

		public LabelTarget ContinueLabel
		{
			get { return ContinueLabel2; }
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
				return BreakLabel.Type;
			}
		}

		public override Expression Reduce()
		{
			return Expression2;
		}

		protected Expression InternalReduce()
		{
			var blocks = new List<Expression>();

			ParameterExpression ret = null;

			// The test comes before the body, so a condition false on entry skips the body
			// entirely.
			if (Condition.Type == typeof(bool))
			{
				// Without a test no ret is kept, so a non-void body's value is dropped unless a
				// break inside the body carries one.
				if (Type != typeof(void))
				{
					ret = Expression.Variable(Type);
				}

				blocks.Add(
					Expression.IfThen(
						Expression.Not(Condition),
						Expression.Break(BreakLabel, ret)
					)
				);
			}

			Expression loopexpr;

			// ret is scoped outside the loop block and set to default before it, so it keeps the last
			// body value from pass to pass, and a loop that runs no pass yields default.
			if (ret != null)
			{
				blocks.Add(
					Expression.Assign(ret, Body)
				);

				loopexpr = Expression.Block(new[] { ret }, Expression.Assign(ret, Expression.Default(Type)), Expression.Loop(
					Expression.Block(blocks),
					BreakLabel,
					ContinueLabel
				));
			}
			else
			{
				blocks.Add(Body);

				// Loop is given the continue label, so continue jumps back to the condition test;
				// with no test, the single body expression is used without a wrapping block.
				loopexpr = Expression.Loop(
					blocks.Count == 1 ? blocks[0] : Expression.Block(blocks),
					BreakLabel,
					ContinueLabel
				);
			}

			return loopexpr;
		}
	}
}
