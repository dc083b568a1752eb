// Does the host program's part for SOLRIRO, as there is no COM here: creates one instance of the
// class named by the first argument, then calls on it the methods that follow, each written as its
// name and its arguments, calls separated by a lone "+", and prints each call's return value.
//   SolriroHost COLib Spline "0;0;1;2;3;1;4;0" 6
//   SolriroHost RestRequest SetJsonMain items + Get http://127.0.0.1:8080/x + GetResult
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SolriroHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: SolriroHost Class Method [arg …] [+ Method [arg …]] …");
                return 1;
            }
            Type type = typeof(SOLRIRO.COLib).Assembly.GetTypes()
                .FirstOrDefault(t => t.IsPublic && t.IsClass && (t.Name == args[0] || t.FullName == args[0]));
            if (type == null)
            {
                Console.WriteLine("No such class: " + args[0]);
                return 1;
            }
            // A static class such as SF has no instance: its methods are called on the type.
            object instance = type.IsAbstract ? null : Activator.CreateInstance(type);
            var call = new List<string>();
            foreach (string a in args.Skip(1).Concat(new[] { "+" }))
            {
                if (a != "+")
                {
                    call.Add(a);
                    continue;
                }
                if (call.Count > 0 && !Call(type, instance, call[0], call.Skip(1).ToArray()))
                    return 1;
                call.Clear();
            }
            return 0;
        }

        static bool Call(Type type, object instance, string name, string[] values)
        {
            MethodInfo method = type.GetMethods()
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == values.Length);
            if (method == null)
            {
                Console.WriteLine("No method " + name + " with " + values.Length + " argument(s)");
                return false;
            }
            object[] parameters = method.GetParameters()
                .Select((p, i) => Convert.ChangeType(values[i], p.ParameterType, System.Globalization.CultureInfo.InvariantCulture))
                .ToArray();
            object result;
            try
            {
                result = method.Invoke(instance, parameters);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(name + " failed: " + e.InnerException.Message);
                return false;
            }
            if (method.ReturnType != typeof(void))
                Console.WriteLine(result ?? "(null)");
            return true;
        }
    }
}
