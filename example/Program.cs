/*
 * Reads calls from standard input one line at a time until input ends, finds the named public type
 * in the two library assemblies, and runs the public method whose name and argument count match,
 * with each JSON argument converted to its parameter's type. Static methods run without an object;
 * for instance methods one object per type is created on first use and kept, so state carries over
 * between lines. Each line prints one answer: the result as text, "ok" for void, "null", or the
 * exception's type and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Bridetia.Ralvovik.Example
{
    /// <summary>
    /// Plays the library's caller: each line of standard input is a JSON array
    /// ["Full.Type.Name", "Method", arg, ...]; the answer of the call is printed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Searched in order; the first assembly that knows the full type name wins.
        /// </summary>
        private static readonly Assembly[] Libraries =
        {
            typeof(DeviceConnector.SQL.Result).Assembly,
            typeof(Listener.Controller.Config.Security).Assembly
        };

        private static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();

        public static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                try
                {
                    Console.WriteLine(Call(JsonSerializer.Deserialize<JsonElement[]>(line)));
                }
                catch (Exception ex)
                {
                    // Invoke wraps any exception of the called method, so the inner one is printed
                    // instead; errors never end the loop.
                    if (ex is TargetInvocationException && ex.InnerException != null)
                        ex = ex.InnerException;

                    Console.WriteLine(ex.GetType().FullName + ": " + ex.Message);
                }
            }
        }

        private static string Call(JsonElement[] call)
        {
            // For example ["Bridetia.Ralvovik.Listener.Controller.Config.Security", "Encrypt",
            // "text", "pw"] gives two string arguments and prints the Base64 result.
            string typeName = call[0].GetString();
            string methodName = call[1].GetString();
            JsonElement[] args = call.Skip(2).ToArray();

            Type type = Libraries.Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                ?? throw new ArgumentException("Unknown type " + typeName);

            // The first public method with this name and parameter count is taken, so overloads
            // that differ only in parameter types are not told apart.
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == args.Length)
                ?? throw new ArgumentException("No method " + methodName + " with " + args.Length + " arguments on " + typeName);

            object instance = null;
            if (!method.IsStatic && !Instances.TryGetValue(type, out instance))
            {
                // Needs a public parameterless constructor, or CreateInstance throws and the error
                // is printed.
                instance = Activator.CreateInstance(type);
                Instances[type] = instance;
            }

            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
                values[i] = args[i].Deserialize(parameters[i].ParameterType);

            object result = method.Invoke(instance, values);

            // Convert.ToString uses the current culture, so numbers and dates print in its format.
            return method.ReturnType == typeof(void) ? "ok" : result == null ? "null" : Convert.ToString(result);
        }
    }
}
