/*
 * Stand-in for System.ServiceProcess.ServiceController where Windows' service control manager
 * isn't there. It keeps each named service's status in this process, starting as Running, and
 * refuses what Windows refuses: stopping a service that isn't running, starting one that isn't
 * stopped.
 */
using System.Collections.Concurrent;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7,
}

public class ServiceController : IDisposable
{
    private static readonly ConcurrentDictionary<string, ServiceControllerStatus> Statuses = new();
    private readonly string _name;

    public ServiceController(string name)
    {
        _name = name;
        Statuses.TryAdd(name, ServiceControllerStatus.Running);
    }

    public void Stop() => Change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped);

    public void Start() => Change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running);

    public void WaitForStatus(ServiceControllerStatus desiredStatus)
    {
        SpinWait.SpinUntil(() => Statuses[_name] == desiredStatus);
    }

    public void Dispose()
    {
    }

    private void Change(ServiceControllerStatus from, ServiceControllerStatus to)
    {
        if (!Statuses.TryUpdate(_name, to, from))
        {
            throw new InvalidOperationException($"Service {_name} is {Statuses[_name]}, not {from}.");
        }
    }
}
