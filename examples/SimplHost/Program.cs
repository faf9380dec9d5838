// The control processor's part, as its program does it: makes one of the library's classes, sets
// every callback and delegate property of it to print "<property name> <arguments>", then calls its
// public methods from the lines typed on standard input, "<method> <arguments>", with double quotes
// around an argument that holds spaces.
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SimplHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            object target;
            // The first argument picks the object to drive; with no argument the empty string
            // falls to the usage line and exit code 2.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "amp":
                    target = new CrestronSharp.CrestronSharpCS();
                    break;
                case "switch":
                    target = new CrestronSharp.AVSwitchCS();
                    break;
                case "favourites":
                    target = new TelneVo.Favourites();
                    break;
                default:
                    Console.Error.WriteLine("usage: SimplHost amp|switch|favourites");
                    return 2;
            }

            // Only properties whose type is a delegate are set, so members declared with the event
            // keyword are not reached here, because reflection lists them as events and not as
            // properties.
            foreach (PropertyInfo property in target.GetType().GetProperties())
            {
                if (typeof(Delegate).IsAssignableFrom(property.PropertyType))
                {
                    property.SetValue(target, Printer(property.PropertyType, property.Name));
                }
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A quoted run becomes one word without its quotes, and any other run of non-space
                // characters is a word; `SetName "Living room" 3` gives SetName, Living room and
                // 3, and `""` gives an empty argument.
                string[] words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)")
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
                if (words.Length == 0)
                {
                    continue;
                }
                // A failing line prints an error and the loop goes on to the next line. Exceptions
                // thrown inside the called method arrive wrapped in TargetInvocationException, so
                // their inner message is printed.
                try
                {
                    Call(target, words);
                }
                catch (TargetInvocationException e)
                {
                    Console.WriteLine("error: " + e.InnerException.Message);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            return 0;
        }

        /// <summary>
        /// A delegate of the given type that prints its name and arguments.
        /// </summary>
        static Delegate Printer(Type delegateType, string name)
        {
            // The lambda's parameters copy the delegate's Invoke signature, names included, so the
            // compiled lambda has exactly that delegate type.
            ParameterExpression[] parameters = delegateType.GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            // Print is private, so it is looked up with NonPublic and Static. Each parameter is
            // boxed to object so that value types fit the object array.
            Expression print = Expression.Call(typeof(Program).GetMethod("Print", BindingFlags.NonPublic | BindingFlags.Static),
                Expression.Constant(name),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            // A ushort delegate property named VolumeFb, called with 40, prints "VolumeFb 40".
            return Expression.Lambda(delegateType, print, parameters).Compile();
        }

        static void Print(string name, object[] arguments)
        {
            // A null argument prints as an empty string, and a delegate with no parameters prints
            // its name and a trailing space.
            Console.WriteLine(name + " " + string.Join(" ", arguments));
        }

        /// <summary>
        /// Calls the public method of that name whose parameters the arguments convert to.
        /// </summary>
        static void Call(object target, string[] words)
        {
            // GetMethods includes methods inherited from object, so "ToString" also works.
            // Overloads are tried in the order reflection lists them, and the first whose
            // arguments all convert is called.
            foreach (MethodInfo method in target.GetType().GetMethods())
            {
                ParameterInfo[] parameters = method.GetParameters();
                // The name must match case for case, and the number of words after it must equal
                // the parameter count.
                if (method.Name != words[0] || parameters.Length != words.Length - 1)
                {
                    continue;
                }
                object[] arguments;
                try
                {
                    // Only FormatException and OverflowException move on to the next overload. For
                    // example, "300" for a byte parameter overflows, so a matching int overload
                    // can still take it. Other conversion failures end the line with an error.
                    arguments = parameters.Select((p, i) => Convert(words[i + 1], p.ParameterType)).ToArray();
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    continue;
                }
                object result = method.Invoke(target, arguments);
                if (method.ReturnType != typeof(void))
                {
                    Console.WriteLine("=> " + result);
                }
                return;
            }
            throw new MissingMethodException("no method " + words[0] + " that takes these " + (words.Length - 1) + " arguments");
        }

        static object Convert(string text, Type type)
        {
            // A type that declares an implicit conversion from string is built through that
            // conversion.
            MethodInfo fromString = type.GetMethod("op_Implicit", new[] { typeof(string) });
            // The return-type check skips a conversion from string that the type declares to some
            // other type, as string itself declares to ReadOnlySpan<char> on .NET Core.
            if (fromString != null && fromString.ReturnType == type)
            {
                return fromString.Invoke(null, new object[] { text });
            }
            // The invariant culture makes "1.5" parse the same under any locale.
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
