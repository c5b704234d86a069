/*
 * Debugger break helpers for DEBUG builds, plus a formatter that prints a method-call expression
 * as readable text.
 */
namespace BelnoFen.GameEngine.Common.Helpers
{
    using System;
    using System.Diagnostics;
    using System.Linq.Expressions;
    using System.Text;

    public class DebugHelper
    {
        #region Public Methods and Operators

        /// <summary>
        /// Conditional removes calls to this method from callers compiled without DEBUG. If no
        /// debugger is attached, it first asks to launch one, then breaks.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        public static void Break()
        {
            if (!Debugger.IsAttached)
            {
                Debugger.Launch();
            }

            Debugger.Break();
        }

        [Conditional("DEBUG")]
        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        public static void BreakIfAttached()
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        /// <summary>
        /// The lambda body must be a method call; any other body makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public static string GetMethodCallDescription(Expression<Action> expression)
        {
            return GetMethodCallDescription((MethodCallExpression)expression.Body);
        }

        public static string GetMethodCallDescription<T>(Expression<Func<T>> expression)
        {
            return GetMethodCallDescription((MethodCallExpression)expression.Body);
        }
        #endregion
        #region Methods

        /// <summary>
        /// Prints the declaring type name, the method name and each argument expression's ToString,
        /// comma separated; the target of an instance call is not printed. For () =&gt; Math.Max(1,
        /// 2) this gives "Math.Max(1, 2)".
        /// </summary>
        private static string GetMethodCallDescription(MethodCallExpression mce)
        {
            var method = mce.Method;

            var sb = new StringBuilder(255);
            sb.Append(method.DeclaringType.Name);
            sb.Append(".");
            sb.Append(method.Name);
            sb.Append("(");

            var first = true;
            foreach (var arg in mce.Arguments)
            {
                if (!first)
                {
                    sb.Append(", ");
                }
                else
                {
                    first = false;
                }

                sb.Append(arg.ToString());
            }

            sb.Append(")");

            return sb.ToString();
        }

        #endregion
    }
}
