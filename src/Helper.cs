/*
 * Extension methods that rewrite an expression tree through a Visitor, either the default one or a
 * caller-given subtype built by reflection.
 */
using System.Linq.Expressions;
using System;

namespace FluentStatement
{
 public static class Helper
 {
  public static Expression Expand( this Expression expression, Type visitor = null )
  {
   Visitor v = GetVisitor( visitor );

   return v.StartVisit( expression, expression.Type );
  }

  public static Expression<TDelegate> Expand<TDelegate>( this Expression<TDelegate> expression, Type visitor = null )
  {
   if ( ! typeof( Delegate ).IsAssignableFrom( typeof( TDelegate ) ) ) throw new ArgumentException( "TDelegate" );

   // The delegate's Invoke return type becomes the target type handed to StartVisit, and the
   // parameters are reused when the lambda is rebuilt.
   Type type = typeof( TDelegate ).GetMethod( "Invoke" ).ReturnType;

   Visitor v = GetVisitor( visitor );

   Expression expr = v.StartVisit( expression.Body, type );

   return Expression.Lambda<TDelegate>( expr, expression.Parameters );
  }

  private static Visitor GetVisitor( Type visitor )
  {
   if ( visitor == null ) return new Visitor();

   if ( ! typeof( Visitor ).IsAssignableFrom( visitor ) ) throw new ArgumentException( "visitor" );

   // The subtype needs a parameterless instance constructor, public or not; otherwise an
   // ArgumentException is thrown.
   var ctor = visitor.GetConstructor( System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null );

   if ( ctor == null ) throw new ArgumentException( "visitor" );

   return (Visitor)ctor.Invoke( new object[] { } );
  }
 }
}
