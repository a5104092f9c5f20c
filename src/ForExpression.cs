/*
 * Builds a custom for-loop node for expression trees, with no initializer part: Condition is
 * tested before each pass, then Body runs, then Increment. The tree is lowered once in the
 * constructor, and Reduce returns the cached result. A void DefaultExpression as Condition means
 * no test, so the loop is endless and can only be left through the break label. The node's type is
 * its break label's type, which defaults to the body's type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using FluentStatement.Utilities;

namespace FluentStatement
{
	public class ForExpression : Expression
	{
		protected readonly Expression Increment2;
		protected readonly Expression Condition2;
		protected readonly Expression Body2;
		protected readonly LabelTarget BreakLabel2;
		protected readonly LabelTarget ContinueLabel2;
		protected readonly Expression Expression2;

		public ForExpression(Expression increment, Expression condition, Expression body, LabelTarget @break, LabelTarget @continue)
		{
			if (increment == null)
				throw new ArgumentNullException("increment");

			if (condition == null)
				throw new ArgumentNullException("condition");
			// Condition must be bool, or a void Expression.Default(), which marks the loop as
			// having no test.
			if (condition.Type != typeof(bool) && !(condition.Type == typeof(void) && condition is DefaultExpression))
				throw new ArgumentException("condition");

			if (body == null)
				throw new ArgumentNullException("body");

			if (@break != null && @break.Type != typeof(void) && !TypeEx.IsSimplyAssignableFrom(@break.Type, body.Type))
				throw new ArgumentException("@break");

			Increment2 = increment;
			Condition2 = condition;
			Body2 = body;
			BreakLabel2 = @break ?? Expression.Label(body.Type);
			ContinueLabel2 = @continue ?? Expression.Label();

			Expression2 = InternalReduce();
		}

		public Expression Increment
		{
			get { return Increment2; }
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

			// ret exists only for a tested non-void loop; without a test the body's value is not
			// kept, and any exit must come from a break inside the body.
			if (Condition.Type == typeof(bool))
			{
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

			if (ret != null)
			{
				blocks.Add(
					Expression.Assign(ret, Body)
				);
			}
			else
			{
				blocks.Add(Body);
			}

			// The continue label sits after the body and before Increment, so continue still runs
			// Increment; that is why Loop below is given only the break label.
			blocks.Add(
				Expression.Label(ContinueLabel)
			);

			blocks.Add(Increment);

			Expression loopexpr;
			if (ret != null)
			{
				// ret is declared outside the loop and reset to default first, so a condition
				// already false on entry, e.g. i < 0 with i = 0, breaks out with default(T).
				loopexpr = Expression.Block(new[] { ret }, Expression.Assign(ret, Expression.Default(Type)), Expression.Loop(
					Expression.Block(blocks),
					BreakLabel
				));
			}
			else
			{
				loopexpr = Expression.Loop(
					Expression.Block(blocks),
					BreakLabel
				);
			}

			return loopexpr;
		}
	}
}
