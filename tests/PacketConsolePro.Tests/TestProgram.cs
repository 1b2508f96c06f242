using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PacketConsolePro.Tests;

/// <summary>
/// Starts the main window as Program.Main does, and reaches Form1's private members for the tests.
/// </summary>
internal static class TestProgram
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    static TestProgram()
    {
        try
        {
            ApplicationConfiguration.Initialize();
        }
        catch (InvalidOperationException)
        {
            // Another test created a window first; text rendering is then already fixed.
        }
    }

    internal static Form1 StartMainWindow()
    {
        var form = new Form1();
        form.Show();
        Pump(1000);
        return form;
    }

    internal static void Pump(int milliseconds)
    {
        DateTime until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        while (DateTime.UtcNow < until);
    }

    internal static T Get<T>(object target, string name)
    {
        Type type = target.GetType();
        FieldInfo? field = type.GetField(name, Members);
        return (T)(field != null ? field.GetValue(target) : type.GetProperty(name, Members)!.GetValue(target))!;
    }

    internal static void Set(object target, string name, object? value) => target.GetType().GetField(name, Members)!.SetValue(target, value);

    internal static object? Call(object target, string name, params object?[] arguments)
    {
        MethodInfo method = target.GetType().GetMethods(Members).Single(m => m.Name == name && m.GetParameters().Length == arguments.Length);
        return method.Invoke(target, arguments);
    }
}
