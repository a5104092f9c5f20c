/*
 * Builds a custom foreach node for LINQ expression trees. The constructor checks its arguments,
 * chooses how to walk the collection, and builds the lowered tree once; Reduce then returns that
 * same tree. FindIEnumerableIEnumeratorMethods chooses between an index loop over single-dimension
 * zero-based arrays and an enumerator loop. For the enumerator loop it tries a
 * GetEnumerator/MoveNext/Current member pattern first, then IEnumerable<T>, then IEnumerable.
 * InternalReduce sends each case to ForEachTArrayStatement or ForEachTEnumerableStatement, and
 * both reuse the body lambda's single parameter as a block variable, so the body is inlined rather
 * than invoked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using FluentStatement.Utilities;

namespace FluentStatement
{
	public class ForEachExpression : Expression
	{
		protected readonly Expression Enumerable2;
		protected readonly LambdaExpression Body2;
		protected readonly LabelTarget BreakLabel2;
		protected readonly LabelTarget ContinueLabel2;
		/// <summary>
		/// True when the collection is walked by index; GetEnumerator, MoveNext and Current are
		/// then left null.
		/// </summary>
		protected readonly bool IsArray;
		protected readonly MethodInfo GetEnumerator;
		protected readonly MethodInfo MoveNext;
		protected readonly PropertyInfo Current;
		/// <summary>
		/// Lowered tree built once by the constructor, so invalid type combinations throw at
		/// construction, and Reduce returns this same instance every time.
		/// </summary>
		protected readonly Expression Expression2;
		/// <summary>
		/// Fallbacks for collections that only implement non-generic IEnumerable;
		/// IEnumeratorMoveNext also serves the IEnumerable&lt;T&gt; path, because
		/// IEnumerator&lt;T&gt; inherits MoveNext from IEnumerator.
		/// </summary>
		protected static readonly MethodInfo IEnumerableGetEnumerator = typeof(IEnumerable).GetMethod("GetEnumerator");
		protected static readonly MethodInfo IEnumeratorMoveNext = typeof(IEnumerator).GetMethod("MoveNext");
		protected static readonly PropertyInfo IEnumeratorCurrent = typeof(IEnumerator).GetProperty("Current");
		protected static readonly MethodInfo IDisposableDispose = typeof(IDisposable).GetMethod("Dispose");

		public ForEachExpression(Expression enumerable, LambdaExpression body, LabelTarget @break, LabelTarget @continue)
		{
			if (enumerable == null)
				throw new ArgumentNullException("enumerable");

			if (body == null)
				throw new ArgumentNullException("body");
			// Each element reaches the body through exactly one parameter; a lambda with zero or
			// two parameters is rejected.
			if (body.Parameters.Count != 1)
				throw new ArgumentException("body");

			// A caller's break label may be void; otherwise it must accept the body's type, since
			// in the enumerator form the break carries the body's latest value out of the loop.
			if (@break != null && @break.Type != typeof(void) && !TypeEx.IsSimplyAssignableFrom(@break.Type, body.Body.Type))
				throw new ArgumentException("@break");

			Enumerable2 = enumerable;
			Body2 = body;
			// With no break label, the node takes the body's type, so a non-void body makes the
			// whole foreach yield a value.
			BreakLabel2 = @break ?? Expression.Label(body.Body.Type);
			ContinueLabel2 = @continue ?? Expression.Label();

			// Returns true for arrays and leaves the three members null; otherwise it fills them
			// for an enumerator walk, or throws NotSupportedException when no usable shape exists.
			IsArray = FindIEnumerableIEnumeratorMethods(enumerable.Type, out GetEnumerator, out MoveNext, out Current);

			if (IsArray)
			{
				// Arrays are checked by element type, enumerators by the declared type of Current;
				// a mismatch in either case throws the same exception.
				if (!TypeEx.IsSimplyAssignableFrom(body.Parameters[0].Type, enumerable.Type.GetElementType()))
					throw new NotSupportedException("Different types");
			}
			else if (!TypeEx.IsSimplyAssignableFrom(body.Parameters[0].Type, Current.PropertyType))
			{
				GetEnumerator = null;
				MoveNext = null;
				Current = null;
				throw new NotSupportedException("Different types");
			}

			Expression2 = InternalReduce();
		}

		public Expression Enumerable
		{
			get { return Enumerable2; }
		}

		public LambdaExpression Body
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

		public override bool CanReduce
		{
			get { return true; }
		}

		public override ExpressionType NodeType
		{
			get { return ExpressionType.Extension; }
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

		/// <summary>
		/// Tries each shape in order and returns at the first that fits: vector arrays, a single
		/// GetEnumerator member on the type, one IEnumerable&lt;T&gt; interface, then IEnumerable.
		/// </summary>
		protected static bool FindIEnumerableIEnumeratorMethods(Type collectionType, out MethodInfo getEnumerator, out MethodInfo moveNext, out PropertyInfo current)
		{
			//Array is simpler
			if (collectionType.IsArray && collectionType == collectionType.GetElementType().MakeArrayType())
			{
				// The comparison above holds only for single-dimension zero-based arrays, since
				// MakeArrayType() with no rank builds that shape; an int[,] fails it and goes to
				// the lookups below.
				getEnumerator = null;
				moveNext = null;
				current = null;
				return true;
			}

			//Resolve Nullable
			if (TypeEx.IsNullable(collectionType))
			{
				// A Nullable<S> is searched as S; the generated code later reads Value before
				// GetEnumerator, so a null value throws InvalidOperationException at run time.
				collectionType = collectionType.GetGenericArguments()[0];
			}

			//Find GetEnumerator
			var getenums = collectionType.GetVisibleMethods().Where(p => p.Name == "GetEnumerator" && !p.IsStatic && !p.IsGenericMethod && p.GetParameters().Length == 0).ToArray();
			// Only one match selects the pattern path; no match or several overloads fall through
			// to the interface searches instead of throwing.
			if (getenums.Length == 1)
			{
				getEnumerator = getenums[0];

				// The enumerator type must be a class, struct or interface; anything else, such as
				// a pointer type, is refused.
				if (!getenums[0].ReturnType.IsClass && !getEnumerator.ReturnType.IsValueType && !getEnumerator.ReturnType.IsInterface)
				{
					getEnumerator = null;
					moveNext = null;
					current = null;
					throw new NotSupportedException("Unsupported return type for GetEnumerator()");
				}

				// Find Current Property
				var enumtype = getEnumerator.ReturnType;

				// Current must have a non-static getter found with nonPublic set to false and no
				// index parameters, and exactly one such property must exist.
				var currentProperties = enumtype.GetVisibleProperties().Where(p => p.Name == "Current").Select(p => new { p, get = p.GetGetMethod(false) }).Where(c => c.get != null && !c.get.IsStatic && c.p.GetIndexParameters().Length == 0).Select(c => c.p).ToArray();
				if (currentProperties.Length != 1)
				{
					getEnumerator = null;
					moveNext = null;
					current = null;
					throw new NotSupportedException("Unsupported/multiple/missing Current property");
				}
				current = currentProperties[0];

				//Find MoveNext Methods
				var movenexts = enumtype.GetVisibleMethods().Where(p => p.Name == "MoveNext" && !p.IsStatic && !p.IsGenericMethod && p.ReturnType == typeof(bool) && p.GetParameters().Length == 0).ToArray();
				if (movenexts.Length != 1)
				{
					getEnumerator = null;
					moveNext = null;
					current = null;
					throw new NotSupportedException("Unsupported/multiple/missing MoveNext method");
				}
				moveNext = movenexts[0];

				return false;
			}

			//Find IEnumerable<T> interface
			var ienumerablets = collectionType.GetInterfaces(typeof(IEnumerable<>));
			// A type implementing both IEnumerable<int> and IEnumerable<string> is ambiguous and
			// refused.
			if (ienumerablets.Length > 1)
				throw new NotSupportedException("Multiple IEnumerable<T> interfaces");

			if (ienumerablets.Length == 1)
			{
				// GetEnumerator comes from the closed interface, so Current is typed as T and the
				// element needs no cast.
				getEnumerator = ienumerablets[0].GetMethod("GetEnumerator");
				var ienumeratortype = getEnumerator.ReturnType;

				current = ienumeratortype.GetProperty("Current");
				moveNext = IEnumeratorMoveNext;

				return false;
			}

			//Find IEnumerable interface
			if (typeof(IEnumerable).IsAssignableFrom(collectionType))
			{
				// Last fallback: elements arrive as object through IEnumerator.Current.
				getEnumerator = IEnumerableGetEnumerator;
				current = IEnumeratorCurrent;
				moveNext = IEnumeratorMoveNext;

				return false;
			}

			getEnumerator = null;
			moveNext = null;
			current = null;
			throw new NotSupportedException("No GetEnumerator method found");
		}

		protected Expression InternalReduce()
		{
			if (this.IsArray)
			{
				return ForEachTArrayStatement();
			}
			else
			{
				return ForEachTEnumerableStatement();
			}
		}

		/// <summary>
		/// Lowers to: enumerator = source.GetEnumerator(); loop { if (!enumerator.MoveNext()) break
		/// ret; item = enumerator.Current; ret = body; }. The loop is wrapped in try/finally when
		/// disposal may be needed.
		/// </summary>
		protected Expression ForEachTEnumerableStatement()
		{
			var etype = GetEnumerator.ReturnType;
			// Typed by GetEnumerator's declared return type, so a struct enumerator stays unboxed
			// and MoveNext acts on this variable itself.
			var enumerator = Expression.Variable(etype);
			var item = Body.Parameters[0];
			ParameterExpression ret = null;

			var vars = new List<ParameterExpression>();
			vars.Add(enumerator);
			vars.Add(item);

			// ret holds the body's latest value, and the exhaustion break carries it out. The loop
			// therefore yields the last element's result, or default when the collection is empty,
			// because block variables start at default.
			if (Type != typeof(void))
			{
				ret = Expression.Variable(Type);
				vars.Add(ret);
			}

			var blocks = new List<Expression>();

			blocks.Add(
				Expression.IfThen(
					Expression.Not(Expression.Call(enumerator, MoveNext)),
					Expression.Break(BreakLabel, ret)
				)
			);
			blocks.Add(
				Expression.Assign(
					item,
					Expression.Property(enumerator, Current)
				)
			);

			if (ret != null)
			{
				blocks.Add(
					Expression.Assign(ret, Body.Body)
				);
			}
			else
			{
				blocks.Add(Body.Body);
			}

			List<ParameterExpression> finallyVars = null;
			List<Expression> finallyBlocks = null;

			var isdisp = typeof(IDisposable).IsAssignableFrom(etype);
			// Disposal code is needed if the enumerator is known to be disposable, or if an
			// unsealed type may have a disposable subtype at run time; a sealed, non-disposable
			// enumerator gets a bare loop.
			var istryfinally = isdisp || !etype.IsSealed;

			if (istryfinally)
			{
				finallyVars = new List<ParameterExpression>();
				finallyBlocks = new List<Expression>();

				// Value types are sealed, so this branch is reached only for a struct that
				// implements IDisposable, and it needs no null check.
				if (etype.IsValueType)
				{
					finallyBlocks.Add(
						Expression.Call(enumerator, IDisposableDispose)
					);
				}
				else if (isdisp)
				{
					finallyBlocks.Add(
						Expression.IfThen(
							Expression.ReferenceNotEqual(enumerator, Expression.Constant(null)),
							Expression.Call(enumerator, IDisposableDispose)
						)
					);
				}
				else
				{
					// For an unsealed, non-disposable type, an as-cast at run time decides whether
					// there is anything to dispose.
					var disp = Expression.Variable(typeof(IDisposable));
					finallyVars.Add(disp);

					finallyBlocks.Add(
						Expression.Assign(
							disp,
							Expression.TypeAs(enumerator, typeof(IDisposable))
						)
					);

					finallyBlocks.Add(
						Expression.IfThen(
							Expression.ReferenceNotEqual(disp, Expression.Constant(null)),
							Expression.Call(disp, IDisposableDispose)
						)
					);
				}
			}

			// Loop places the continue label at the start of each pass, so continue goes straight
			// to the next MoveNext call.
			var loop = Expression.Loop(
				Expression.Block(blocks),
				this.BreakLabel,
				this.ContinueLabel
			);

			// The source is evaluated once, before the try, so an exception from GetEnumerator
			// itself never reaches the finally.
			return Expression.Block(
				vars,
				new Expression[] {
					Expression.Block(
						new Expression[] {
							Expression.Assign(
								enumerator,
								Expression.Call(
									TypeEx.IsNullable(Enumerable.Type) ? Expression.Property(Enumerable, Enumerable.Type.GetProperty("Value")) : Enumerable,
									GetEnumerator
								)
							),
							istryfinally ? Expression.TryFinally(
								loop,
								Expression.Block(
									finallyVars,
									finallyBlocks
								)
							) : loop
						}
					)
				}
			);
		}

		/// <summary>
		/// Lowers to: arr = source; i = 0; then an ExpressionEx.For with condition i &lt;
		/// arr.Length and increment i++. Each pass assigns arr[i] to the item before running the
		/// body, and the source is read only once, into arr.
		/// </summary>
		protected Expression ForEachTArrayStatement()
		{
			var loopvar = Expression.Variable(this.Enumerable.Type);
			var loopint = Expression.Variable(typeof(int));
			var loopitem = this.Body.Parameters[0];

			var vars = new[] { loopvar, loopint, loopitem };

			return Expression.Block(
				vars,
				new Expression[] {
					Expression.Assign(loopvar, this.Enumerable),
					Expression.Assign(loopint, Expression.Constant(0)),
					ExpressionEx.For(
						Expression.PostIncrementAssign(loopint),
						Expression.LessThan(loopint, Expression.ArrayLength(loopvar)),
						Expression.Block(
							Expression.Assign(
								loopitem,
								Expression.ArrayAccess(
									loopvar,
									loopint
								)
							),
							this.Body.Body
						),
						this.BreakLabel,
						this.ContinueLabel
					)
				}
			);
		}
	}
}
