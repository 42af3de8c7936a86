/*
 * Compiles a single method, given as C# text, into an in-memory assembly and calls it once.
 * ExecuteMethod renders each argument's type and the return type as C# type names, wraps the body
 * in a static class, and references the assemblies those types come from. After the call through
 * reflection, the argument values, including what the method left in ref parameters, are written
 * back into the MethodArgument objects.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CSharp;

namespace Common.DLR
{
    /// <summary>
    /// Name is written into the generated source as the parameter's name, so it has to be a valid
    /// C# identifier.
    /// </summary>
    public class MethodArgument
    {
        public MethodArgument(string name, Type type, bool isByRef, object value)
        {
            Name = name;
            Type = type;
            IsByRef = isByRef;
            Value = value;
        }

        public string Name { get; private set; }
        public Type Type { get; private set; }
        /// <summary>
        /// Passed as a ref parameter: Value then holds what the method left in it.
        /// </summary>
        public bool IsByRef { get; private set; }
        public object Value { get; set; }
    }

    public class MethodConstructInfo
    {
        public MethodConstructInfo(Type returnType, string methodName, List<MethodArgument> arguments, string code)
        {
            ReturnType = returnType;
            MethodName = methodName;
            Arguments = arguments;
            Code = code;
        }

        public Type ReturnType { get; private set; }
        public string MethodName { get; private set; }
        public List<MethodArgument> Arguments { get; private set; }
        /// <summary>
        /// The method's body, in C#.
        /// </summary>
        public string Code { get; private set; }
    }

    public static class CodeDomUtil
    {
        /// <summary>
        /// Compiles the method in memory as a static method of a class of its own, runs it with
        /// the arguments' values and returns its result; a compile error throws with the
        /// compiler's messages.
        /// </summary>
        public static object ExecuteMethod(MethodConstructInfo info)
        {
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                // With the arguments ("x", Int32, false) and ("s", String, true), this gives "int
                // x, ref string s".
                string parameters = string.Join(", ", info.Arguments.Select(a =>
                    (a.IsByRef ? "ref " : "") + provider.GetTypeOutput(new CodeTypeReference(a.Type)) + " " + a.Name));
                // The body is placed between the method's braces unchanged, so a method that
                // returns a value needs its own return statement.
                string source = "public static class DynamicMethod { public static " + provider.GetTypeOutput(new CodeTypeReference(info.ReturnType))
                    + " " + info.MethodName + "(" + parameters + ") {\n" + info.Code + "\n} }";

                CompilerParameters options = new CompilerParameters { GenerateInMemory = true };
                // The assembly that holds System.Object is left out because the compiler already
                // references it. Distinct keeps an assembly that several types share from being
                // added twice.
                foreach (string location in info.Arguments.Select(a => a.Type).Concat(new[] { info.ReturnType })
                    .Select(t => t.Assembly).Where(a => a != typeof(object).Assembly).Select(a => a.Location).Distinct())
                    options.ReferencedAssemblies.Add(location);

                CompilerResults results = provider.CompileAssemblyFromSource(options, source);
                // Only errors end the call; warnings are compiled past and dropped from the
                // message.
                if (results.Errors.HasErrors)
                    throw new InvalidOperationException("The method does not compile:\n"
                        + string.Join("\n", results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString())));

                object[] values = info.Arguments.Select(a => a.Value).ToArray();
                // The method is looked up by name on the one generated class and invoked as a
                // static method, so the target is null.
                object result = results.CompiledAssembly.GetType("DynamicMethod").GetMethod(info.MethodName).Invoke(null, values);
                // Invoke writes ref parameters' final values back into the values array; this loop
                // copies them into the arguments in order.
                for (int i = 0; i < values.Length; i++)
                    info.Arguments[i].Value = values[i];
                return result;
            }
        }
    }
}
