/*
 * Lets a WPF binding carry a C# expression as text in its converter parameter. The text is parsed
 * into a lambda through Helpers.DynamicExpression and compiled once. The compiled delegate is kept
 * in a static cache keyed by the expression text and the runtime types of its arguments. Convert
 * uses the text before the first ';' and ConvertBack the text after it, while a parameter that is
 * already a delegate or a lambda expression is run directly. The public array overload names its
 * arguments x0, x1 and so on by position and shares the same cache.
 */
namespace braratro.Keyboard.Converters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows;
    using System.Windows.Data;
    using Helpers;

    /// <summary>
    /// Универсальный конвертер, который принимает в качестве параметра
    /// и выполняет код на языке C#.
    /// </summary>
    /// <example>
    /// Пример, конвертирующий диапазон чисел [0, 100] в диапазон [360, 0] для использования
    /// в качестве углов секторной диаграммы, начерченной по часовой стрелке:
    /// <code>
    /// Angle="{Binding ElementName=Содержание,Path=SelectedIndex,
    ///     Converter={StaticResource converter},
    ///     ConverterParameter=value &lt; 0 ? 0 : (360 * value / 100) % 360}"
    /// </code>
    /// </example>
    internal sealed class LambdaConverter : IValueConverter
    {
        /// <summary>
        /// Splits the parameter into a forward and a backward expression, so neither may itself
        /// contain ';'. For "A;B", Convert runs A and ConvertBack runs B, and anything after a
        /// second ';' is ignored.
        /// </summary>
        private const char ExpressionsSeparator = ';';

        /// <summary>
        /// Словарь уже скомпилированных лямбда-выражений.
        /// </summary>
        private static readonly Dictionary<Key, Delegate> Converters = new Dictionary<Key, Delegate>();

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A ready delegate is called with the bound value as its single argument, bypassing
            // parsing and the cache.
            if (parameter is Delegate)
            {
                return ((Delegate)parameter).DynamicInvoke(value);
            }
            // A lambda expression is compiled again on every conversion, and the compiled delegate
            // is not cached.
            if (parameter is LambdaExpression)
            {
                Delegate delegateExp = ((LambdaExpression)parameter).Compile();
                return delegateExp.DynamicInvoke(value);
            }

            // Only the part before the first separator is used, so a string with no separator is
            // the forward expression as a whole.
            var expressions = parameter.ToString().Split(ExpressionsSeparator);
            return Invoke(expressions[0], value);
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var expressions = parameter.ToString().Split(ExpressionsSeparator);
            // A one-way parameter has no second part, so converting back throws instead of
            // guessing an inverse.
            if (expressions.Length < 2)
            {
                throw new NotSupportedException();
            }

            return Invoke(expressions[1], value);
        }

        private static object Invoke(string exprString, object value)
        {
            // An unset binding source is passed through unchanged instead of being fed to the
            // expression.
            if (Equals(value, DependencyProperty.UnsetValue))
            {
                return DependencyProperty.UnsetValue;
            }

            // The key holds the runtime type, so the lambda is compiled for the concrete type. The
            // int 5 and the double 5.0 with the same text produce two cached delegates, and null
            // is keyed as object.
            var key = GetKey(exprString, value);
            Delegate del;
            if (Converters.TryGetValue(key, out del))
            {
                return del.DynamicInvoke(value);
            }

            // On a cache miss the text is parsed with the argument's runtime type as the parameter
            // type and object as the return type, so value-type results come back boxed.
            var exp = Helpers.DynamicExpression.ParseLambda(GetType(value), typeof(object), exprString);
            del = exp.Compile();
            Converters[key] = del;
            return del.DynamicInvoke(value);
        }

        /// <summary>
        /// Выполняет выражение на языке C#.
        /// </summary>
        /// <param name="exprString">Строка с выражением.</param>
        /// <param name="values">Значения, используемые выражением.</param>
        /// <returns>Результат выполнения выражения или <see cref="DependencyProperty.UnsetValue"/>,
        /// если какой-либо из аргументов равен <see cref="DependencyProperty.UnsetValue"/>.</returns>
        public static object Invoke(string exprString, object[] values)
        {
            // A single unset value anywhere in the array makes the whole result unset.
            if (values.Contains(DependencyProperty.UnsetValue))
            {
                return DependencyProperty.UnsetValue;
            }

            var key = GetKey(exprString, values);
            Delegate del;
            if (Converters.TryGetValue(key, out del))
            {
                // The array is passed as the argument list, so element i binds to parameter i. The
                // count always matches the cached delegate because the key is built from this same
                // array.
                return del.DynamicInvoke(values);
            }

            // Parameters are named by position: three values give x0, x1 and x2, each typed by its
            // value's runtime type, or object for null.
            var parameters = values.Select((v, i) => System.Linq.Expressions.Expression.Parameter(GetType(v), GetName(i))).ToArray();
            var exp = Helpers.DynamicExpression.ParseLambda(parameters, typeof(object), exprString);
            del = exp.Compile();
            Converters[key] = del;
            return del.DynamicInvoke(values);
        }

        private static Type GetType(object o)
        {
            // Null has no runtime type, so object is used both for the parameter type and in the
            // cache key.
            return o != null ? o.GetType() : typeof(object);
        }

        private static string GetName(int i)
        {
            return "x" + i;
        }

        private static Key GetKey(string exprString, params object[] values)
        {
            // The single-value Invoke reaches this through params, so its key holds a one-element
            // type array.
            return new Key(exprString, Enumerable.ToArray(Enumerable.Select(values, new Func<object, Type>(GetType))));
        }

        /// <summary>
        /// Pair (expression string and parameter types).
        /// </summary>
        private struct Key : IEquatable<Key>
        {
            /// <summary>
            /// Выражение.
            /// </summary>
            private readonly string expression;

            /// <summary>
            /// Типы параметров выражения.
            /// </summary>
            private readonly Type[] parameterTypes;

            /// <summary>
            /// Созается объект <see cref="Key"/> .
            /// </summary>
            /// <param name="expression">Выражение.</param>
            /// <param name="parameterTypes">Типы параметров выражения.</param>
            public Key(string expression, Type[] parameterTypes)
            {
                this.expression = expression;
                this.parameterTypes = parameterTypes;
            }

            /// <inheritdoc />
            public override bool Equals(object obj)
            {
                if (!(obj is Key))
                {
                    return false;
                }

                return Equals((Key)obj);
            }

            /// <inheritdoc />
            public bool Equals(Key other)
            {
                // Expression text is compared by string value and the types element by element, so
                // keys built separately for the same text and argument types are equal.
                return Equals(other.expression, expression) && EqualParameters(other.parameterTypes, parameterTypes);
            }

            /// <summary>
            /// Проверяет, что параметры идентичны.
            /// </summary>
            /// <param name="otherParameterTypes">Параметры одного объекта.</param>
            /// <param name="types">Параметры другого объекта.</param>
            /// <returns><b>true</b>, если параметры равны, иначе - false.</returns>
            private static bool EqualParameters(Type[] otherParameterTypes, Type[] types)
            {
                // The same array instance, or two nulls, counts as equal without looking at
                // elements.
                if (ReferenceEquals(otherParameterTypes, types))
                {
                    return true;
                }

                // Different argument counts never match, even with the same text.
                if (otherParameterTypes.Length != types.Length)
                {
                    return false;
                }

                for (var i = 0; i < otherParameterTypes.Length; i++)
                {
                    // Types must match exactly, so a derived type gives a different key.
                    if (types[i] != otherParameterTypes[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <inheritdoc />
            public override int GetHashCode()
            {
                unchecked
                {
                    // Multiplication binds before XOR, so this is (textHash * 397) ^ typesHash.
                    // The unchecked block lets the product wrap instead of throwing in a checked
                    // build.
                    return (expression != null ? expression.GetHashCode() : 0) * 397 ^ (parameterTypes != null ? GetParameterTypesHashCode() : 0);
                }
            }

            private int GetParameterTypesHashCode()
            {
                unchecked
                {
                    var result = 0;
                    for (var i = 0; i < parameterTypes.Length; i++)
                    {
                        // Each type is mixed in before the multiply, so the order of the types
                        // changes the hash. For type hashes a and b the result is ((a * 397) ^ b)
                        // * 397.
                        result ^= parameterTypes[i].GetHashCode();
                        result *= 397;
                    }

                    return result;
                }
            }
        }
    }
}
