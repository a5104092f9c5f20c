/*
 * Builds a reducible expression-tree node for a post-test loop that runs its body once and keeps
 * repeating while a boolean condition stays true. All validation, label defaulting and reduction
 * happen in the constructor, so an invalid argument fails at construction and Reduce returns the
 * prebuilt tree.
 */
using System.Linq.Expressions;
using System;

namespace FluentStatement
{
 public class DoWhileExpression : Expression
 {
  public DoWhileExpression( Expression body, Expression condition, LabelTarget @break, LabelTarget @continue )
  {
   if ( body == null ) throw new ArgumentNullException( "body" );

   if ( condition == null ) throw new ArgumentNullException( "condition" );

   // A condition that is not bool must be a void DefaultExpression, which yields an endless loop
   // with no generated test.
   if ( condition.Type != typeof( bool ) ) if ( condition.Type != typeof( void ) || ! ( condition is DefaultExpression ) ) throw new ArgumentException( "condition" );

   if ( @break != null ) if ( ! Utilities.TypeEx.IsSimplyAssignableFrom( @break.Type, body.Type ) ) throw new ArgumentException( "@break" );

   Body2 = body;

   Condition2 = condition;

   BreakLabel2 = @break ?? Label( body.Type );

   ContinueLabel2 = @continue ?? Label();

   Expression2 = InternalReduce();
  }

  public Expression Body { get { return Body2; } }

  public Expression Condition { get { return Condition2; } }

  public LabelTarget BreakLabel { get { return BreakLabel2; } }

  public LabelTarget ContinueLabel { get { return ContinueLabel2; } }

  public override ExpressionType NodeType { get { return ExpressionType.Extension; } }

  public override bool CanReduce { get { return true; } }

  public override Type Type { get { return BreakLabel.Type; } }

  public override Expression Reduce()
  {
   return Expression2;
  }

  protected Expression InternalReduce()
  {
   var blocks = new System.Collections.Generic.List<Expression>();

   ParameterExpression variable = null;

   // The variable holds each body result so that the break can return the latest one as the loop's
   // value.
   if ( Condition.Type == typeof( bool ) && Type != typeof( void ) ) variable = Variable( Type );

   if ( variable != null ) blocks.Add( Assign( variable, Body ) );

   else blocks.Add( Body );

   Expression expr;

   LabelTarget continueLabel = null;

   if ( Condition.Type == typeof( bool ) )
   {
    blocks.Add( Label( ContinueLabel ) );

    // The test is negated, so the loop exits when the condition is false; e.g. with i starting at
    // 0, a body that adds 1 and condition i < 2, the body runs twice.
    blocks.Add( IfThen( Not( Condition ), Break( BreakLabel, variable ) ) );
   }
   else continueLabel = ContinueLabel;

   if ( variable != null ) expr = Loop( Block( new [] { variable }, blocks ), BreakLabel, continueLabel );

   else expr = Loop( Block( blocks ), BreakLabel, continueLabel );

   return expr;
  }

  protected readonly Expression Body2, Condition2, Expression2;

  protected readonly LabelTarget BreakLabel2, ContinueLabel2;
 }
}
