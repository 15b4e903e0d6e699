/*
 * Keeps one copy of the program per signed-in user. The copy that takes the per-user named mutex
 * owns the instance and listens on a named pipe that only the same user can open; a later copy
 * hands its request (InstanceMessages lines) to the owner through that pipe and exits. The mutex
 * is taken on the caller's thread (the UI thread), which is also where Release runs, since a
 * mutex belongs to the thread that took it. [Windows] named kernel objects.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace FreeMyMemory.Shell;

/// <summary>The single-instance mutex and the pipe between copies.</summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>Sent back by the owner once it has taken a request.</summary>
    const string Ack = "ok";
    static readonly TimeSpan ForwardTimeout = TimeSpan.FromSeconds(3);
    static readonly TimeSpan PollEvery = TimeSpan.FromMilliseconds(100);
    static readonly UTF8Encoding Utf8 = new(false);
    /// <summary>Per user: the account's SID names both kernel objects.</summary>
    static readonly string Id = "FreeMyMemory-" + (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName);
    static string MutexName => @"Local\" + Id;

    Mutex? _mutex;
    CancellationTokenSource? _listening;

    SingleInstance() { }

    /// <summary>Whether this copy holds the mutex, i.e. is the one running copy.</summary>
    public bool OwnsMutex { get; private set; }

    /// <summary>Takes the mutex, waiting up to <paramref name="wait"/> for a previous copy to let go.</summary>
    public static async Task<SingleInstance> AcquireAsync(TimeSpan wait)
    {
        var instance = new SingleInstance();
        try
        {
            instance._mutex = new Mutex(false, MutexName);
        }
        catch (UnauthorizedAccessException)
        {
            // It exists, made by a copy this one may not open (elevated): someone else owns it.
            return instance;
        }
        var until = DateTime.UtcNow + wait;
        // The polls resume on the caller's context, so the mutex is taken on the caller's thread.
        while (!(instance.OwnsMutex = TryTake(instance._mutex)) && DateTime.UtcNow < until)
            await Task.Delay(PollEvery);
        return instance;
    }

    static bool TryTake(Mutex mutex)
    {
        try
        {
            return mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner ended without letting go; the mutex is ours now.
            return true;
        }
    }

    /// <summary>Hands a second copy's arguments to the running copy; false if nobody answers.</summary>
    public static Task<bool> ForwardAsync(string[] args) => ForwardMessagesAsync(InstanceMessages.ForArgs(args));

    /// <summary>Sends <paramref name="messages"/> to the running copy; false if nobody answers.</summary>
    public static async Task<bool> ForwardMessagesAsync(IReadOnlyList<string> messages)
    {
        try
        {
            using var timeout = new CancellationTokenSource(ForwardTimeout);
            await using var pipe = new NamedPipeClientStream(".", Id, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(timeout.Token);
            using var writer = new StreamWriter(pipe, Utf8, leaveOpen: true);
            using var reader = new StreamReader(pipe, Utf8, false, 1024, leaveOpen: true);
            foreach (var message in messages)
                await writer.WriteLineAsync(message);
            // A blank line ends the request.
            await writer.WriteLineAsync();
            await writer.FlushAsync(timeout.Token);
            return await reader.ReadLineAsync(timeout.Token) == Ack;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Handing over to the running copy failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>In the owning copy, raises a command for each request another copy sends, on a background thread.</summary>
    public void StartListening(Action<InstanceCommand> onCommand)
    {
        if (!OwnsMutex || _listening is not null)
            return;
        _listening = new CancellationTokenSource();
        var stop = _listening.Token;
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    await using var pipe = new NamedPipeServerStream(Id, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await pipe.WaitForConnectionAsync(stop);
                    using var reader = new StreamReader(pipe, Utf8, false, 1024, leaveOpen: true);
                    using var writer = new StreamWriter(pipe, Utf8, leaveOpen: true);
                    var lines = new List<string>();
                    while (await reader.ReadLineAsync(stop) is { Length: > 0 } line)
                        lines.Add(line);
                    await writer.WriteLineAsync(Ack);
                    await writer.FlushAsync(stop);
                    onCommand(InstanceMessages.Read(lines));
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    AppLog.Warn("The single-instance pipe failed: " + ex.Message);
                    await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>Stops listening and lets go of the mutex, so another copy can take over; safe to repeat.</summary>
    public void Release()
    {
        _listening?.Cancel();
        if (OwnsMutex)
        {
            OwnsMutex = false;
            _mutex?.ReleaseMutex();
        }
    }

    /// <summary>Releases, then closes the mutex handle.</summary>
    public void Dispose()
    {
        Release();
        _mutex?.Dispose();
        _mutex = null;
    }
}
