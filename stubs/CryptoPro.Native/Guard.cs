// Stand-in for the outside library CryptoPro.Native (not available here): only the members the sources call.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CryptoPro.Native
{
    /// <summary>
    /// Checks of arguments and of expressions. An argument check throws an ArgumentException (or a
    /// subclass) naming the argument; an expression check states something about the object's own
    /// state and throws an InvalidOperationException quoting the expression.
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// The argument must equal the expected value (EqualityComparer&lt;T&gt;.Default).
        /// </summary>
        public static void AreEqual<T>(T expected, T actual, string name)
        {
            if (!EqualityComparer<T>.Default.Equals(expected, actual))
            {
                throw new ArgumentOutOfRangeException(name, actual, Format("Значение должно быть равно {0}.", expected));
            }
        }

        /// <summary>
        /// The argument must equal one of the allowed values.
        /// </summary>
        public static void AreEqualAny<T>(string name, T value, params T[] allowedValues)
        {
            if (allowedValues != null)
            {
                foreach (T allowed in allowedValues)
                {
                    if (EqualityComparer<T>.Default.Equals(allowed, value))
                    {
                        return;
                    }
                }
            }

            string list = allowedValues == null ? string.Empty : string.Join(", ", allowedValues);
            throw new ArgumentOutOfRangeException(name, value, Format("Значение должно быть одним из: {0}.", list));
        }

        /// <summary>
        /// The argument must not be less than the minimum.
        /// </summary>
        public static void AreGreaterOrEqualThan<T>(T minimum, T value, string name) where T : IComparable<T>
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }

            if (value.CompareTo(minimum) < 0)
            {
                throw new ArgumentOutOfRangeException(name, value, Format("Значение должно быть не меньше {0}.", minimum));
            }
        }

        /// <summary>
        /// The argument must differ from the given value.
        /// </summary>
        public static void AreNotEqual<T>(T notExpected, T actual, string name)
        {
            if (EqualityComparer<T>.Default.Equals(notExpected, actual))
            {
                throw new ArgumentOutOfRangeException(name, actual, Format("Значение не должно быть равно {0}.", notExpected));
            }
        }

        public static void IsExpressionNotNull(object value, string expression)
        {
            if (value == null)
            {
                throw new InvalidOperationException(Format("Выражение {0} равно null.", expression));
            }
        }

        public static void IsExpressionNotNullOrEmpty(Array value, string expression)
        {
            if (value == null || value.Length == 0)
            {
                throw new InvalidOperationException(Format("Выражение {0} равно null или пусто.", expression));
            }
        }

        public static void IsExpressionNotNullOrEmpty(string value, string expression)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new InvalidOperationException(Format("Выражение {0} равно null или пусто.", expression));
            }
        }

        public static void IsExpressionNull(object value, string expression)
        {
            if (value != null)
            {
                throw new InvalidOperationException(Format("Выражение {0} должно быть равно null.", expression));
            }
        }

        public static void IsExpressionTrue(bool condition, string expression)
        {
            if (!condition)
            {
                throw new InvalidOperationException(Format("Не выполнено условие {0}.", expression));
            }
        }

        public static void IsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void IsNotNullOrEmpty(Array value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }

            if (value.Length == 0)
            {
                throw new ArgumentException("Массив не может быть пустым.", name);
            }
        }

        public static void IsNotNullOrEmpty(string value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }

            if (value.Length == 0)
            {
                throw new ArgumentException("Строка не может быть пустой.", name);
            }
        }

        private static string Format(string format, object arg)
        {
            return string.Format(CultureInfo.CurrentCulture, format, arg);
        }
    }
}
