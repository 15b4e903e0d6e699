/*
 * Starts the WPF app on an STA thread, turning the demo guard on first when the arguments ask for
 * the demo.
 */
using System.Windows;
using FreeMyMemory.Core.Demo;
using FreeMyMemory.Core.SystemInfo;

namespace FreeMyMemory;

/// <summary>Entry point; turns the demo guard on before anything else runs when the demo is asked for.</summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Before App exists, so nothing it builds sees the guard off.
        if (CommandLine.HasDemo(args)) DemoGuard.TurnOn();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
