// Stand-in for System.Threading.EventWaitHandle's named events, which Mono on Linux does not share between
// processes. In the global namespace, it takes the place of System.Threading's in SharingState (the service)
// and SharingStateMonitor (SharingRunner). A named event is a small file in the temp folder that holds its
// creator's process id and its state; WaitOne polls it. Manual reset only, as the code uses.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

public class EventWaitHandle
{
    private const int POLL_INTERVAL_MS = 20;
    private readonly string _path;
    private readonly int _creatorId;

    public EventWaitHandle(bool initialState, EventResetMode mode, string name, out bool createdNew, EventWaitHandleSecurity eventSecurity)
    {
        _path = PathOf(name);
        _creatorId = Process.GetCurrentProcess().Id;
        createdNew = true;
        Write(initialState);
    }

    private EventWaitHandle(string path, int creatorId)
    {
        _path = path;
        _creatorId = creatorId;
    }

    /// <summary>
    /// The event exists while the process that created it runs.
    /// </summary>
    public static EventWaitHandle OpenExisting(string name)
    {
        string path = PathOf(name);
        try
        {
            int creatorId = int.Parse(System.IO.File.ReadAllText(path).Split(' ')[0]);
            Process.GetProcessById(creatorId).Dispose();
            return new EventWaitHandle(path, creatorId);
        }
        catch (Exception)
        {
            throw new WaitHandleCannotBeOpenedException("No handle of the given name exists: " + name);
        }
    }

    public bool Set()
    {
        Write(true);
        return true;
    }

    public bool Reset()
    {
        Write(false);
        return true;
    }

    public bool WaitOne()
    {
        return WaitOne(Timeout.Infinite);
    }

    public bool WaitOne(int millisecondsTimeout)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (!IsSet())
        {
            if (millisecondsTimeout != Timeout.Infinite && waited.ElapsedMilliseconds >= millisecondsTimeout)
                return false;
            Thread.Sleep(POLL_INTERVAL_MS);
        }
        return true;
    }

    private bool IsSet()
    {
        return System.IO.File.ReadAllText(_path).EndsWith(" 1");
    }

    private void Write(bool state)
    {
        System.IO.File.WriteAllText(_path, _creatorId + (state ? " 1" : " 0"));
    }

    private static string PathOf(string name)
    {
        return Path.Combine(Path.GetTempPath(), name.Replace('\\', '_'));
    }
}
