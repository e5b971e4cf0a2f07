/*
 * Keeps the app to one running instance. The first start takes the named mutex, shows the main
 * window and listens on a pipe of the same name, while a later start writes its first argument
 * into that pipe and shuts down.
 */
using System.IO.Pipes;
using System.Windows;

namespace BrariTor;

public partial class App : Application
{
    private const string InstanceName = "BrariTor.SingleInstance";
    private Mutex? instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        instance = new Mutex(true, InstanceName, out var firstStart);
        if (!firstStart)
        {
            // A second start hands its argument (a .zct/.bribevik path or bribevik://new) to the running one and ends.
            try
            {
                using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
                // Waits up to 3000 ms for the listener; a timeout or IO error is swallowed, so the
                // argument is dropped but this start still ends.
                pipe.Connect(3000);
                using var writer = new StreamWriter(pipe);
                writer.Write(e.Args.FirstOrDefault() ?? "");
            }
            catch (Exception exception) when (exception is IOException or TimeoutException) { }
            Shutdown();
            return;
        }
        var window = new BrariTor.MainWindow();
        MainWindow = window;
        window.Show();
        // The task is discarded so listening runs alongside the UI without delaying startup.
        _ = ReceiveForwardedArgumentsAsync(window);
    }

    private static async Task ReceiveForwardedArgumentsAsync(BrariTor.MainWindow window)
    {
        while (true)
        {
            // The server allows one instance, so each loop pass creates a fresh pipe and serves
            // exactly one sender.
            using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            using var reader = new StreamReader(pipe);
            // ReadToEndAsync completes when the sender disposes its writer, so the whole argument
            // arrives as one string.
            window.HandleForwardedArgument(await reader.ReadToEndAsync());
        }
    }
}
