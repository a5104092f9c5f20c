using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Threading;
using System;
using System.ComponentModel;

namespace FluentStatement
{
 /// <summary>
 /// Marker vocabulary for writing statements inside lambda expressions. Every member throws
 /// NotSupportedException when called; the calls exist only to be recognised in an expression tree
 /// and expanded by a visitor before compilation.
 /// </summary>
 public class Statement
 {
  /// <summary>
  /// A protected constructor that throws keeps instances from being created; the type is used only
  /// within expression trees.
  /// </summary>
  protected Statement() { throw new NotSupportedException(); }

  /// <summary>
  /// 开始语句链。
  /// </summary>
  /// <param name="block"></param>
  /// <returns></returns>
  public static Statement Start(Func<Statement, Statement> block) { throw new NotSupportedException(); }

  /// <summary>
  /// 开始语句链，并返回类型为T的值。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="block"></param>
  /// <returns></returns>
  public static T Start<T>(Func<Statement, Statement> block) { throw new NotSupportedException(); }

  /// <summary>
  /// 空操作。
  /// </summary>
  /// <returns></returns>
  public Statement Empty() { throw new NotSupportedException(); }

  /// <summary>
  /// 执行操作。
  /// </summary>
  /// <param name="block"></param>
  /// <returns></returns>
  public Statement Do(Action block) { throw new NotSupportedException(); }

  /// <summary>
  /// 返回语句。
  /// 在返回语句没有返回值时，必须使用该方法。
  /// </summary>
  /// <returns></returns>
  public Statement Return() { throw new NotSupportedException(); }

  /// <summary>
  /// 返回语句。
  /// 在返回语句返回null值时，也必须使用该方法。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="value"></param>
  /// <returns></returns>
  public Statement Return<T>(T value) { throw new NotSupportedException(); }

  /// <summary>
  /// 内联调用Lambda表达式。
  /// </summary>
  /// <param name="lambda"></param>
  /// <param name="args"></param>
  /// <returns></returns>
  public Statement Invoke(LambdaExpression lambda, params object[] args) { throw new NotSupportedException(); }

  /// <summary>
  /// 内联调用Lambda表达式，并获取其值。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="lambda"></param>
  /// <param name="args"></param>
  /// <returns></returns>
  public T Invoke<T>(LambdaExpression lambda, params object[] args) { throw new NotSupportedException(); }

  /// <summary>
  /// 执行一组操作。
  /// </summary>
  /// <param name="block"></param>
  /// <returns></returns>
  public Statement Block(Statement block) { throw new NotSupportedException(); }

  /// <summary>
  /// 执行一组操作。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="locals"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Statement Block<T>(T locals, Func<T, Statement> block) { throw new NotSupportedException(); }

  /// <summary>
  /// 赋值。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="variable"></param>
  /// <param name="value"></param>
  /// <returns></returns>
  public Statement Assign<T>(T variable, T value) { throw new NotSupportedException(); }

  /// <summary>
  /// 变量预自增。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="variable"></param>
  /// <returns></returns>
  public Statement PreIncrement<T>(T variable) { throw new NotSupportedException(); }

  /// <summary>
  /// 变量预自减。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="variable"></param>
  /// <returns></returns>
  public Statement PreDecrement<T>(T variable) { throw new NotSupportedException(); }

  /// <summary>
  /// 变量后自增。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="variable"></param>
  /// <returns></returns>
  public Statement PostIncrement<T>(T variable) { throw new NotSupportedException(); }

  /// <summary>
  /// 变量后自减。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="variable"></param>
  /// <returns></returns>
  public Statement PostDecrement<T>(T variable) { throw new NotSupportedException(); }

  /// <summary>
  /// 变量和值相加，并赋值给变量。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="variable"></param>
  /// <param name="value"></param>
  /// <returns></returns>
  public Statement Increase<T>(T variable, T value) { throw new NotSupportedException(); }

  /// <summary>
  /// 变量和值相减，并赋值给变量。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="variable"></param>
  /// <param name="value"></param>
  /// <returns></returns>
  public Statement Decrease<T>(T variable, T value) { throw new NotSupportedException(); }

