using System.Linq.Expressions;
using System;

using ME = System.Reflection.MethodInfo;

using T = System.Type;

namespace FluentStatement
{
 /// <summary>
 /// Entry points that expand Statement calls in a tree into real expression nodes through a
 /// Visitor.
 /// </summary>
 public static class Helper
 {
  public static Expression Expand( this Expression expression, T visitor = null )
  {
   Visitor v = GetVisitor( visitor );

   // The expression's own type is passed as the expected result type of the expanded tree.
   Expression epxr = v.StartVisit( expression, expression.Type );

   return epxr;
  }

  public static Expression<TDelegate> Expand<TDelegate>( this Expression<TDelegate> expression, T visitor = null )
  {
   if ( ! typeof( Delegate ).IsAssignableFrom( typeof( TDelegate ) ) ) throw new ArgumentException( "TDelegate" );

   // The delegate's Invoke return type is the expected body type, so for example a Func<int> body
   // is expanded toward int.
   T type = typeof( TDelegate ).GetMethod( "Invoke" ).ReturnType;

   Visitor v = GetVisitor( visitor );

   Expression epxr = v.StartVisit( expression.Body, type );

   // The original parameters are reused so that references to them inside the expanded body stay
   // bound.
   Expression<TDelegate> lambda = Expression.Lambda<TDelegate>( epxr, expression.Parameters );

   return lambda;
  }

  private static readonly ME Visit = typeof( Visitor ).GetMethod( "Visit", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static );

  /// <summary>
  /// A null type gives the default Visitor; any other type must derive from Visitor and have a
  /// parameterless constructor, public or not.
  /// </summary>
  private static Visitor GetVisitor( T visitor )
  {
   if ( visitor == null ) return new Visitor();

   if ( ! typeof( Visitor ).IsAssignableFrom( visitor ) ) throw new ArgumentException( "visitor" );

   var ctor = visitor.GetConstructor( System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, T.EmptyTypes, null );

   if ( ctor == null ) throw new ArgumentException( "visitor" );

   var v = (Visitor)ctor.Invoke( new object[] { } );

   return v;
  }
 }
}
