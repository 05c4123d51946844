using System;
using System.Linq.Expressions;

namespace Core.Extensions;

/// <summary>
///  Produces the string name of a field or property
/// </summary>
public static class NameOf<T>
{
    /// <summary>
    /// The lambda body must be a plain member access: x =&gt; x.Name gives "Name". Any other body
    /// throws.
    /// </summary>
    public static string Property<TProp>(Expression<Func<T, TProp>> expression)
    {
        if (!(expression.Body is MemberExpression body))
        {
            throw new System.ArgumentException("'expression' should be a member expression");
        }

        return body.Member.Name;
    }   
}