  /// <summary>
  /// 获取一组操作的值。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="block"></param>
  /// <returns></returns>
  public T Value<T>(Statement block) { throw new NotSupportedException(); }

  /// <summary>
  /// 获取类型的默认值。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <returns></returns>
  public T DefaultValue<T>() { throw new NotSupportedException(); }

  /// <summary>
  /// 定义标签。
  /// </summary>
  /// <param name="name"></param>
  /// <returns></returns>
  public Statement Label(string name) { throw new NotSupportedException(); }

  /// <summary>
  /// 跳至标签。
  /// </summary>
  /// <param name="name"></param>
  /// <returns></returns>
  public Statement Goto(string name) { throw new NotSupportedException(); }

  /// <summary>
  /// 当条件满足时执行循环。
  /// </summary>
  /// <param name="condition"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Statement While(bool condition, Statement block) { throw new NotSupportedException(); }

  /// <summary>
  /// 当条件满足时执行循环。
  /// </summary>
  /// <param name="condition"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Statement DoWhile(Statement block, bool condition) { throw new NotSupportedException(); }

  /// <summary>
  /// 当条件不满足时执行循环。
  /// </summary>
  /// <param name="condition"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Statement DoUntil(Statement block, bool condition) { throw new NotSupportedException(); }

  /// <summary>
  /// 使用循环依次迭代集合。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="locals"></param>
  /// <param name="condition"></param>
  /// <param name="adder"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Statement For<T>(T locals, Func<T, bool> condition, Func<T, Statement> adder, Func<T, Statement> block) { throw new NotSupportedException(); }

  /// <summary>
  /// 遍历集合一次。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="enumerable"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Statement ForEach<T>(IEnumerable<T> enumerable, Func<T, Statement> block) { throw new NotSupportedException(); }

  /// <summary>
  /// 遍历集合一次。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="enumerable"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Statement ForEach<T, U>(T enumerable, Func<U, Statement> block) { throw new NotSupportedException(); }

  /// <summary>
  /// 终止退出循环。
  /// </summary>
  /// <returns></returns>
  public Statement Break() { throw new NotSupportedException(); }

  /// <summary>
  /// 跳至下一次循环。
  /// </summary>
  /// <returns></returns>
  public Statement Continue() { throw new NotSupportedException(); }

  /// <summary>
  /// 条语件。
  /// </summary>
  /// <param name="condition"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Statement If(bool condition, Statement block) { throw new NotSupportedException(); }

  /// <summary>
  /// 条语件。
  /// </summary>
  /// <param name="condition"></param>
  /// <param name="block"></param>
  /// <param name="elseBlock"></param>
  /// <returns></returns>
  public Statement If(bool condition, Statement block, Statement elseBlock) { throw new NotSupportedException(); }

  /// <summary>
  /// 生成条语件测试和块。
  /// </summary>
  /// <param name="condition"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Tuple<bool, Statement> MakeIf(bool condition, Statement block) { throw new NotSupportedException(); }

  /// <summary>
  /// 多条语件。
  /// </summary>
  /// <param name="elseBlock"></param>
  /// <param name="ifs"></param>
  /// <returns></returns>
  public Statement If(Statement elseBlock, params Tuple<bool, Statement>[] ifs) { throw new NotSupportedException(); }

  /// <summary>
  /// 生成分支条件和块。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="condition"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Tuple<T[], Statement> MakeCase<T>(T condition, Statement block) { throw new NotSupportedException(); }

  /// <summary>
  /// 生成分支条件和块。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="conditions"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Tuple<T[], Statement> MakeCase<T>(T[] conditions, Statement block) { throw new NotSupportedException(); }

  /// <summary>
  /// 选择类型为T的值。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="value"></param>
  /// <param name="cases"></param>
  /// <returns></returns>
  public Statement Switch<T>(T value, params Tuple<T[], Statement>[] cases) { throw new NotSupportedException(); }

  /// <summary>
  /// 选择类型为T的值。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="value"></param>
  /// <param name="default"></param>
  /// <param name="cases"></param>
  /// <returns></returns>
  public Statement Switch<T>(T value, Statement @default, params Tuple<T[], Statement>[] cases) { throw new NotSupportedException(); }

