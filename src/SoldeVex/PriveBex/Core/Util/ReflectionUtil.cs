/*
 * Calls a method by name in an assembly loaded from the application's base directory. It takes the
 * first public method with that name and parameter count, and it creates an instance with the
 * parameterless constructor only when that method is not static.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SoldeVex.PriveBex.Core.Util
{
    public class ReflectionUtil
    {
        public static ReflectionUtil Instance { get; } = new ReflectionUtil();

        public object InvokeMethod(string dllName, string fullName, string methodName, int paramCount, ref object[] args, string aksesFrom)
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, dllName));
            Type type = assembly.GetType(fullName, true);
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .First(m => m.Name == methodName && m.GetParameters().Length == paramCount);
            object target = method.IsStatic ? null : Activator.CreateInstance(type);
            try
            {
                // Invoke writes ref and out results back into args, which is why the array is
                // passed by ref.
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the method's own exception instead of the reflection wrapper.
                throw ex.InnerException;
            }
        }
    }
}
