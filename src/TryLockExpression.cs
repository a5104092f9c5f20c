/*
 * Builds a custom LINQ expression node that tries to take a Monitor lock on an object within a
 * timeout, runs a lambda body, and releases the lock only if it was taken. The constructor checks
 * its inputs and builds the reduced tree once, and Reduce returns that cached block. The body's
 * single Boolean parameter serves as the flag that TryEnter writes, so the body can test whether
 * it holds the lock.
 */
namespace FluentStatement
{
  using System;
  using System.Linq.Expressions;
  using System.Reflection;
  using System.Threading;

  public class TryLockExpression : Expression
  {
    public TryLockExpression(Expression @object, Expression timeout, LambdaExpression body)
    {
      if (@object == null)
      {
        throw new ArgumentNullException("@object");
      }
      if (timeout == null) 
      {
        throw new ArgumentNullException("timeout");
      }
      if (timeout.Type != typeof(Int32) && timeout.Type != typeof(TimeSpan))
      {
        throw new ArgumentException("timeout");
      }
      if (body == null)
      {
        throw new ArgumentNullException("body");
      }
      // The one Boolean parameter becomes the lock-taken flag passed by reference to TryEnter.
      if (body.Parameters.Count != 1 || body.Parameters[0].Type != typeof(Boolean)) 
      {
        throw new ArgumentException("body");
      }

      this.Object2 = @object;
      this.Timeout2 = timeout;
      this.Body2 = body;
      // Runs last because InternalReduce reads Object, Timeout and Body through the fields just
      // assigned.
      this.Expression2 = InternalReduce();
    }

    #region Controls

    protected readonly Expression Object2;
    public Expression Object
    {
      get { return this.Object2; }
    }

    protected readonly Expression Timeout2;
    public Expression Timeout
    {
      get { return this.Timeout2; }
    }

    protected readonly LambdaExpression Body2;
    public LambdaExpression Body
    {
      get { return this.Body2; }
    }

    #endregion Controls

    #region Core Methods

    protected readonly Expression Expression2;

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
      // Matches the reduced block, whose value is its final expression, Body.Body.
      get { return this.Body.Body.Type; }
    }

    public override Expression Reduce()
    {
      return Expression2;
    }

    protected Expression InternalReduce()
    {
      ParameterExpression ok = this.Body.Parameters[0];
      // Object is evaluated once into this variable, so TryEnter and Exit get the same reference.
      ParameterExpression @object = Expression.Variable(Object.Type);
      var variables = new[] { @object, ok };

      // ok is set to false first, so if evaluating Object throws before TryEnter, the finally
      // skips Monitor.Exit. The body runs whether or not the lock was taken.
      return Expression.Block(
        variables,

        Expression.Assign(ok, Expression.Constant(false)),

        Expression.TryFinally(
          Expression.Block(
            Expression.Assign(
              @object,
              Object
              ),
            Expression.Call(
              Timeout.Type == typeof(Int32) ? MonitorTryEnterInt32 : MonitorTryEnterTimeSpan,
              @object,
              Timeout,
              ok
              ),
            Body.Body
            ),
          Expression.IfThen(
            ok,
            Expression.Call(
              MonitorExit,
              @object
              )
            )
          )
        );
    }

    #region Static Methods

    /// <summary>
    /// The by-ref Boolean parameter type lets Expression.Call pass ok by reference.
    /// </summary>
    protected static readonly MethodInfo MonitorTryEnterInt32 =
      typeof(Monitor).GetMethod("TryEnter", new[] { typeof(object), typeof(Int32), typeof(Boolean).MakeByRefType() });

    protected static readonly MethodInfo MonitorTryEnterTimeSpan =
      typeof(Monitor).GetMethod("TryEnter", new[] { typeof(object), typeof(TimeSpan), typeof(Boolean).MakeByRefType() });

    protected static readonly MethodInfo MonitorExit =
      typeof(Monitor).GetMethod("Exit", new[] { typeof(object) });

    #endregion Static Methods

    #endregion Core Methods
  }
}