  /// <summary>
  /// 锁语句。
  /// </summary>
  /// <param name="obj"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Statement Lock(object obj, Statement block) { throw new NotSupportedException(); }

  /// <summary>
  /// 锁语句。
  /// </summary>
  /// <param name="obj"></param>
  /// <param name="millisecondsTimeout"></param>
  /// <param name="lockTacken"></param>
  /// <returns></returns>
  public Statement TryLock( object obj, int millisecondsTimeout, Func<bool, Statement> lockTacken ) { throw new NotSupportedException(); }

  /// <summary>
  /// 锁语句。
  /// </summary>
  /// <param name="obj"></param>
  /// <param name="timeout"></param>
  /// <param name="lockTacken"></param>
  /// <returns></returns>
  public Statement TryLock( object obj, TimeSpan timeout, Func<bool, Statement> lockTacken ) { throw new NotSupportedException(); }

  /// <summary>
  /// 资源语句。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="obj"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Statement Using<T>(T obj, Func<T, Statement> block) where T : IDisposable { throw new NotSupportedException(); }

  /// <summary>
  /// 异常语句。
  /// </summary>
  /// <param name="ex"></param>
  /// <returns></returns>
  public Statement Throw(Exception ex) { throw new NotSupportedException(); }

  /// <summary>
  /// 异常语句。
  /// </summary>
  /// <returns></returns>
  public Statement Rethrow() { throw new NotSupportedException(); }

  /// <summary>
  /// 生成Catch语句块。
  /// </summary>
  /// <param name="type"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Tuple< Type, Func<Exception, Statement> > MakeCatch(Type type, Func<object, Statement> block) { throw new NotSupportedException(); }

  /// <summary>
  /// 生成Catch语句块。
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="type"></param>
  /// <param name="block"></param>
  /// <returns></returns>
  public Tuple< Type, Func<Exception, Statement> > MakeCatch<T>(Type type, Func<T, Statement> block) where T : Exception { throw new NotSupportedException(); }

  /// <summary>
  /// 异常语句。
  /// </summary>
  /// <param name="block"></param>
  /// <param name="catchBlocks"></param>
  /// <returns></returns>
  public Statement TryCatch(Statement block, params Tuple< Type, Func<Exception, Statement> >[] catchBlocks) { throw new NotSupportedException(); }

  /// <summary>
  /// 异常语件。
  /// </summary>
  /// <param name="block"></param>
  /// <param name="finallyBlock"></param>
  /// <returns></returns>
  public Statement TryFinally(Statement block, Statement finallyBlock) { throw new NotSupportedException(); }

  /// <summary>
  /// 异常语件。
  /// </summary>
  /// <param name="block"></param>
  /// <param name="finallyBlock"></param>
  /// <param name="catchBlocks"></param>
  /// <returns></returns>
  public Statement TryCatchFinally(Statement block, Statement finallyBlock, params Tuple< Type, Func<Exception, Statement> >[] catchBlocks) { throw new NotSupportedException(); }

  /// <summary>
  /// 以指定的方法，确定指定的 System.Object 是否等于当前的 System.Object。
  /// </summary>
  /// <param name="obj">要与当前 System.Object 进行比较的 System.Object。</param>
  /// <returns> 如果指定的 System.Object 等于当前的 System.Object，则为 true；否则为 false。</returns>
  [EditorBrowsable( EditorBrowsableState.Never )]
  public override bool Equals( object obj )
  {
   // The three overrides below are hidden from the editor so they do not show up among the
   // statement members; they keep the base behaviour.
   return base.Equals( obj );
  }

  /// <summary>
  /// 用作特定类型的哈希函数。
  /// </summary>
  /// <returns> 当前 System.Object 的哈希代码(System.Int32)。</returns>
  [EditorBrowsable( EditorBrowsableState.Never )]
  public override int GetHashCode()
  {
   return base.GetHashCode();
  }

  /// <summary>
  /// 返回当前的 System.String。
  /// </summary>
  /// <returns> 一个 System.String，它表示当前的 System.Object。</returns>
  [EditorBrowsable( EditorBrowsableState.Never )]
  public override string ToString()
  {
   return base.ToString();
  }
 }
}
