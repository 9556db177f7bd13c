namespace braratro.Keyboard.Helpers
{
    using System;
    using System.Linq.Dynamic.Core;
    using System.Linq.Expressions;

    /// <summary>
    /// Разбор лямбда-выражений из строки (через System.Linq.Dynamic.Core).
    /// </summary>
    internal static class DynamicExpression
    {
        /// <summary>
        /// Разбирает выражение с одним параметром <c>value</c>.
        /// </summary>
        public static LambdaExpression ParseLambda(Type itType, Type resultType, string expression)
        {
            return ParseLambda(new[] { Expression.Parameter(itType, "value") }, resultType, expression);
        }

        /// <summary>
        /// Разбирает выражение с заданными параметрами.
        /// </summary>
        public static LambdaExpression ParseLambda(ParameterExpression[] parameters, Type resultType, string expression)
        {
            return DynamicExpressionParser.ParseLambda(parameters, resultType, expression);
        }
    }
}
