namespace Jalsavo.SeltaVex.Helpers;

using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

/// <summary>
/// The expression operation options.
/// </summary>
public enum ExpressionStringOperations
{
    /// <summary>
    /// The property that is being less than the filter value
    /// </summary>
    LessThan,

    /// <summary>
    /// The property that is being less than or equals the filter value
    /// </summary>
    LessThanOrEqual,

    /// <summary>
    /// The property that is equals to the filter value
    /// </summary>
    Equals,
    
    /// <summary>
    /// The property that is not equals to the filter value
    /// </summary>
    NotEquals,
    
    /// <summary>
    /// The property that is being greater than the filter value
    /// </summary>
    GreaterThan,

    /// <summary>
    /// The property that is being greater than or equals the filter value
    /// </summary>
    GreaterThanOrEqual,    
    
    /// <summary>
    /// The property that is being starts with the filter value
    /// </summary>
    StartsWith,    
    
    /// <summary>
    /// The property that does not start with the filter value
    /// </summary>
    NotStartsWith,   
    
    /// <summary>
    /// The property that is being edns with the filter value
    /// </summary>
    EndsWith,
    
    
    /// <summary>
    /// The property that is not ends with the filter value
    /// </summary>
    NotEndsWith,
    
    /// <summary>
    /// The property that is contains the filter value
    /// </summary>
    Contains,
    
    /// <summary>
    /// The property that is not contains the filter value
    /// </summary>
    NotContains
}

/// <summary>
/// Expressions helper docs
/// </summary>
public static class ExpressionHelper
{
    /// <summary>
    /// Creates an expression for filtering based on a string property.
    /// </summary>
    /// <param name="propertyName">The name of the string property to filter</param>
    /// <param name="operation">The expression operation</param>
    /// <param name="filterValues">The filter values that will be used to create the condition expression</param>
    /// <typeparam name="TEntity">The entity type</typeparam>
    public static Expression CreateOperationExpression<TEntity>(
        string propertyName,
        ExpressionStringOperations operation,
        params object?[] filterValues)
    {
        var parameter = Expression.Parameter(typeof(TEntity), "m");
        // The property is looked up by name at run time, so an unknown name throws
        // ArgumentException before any filter value is checked.
        var memberExpression = Expression.Property(parameter, propertyName);

        Expression? body = null;

        // Get the type of the given member, ex. string, DateTime?, int
        var memberType = memberExpression.Type;

        // Create OR expressions for each filter value
        foreach (var filterValue in filterValues)
        {
            // A null filter value gives a null type, which passes only if the property type is
            // also null, and that never happens, so null values are always rejected.
            var filterValueType = filterValue?.GetType();

            // Matching is by exact type, so an int value for a long property fails even though
            // Convert could widen it.
            if (!IsCompatibleType(memberType, filterValueType))
            {
                throw new InvalidOperationException(
                    $"The filter value type '{filterValueType}' is not compatible with property type '{memberType}'.");
            }

            // The constant is typed as the member type so that Expression.Equal and the other
            // operators see matching operand types on both sides.
            var constantExpression = Expression.Constant(Convert.ChangeType(filterValue, Nullable.GetUnderlyingType(memberType) ?? memberType), memberType);

            Expression condition;

            // Working for string and primitive types
            switch (operation)
            {
                // Generic filters
                case ExpressionStringOperations.LessThan:
                    // The comparison operators throw InvalidOperationException if the member type
                    // defines no such operator, for example string with LessThan.
                    condition = Expression.LessThan(memberExpression, constantExpression);
                    break;
                case ExpressionStringOperations.LessThanOrEqual:
                    condition = Expression.LessThanOrEqual(memberExpression, constantExpression);
                    break;
                case ExpressionStringOperations.Equals:
                    condition = Expression.Equal(memberExpression, constantExpression);
                    break;
                case ExpressionStringOperations.NotEquals:
                    condition = Expression.NotEqual(memberExpression, constantExpression);
                    break;
                case ExpressionStringOperations.GreaterThan:
                    condition = Expression.GreaterThan(memberExpression, constantExpression);
                    break;
                case ExpressionStringOperations.GreaterThanOrEqual:
                    condition = Expression.GreaterThanOrEqual(memberExpression, constantExpression);
                    break;

                // String filters

                case ExpressionStringOperations.StartsWith:
                    // The type check accepts string? as well, although Nullable.GetUnderlyingType
                    // never returns string.
                    CheckType<string>(memberExpression);
                    // memberType is string at this point, so this resolves
                    // string.StartsWith(string), which is culture-sensitive when compiled but may
                    // be translated differently by a query provider.
                    condition = Expression.Call(memberExpression, memberType.GetMethod("StartsWith", [memberType])!,
                        constantExpression);
                    break;
                case ExpressionStringOperations.NotStartsWith:
                    CheckType<string>(memberExpression);
                    // A null property value makes the compiled call throw NullReferenceException,
                    // because no null guard is emitted.
                    condition = Expression.Not(Expression.Call(memberExpression,
                        memberType.GetMethod("StartsWith", [memberType])!,
                        constantExpression));
                    break;
                case ExpressionStringOperations.EndsWith:
                    CheckType<string>(memberExpression);
                    condition = Expression.Call(memberExpression, memberType.GetMethod("EndsWith", [memberType])!,
                        constantExpression);
                    break;
                case ExpressionStringOperations.NotEndsWith:
                    CheckType<string>(memberExpression);
                    condition = Expression.Not(Expression.Call(memberExpression,
                        memberType.GetMethod("EndsWith", [memberType])!,
                        constantExpression));
                    break;
                case ExpressionStringOperations.Contains:
                    CheckType<string>(memberExpression);
                    condition = Expression.Call(memberExpression, memberType.GetMethod("Contains", [memberType])!,
                        constantExpression);
                    break;
                case ExpressionStringOperations.NotContains:
                    CheckType<string>(memberExpression);
                    condition = Expression.Not(Expression.Call(memberExpression,
                        memberType.GetMethod("Contains", [memberType])!,
                        constantExpression));
                    break;
                default:
                    throw new ArgumentException($"Unsupported operation: {operation}", nameof(operation));
            }

            // Combine with OR
            body = body == null
                ? condition
                : Expression.OrElse(body, condition);
        }

        // The result is the body only, not a lambda, so callers must wrap it together with their
        // own parameter. With no filter values it returns null.
        return body!;
    }

