/*
 * Calls instance methods and sets public properties by name through reflection, returning quietly
 * when the member is not found.
 */
using System;
using System.Reflection;

namespace BotManagerDotNetAgent.Utils
{
    public class ReflectionUtils
    {
        /// <summary>
        /// Looks for a public or non-public instance method whose parameters exactly match
        /// paramTypes; null or empty paramTypes select the parameterless overload. If a match
        /// exists it is invoked with args; otherwise the method returns default(T) without invoking
        /// anything. Static methods are not searched, a null obj throws, and exceptions from the
        /// invoked method arrive wrapped in TargetInvocationException.
        /// </summary>
        public static T InvokeMethod<T>(object obj, string methodName, Type[] paramTypes, object[] args)
        {
            var type = obj.GetType();
            MethodInfo methodInfo = null;

            if (paramTypes == null || paramTypes.Length == 0)
            {
                methodInfo = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            }
            else
            {
                methodInfo = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, paramTypes, null);
            }

            return methodInfo != null ? (T)methodInfo.Invoke(obj, args) : default;
        }

        /// <summary>
        /// Uses the same lookup as the generic overload, but discards any return value and does
        /// nothing when no method matches.
        /// </summary>
        public static void InvokeMethod(object obj, string methodName, Type[] paramTypes, object[] args)
        {
            var type = obj.GetType();
            MethodInfo methodInfo = null;

            if (paramTypes == null || paramTypes.Length == 0)
            {
                methodInfo = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            }
            else
            {
                methodInfo = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, paramTypes, null);
            }

            if (methodInfo != null)
            {
                methodInfo.Invoke(obj, args);
            }
        }

        /// <summary>
        /// Only public properties with a setter are written. A missing or read-only property is
        /// ignored, while a value of the wrong type makes SetValue throw.
        /// </summary>
        public static void SetProperty(object obj, string propertyName, object value)
        {
            var type = obj.GetType();
            var propertyInfo = type.GetProperty(propertyName);
            if (propertyInfo != null && propertyInfo.CanWrite)
            {
                propertyInfo.SetValue(obj, value, null);
            }
        }
    }
}
