/*
 * Static factory methods that construct the custom loop, lock and using expression nodes, passing
 * their arguments unchanged to each constructor. The loop factories default both labels to null,
 * leaving each node to create its own.
 */
using System.Linq.Expressions;

namespace FluentStatement
{
 public static class ExpressionEx
 {
  public static WhileExpression While( Expression condition, Expression body, LabelTarget @break = null, LabelTarget @continue = null ) { return new WhileExpression( condition, body, @break, @continue ); }

  /// <summary>
  /// Body comes before condition here and in DoUntil, matching the post-test order of those loops.
  /// </summary>
  public static DoWhileExpression DoWhile( Expression body, Expression condition, LabelTarget @break = null, LabelTarget @continue = null ) { return new DoWhileExpression( body, condition, @break, @continue ); }

  public static DoUntilExpression DoUntil( Expression body, Expression condition, LabelTarget @break = null, LabelTarget @continue = null ) { return new DoUntilExpression( body, condition, @break, @continue ); }

  public static ForExpression For( Expression increment, Expression condition, Expression body, LabelTarget @break = null, LabelTarget @continue = null ) { return new ForExpression( increment, condition, body, @break, @continue ); }

  /// <summary>
  /// The body is a LambdaExpression rather than a plain expression.
  /// </summary>
  public static ForEachExpression ForEach( Expression enumerable, LambdaExpression body, LabelTarget @break = null, LabelTarget @continue = null ) { return new ForEachExpression( enumerable, body, @break, @continue ); }

  public static LockExpression Lock( Expression @object, Expression body ) { return new LockExpression( @object, body ); }

  public static TryLockExpression TryLock( Expression @object, Expression timeout, LambdaExpression body ) { return new TryLockExpression( @object, timeout, body ); }

  public static UsingExpression Using( Expression @object, Expression body ) { return new UsingExpression( @object, body ); }
 }
}
