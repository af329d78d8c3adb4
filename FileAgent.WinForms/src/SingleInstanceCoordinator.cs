using System.IO.Pipes;

namespace FileAgent.WinForms;

/// <summary>
/// Keeps FileAgent to one running copy per user. The first copy holds a named mutex and answers on
/// a named pipe; a later copy finds either, hands the activation to the first copy over the pipe
/// and ends. The pipe also covers runtimes whose named mutexes do not reach other processes
/// (Mono). Activation requests that arrive before StartListening are kept and delivered then.
/// </summary>
internal sealed class SingleInstanceCoordinator : IDisposable
{
    private const int ActivationRequest = 1;
    private const int ProbeTimeoutMilliseconds = 300;
    private const int SignalTimeoutMilliseconds = 2000;

    private readonly Mutex _mutex;
    private readonly bool _ownsMutex;
    private readonly string _pipeName;
    private readonly object _sync = new();
    private Action? _activate;
    private bool _activationPending;
    private volatile bool _disposed;

    private SingleInstanceCoordinator(string name)
    {
        _pipeName = $"{name}.{Environment.UserName}";
        _mutex = new Mutex(true, name, out _ownsMutex);
        IsPrimary = _ownsMutex && !PrimaryAnswers();
        if (IsPrimary)
        {
            new Thread(Listen) { IsBackground = true, Name = "FileAgent Einzelinstanz" }.Start();
        }
    }

    public bool IsPrimary { get; }

    public static SingleInstanceCoordinator Create(string name) => new(name);

    /// <summary>
    /// Asks the first copy to bring its window forward.
    /// </summary>
    public void SignalPrimaryInstance()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            client.Connect(SignalTimeoutMilliseconds);
            client.WriteByte(ActivationRequest);
            client.Flush();
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// From now on each activation request runs activate; one that came earlier runs at once.
    /// </summary>
    public void StartListening(Action activate)
    {
        bool pending;
        lock (_sync)
        {
            _activate = activate;
            pending = _activationPending;
            _activationPending = false;
        }

        if (pending)
        {
            activate();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        if (_ownsMutex)
        {
            _mutex.ReleaseMutex();
        }

        _mutex.Dispose();
    }

    private bool PrimaryAnswers()
    {
        try
        {
            using var probe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            probe.Connect(ProbeTimeoutMilliseconds);
            return true;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Serves one connection after another for the life of the process. A probe from a starting
    /// copy connects and sends nothing; only an activation request byte activates.
    /// </summary>
    private void Listen()
    {
        while (!_disposed)
        {
            try
            {
                using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
                server.WaitForConnection();
                if (server.ReadByte() != ActivationRequest || _disposed)
                {
                    continue;
                }

                Action? activate;
                lock (_sync)
                {
                    activate = _activate;
                    _activationPending = activate is null;
                }

                activate?.Invoke();
            }
            catch (IOException)
            {
                Thread.Sleep(100);
            }
        }
    }
}
