/*
 * Builds a reducible node that runs a body while holding a Monitor lock on an object, mirroring
 * the C# lock statement. The reduced tree is computed once in the constructor and its value is the
 * body's value.
 */
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Threading;
using System;

namespace FluentStatement
{
 public class LockExpression : Expression
 {
  public LockExpression( Expression @object, Expression body )
  {
   if ( @object == null ) throw new ArgumentNullException( "@object" );

   if ( body == null ) throw new ArgumentNullException( "body" );

   Object2 = @object;

   Body2 = body;

   Expression2 = InternalReduce();
  }

  public Expression Object { get { return Object2; } }

  public Expression Body { get { return Body2; } }

  public override ExpressionType NodeType { get { return ExpressionType.Extension; } }

  public override bool CanReduce { get { return true; } }

  public override Type Type { get { return Body.Type; } }

  public override Expression Reduce()
  {
   return Expression2;
  }

  protected Expression InternalReduce()
  {
   var taken = Variable( typeof( bool ) );

   var exprs = new List<Expression>();

   var @object = Variable( Object.Type );

   exprs.Add( Assign( @object, Object ) );

   // The object is evaluated once into a local, so Enter and Exit always act on the same instance.
   exprs.Add( Call( MonitorEnter, @object, taken ) );

   exprs.Add( Body );

   // taken starts false and is set by Enter inside the try, so the finally calls Exit only if the
   // lock was actually acquired.
   return Block( new []{ @object, taken }, Assign( taken, Constant( false ) ), TryFinally( Block( exprs ), IfThen( taken, Call( MonitorExit, @object ) ) ) );
  }

  protected readonly Expression Object2, Body2, Expression2;

  protected static readonly System.Reflection.MethodInfo MonitorEnter = typeof( Monitor ).GetMethod( "Enter", new []{ typeof( object ), typeof( bool ).MakeByRefType() } ),
                                                         MonitorExit = typeof( Monitor ).GetMethod( "Exit", new []{ typeof( object ) } );
 }
}
