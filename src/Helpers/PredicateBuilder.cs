/*
 * Combines LINQ expression predicates with AND or OR and keeps the result an expression tree
 * rather than a compiled delegate. True and False give neutral seeds: an And chain started from
 * True, or an Or chain started from False, is decided only by the predicates added to it.
 */
using System.Linq.Expressions;

namespace BrameRix.Helpers;

public static class PredicateBuilder
{
    //
    // Returns a predicate that is always true.
    //
    // Usage: Expression<Func<Customer, bool>> all = PredicateBuilder.True<Customer>();
    //
    public static Expression<Func<T, bool>> True<T>() {
        return f => true;
    }

    //
    // Returns a predicate that is always false.
    //
    // Usage: Expression<Func<Customer, bool>> none = PredicateBuilder.False<Customer>();
    //
    public static Expression<Func<T, bool>> False<T>() {
        return f => false;
    }

    //
    // Returns a predicate that represents a logical OR with another predicate.
    //
    // Usage: Expression<Func<Customer, bool>> over60 = c => c.Age >= 60;
    //        Expression<Func<Customer, bool>> under10 = c => c.Age <= 10;
    //        Expression<Func<Customer, bool>> unusual = over60.Or(under10);
    //
    public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> expr1, 
                                                  Expression<Func<T, bool>> expr2) {
        // expr2 has its own parameter, so it is invoked with expr1's parameter, and the combined
        // lambda takes expr1's single parameter.
        var invokedExpr = Expression.Invoke(expr2, expr1.Parameters.Cast<Expression>());
        // OrElse short-circuits, so expr2 is evaluated only when expr1 is false.
        return Expression.Lambda<Func<T, bool>>
              (Expression.OrElse(expr1.Body, invokedExpr), expr1.Parameters);
    }

    //
    // Returns a predicate that represents a logical AND with another predicate.
    //
    // Usage: Expression<Func<Customer, bool>> dentist = c => c.Title == "Doctor";
    //        Expression<Func<Customer, bool>> tall = c => c.Height >= 200;
    //        Expression<Func<Customer, bool>> isTallDentist = dentist.And(tall);
    //
    public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> expr1,
                                                   Expression<Func<T, bool>> expr2) {
        var invokedExpr = Expression.Invoke(expr2, expr1.Parameters.Cast<Expression>());
        // AndAlso evaluates expr2 only when expr1 is true.
        return Expression.Lambda<Func<T, bool>>
              (Expression.AndAlso(expr1.Body, invokedExpr), expr1.Parameters);
    }
}