    /// <summary>
    /// Check if the given member type is the same as the generic T provided
    /// </summary>
    /// <param name="expression">The member</param>
    /// <typeparam name="T">The member type</typeparam>
    /// <exception cref="ArgumentException">If the member's type is not the same as <see cref="T"/>, it throws an exception</exception>
    private static void CheckType<T>(Expression expression)
    {
        // The nullable check lets a member of type T? pass as well as T.
        if (expression.Type != typeof(T) && Nullable.GetUnderlyingType(expression.Type) != typeof(T))
        {
            throw new ArgumentException($"Expected property type {typeof(T)}, but found {expression.Type}");
        }
    }

    /// <summary>
    /// Determines whether the given filter value type is compatible with the property type.
    /// </summary>
    /// <param name="propertyType">The type of the property being filtered (ex: string, DateTime?, int).</param>
    /// <param name="filterValueType">The type of the filter value provided by the user.</param>
    /// <returns>
    /// <c>true</c> if the filter value can be used for filtering the property; otherwise, <c>false</c>.
    /// </returns>
    private static bool IsCompatibleType(Type propertyType, Type? filterValueType)
    {
        // Direct match (e.g. int == int)
        if (propertyType == filterValueType)
        {
            return true;
        }

        // Check for nullable types (e.g. int? == int)
        if (Nullable.GetUnderlyingType(propertyType) == filterValueType)
        {
            return true;
        }

        // Normal enums (ex: Color)
        if (propertyType.IsEnum && Enum.GetUnderlyingType(propertyType) == filterValueType)
        {
            return true;
        }

        // Nullable enums (ex: Color?)
        if (Nullable.GetUnderlyingType(propertyType)?.IsEnum == true &&
            Enum.GetUnderlyingType(Nullable.GetUnderlyingType(propertyType)!) == filterValueType)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Creates an expression for filtering based on a string property.
    /// </summary>
    /// <param name="propertyName">The name of the string property to filter.</param>
    /// <param name="filterValue">The filter value that will be used to create the condition expression</param>
    /// <param name="operations">The expression filtering operation</param>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    public static Expression<Func<TEntity, bool>> CreateStringOperationExpressionOld<TEntity>(
        string propertyName,
        string filterValue,
        ExpressionStringOperations operations)
    {
        var parameter = Expression.Parameter(typeof(TEntity), "entity");
        var property = Expression.Property(parameter, propertyName);
        // Only a plain string property is allowed here, and a null filterValue compiles into a
        // call that throws at evaluation time.
        if (property.Type != typeof(string))
        {
            throw new ArgumentException($"Property '{propertyName}' is not of type string.");
        }

        var filterExpression = Expression.Constant(filterValue);
        // Only Contains, StartsWith and EndsWith are supported; any other operation throws
        // NotSupportedException.
        var methodInfo = operations switch
        {
            ExpressionStringOperations.Contains => typeof(string).GetMethod("Contains", [typeof(string)]),
            ExpressionStringOperations.StartsWith => typeof(string).GetMethod("StartsWith", [typeof(string)]),
            ExpressionStringOperations.EndsWith => typeof(string).GetMethod("EndsWith", [typeof(string)]),
            _ => throw new NotSupportedException($"The string operation '{operations}' is not supported.")
        };

        var body = Expression.Call(property, methodInfo!, filterExpression);
        return Expression.Lambda<Func<TEntity, bool>>(body, parameter);
    }

    /// <summary>
    /// Creates an expression for filtering based on a string property.
    /// </summary>
    /// <param name="propertyName">The name of the string property to filter.</param>
    /// <param name="filterValue">The filter value that will be used to create the condition expression</param>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    public static Expression<Func<TEntity, bool>> CreateContainsExpression<TEntity>(
        string propertyName,
        string filterValue)
    {
        var parameter = Expression.Parameter(typeof(TEntity), "m");
        var property = Expression.Property(parameter, propertyName);
        if (property.Type != typeof(string))
        {
            throw new ArgumentException($"Property '{propertyName}' is not of type string.");
        }

        var filterExpression = Expression.Constant(filterValue);
        var methodInfo = typeof(string).GetMethod("Contains", [typeof(string)]);
        // string.Contains(string) is ordinal and case-sensitive when the expression is compiled.
        var body = Expression.Call(property, methodInfo!, filterExpression);
        var lambda = Expression.Lambda<Func<TEntity, bool>>(body, parameter);
        return lambda;
    }
}
