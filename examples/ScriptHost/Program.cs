// Plays the COM script host: creates BuildProcessorSetup, calls the member named on the command
// line by name, as IDispatch would, with string arguments, and prints what comes back.
using System;
using System.Linq;
using System.Reflection;
using Nordeno;

try
{
    var setup = new BuildProcessorSetup();
    var method = typeof(IBuildProcessorSetup).GetMethod(args[0]) ?? typeof(IBuildProcessorSetup3).GetMethod(args[0])
        ?? throw new MissingMethodException(nameof(BuildProcessorSetup), args[0]);
    var rest = args.Skip(1).ToArray();
    // An array member takes the remaining arguments as its one array, none as null.
    var arguments = method.GetParameters().FirstOrDefault()?.ParameterType == typeof(Array)
        ? new object[] { rest.Length > 0 ? rest : null }
        : rest;
    switch (method.Invoke(setup, arguments))
    {
        case Array array:
            foreach (var element in array)
                Console.WriteLine(element);
            break;
        case object result:
            Console.WriteLine(result);
            break;
    }
    return 0;
}
catch (Exception e)
{
    var error = e is TargetInvocationException ? e.InnerException : e;
    Console.Error.WriteLine($"{error.GetType().FullName}: {error.Message}");
    return 1;
}
