using System.Windows.Forms;

namespace FileAgent.Tests;

/// <summary>
/// One STA thread with a Windows Forms message loop for all UI tests, as the program has one.
/// RunAsync runs a test body on it, so awaits inside the body continue on that thread.
/// </summary>
internal static class UiThread
{
    private static readonly Lazy<SynchronizationContext> Context = new(Start);

    public static Task<T> RunAsync<T>(Func<Task<T>> body)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Context.Value.Post(async _ =>
        {
            try
            {
                completion.SetResult(await body());
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
        }, null);
        return completion.Task;
    }

    public static Task RunAsync(Func<Task> body) => RunAsync(async () =>
    {
        await body();
        return true;
    });

    /// <summary>
    /// Polls on the UI thread until condition holds, so the message loop keeps running meanwhile.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Die erwartete Änderung ist nicht eingetreten.");
            }

            await Task.Delay(50);
        }
    }

    private static SynchronizationContext Start()
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.SetResult(context);
            Application.Run();
        })
        { IsBackground = true, Name = "UI-Tests" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    }
}
