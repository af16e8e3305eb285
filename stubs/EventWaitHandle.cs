// Stand-in for the Windows named event (System.Threading.EventWaitHandle with a name), which .NET
// offers on Windows only. Built into the updater when not building on Windows. The event is a file
// in the temp folder named after the event ('\' turned into '_'), signalled while the file exists.
internal sealed class EventWaitHandle : IDisposable
{
    private readonly string path;

    public EventWaitHandle(bool initialState, EventResetMode mode, string name)
    {
        path = Path.Combine(Path.GetTempPath(), name.Replace('\\', '_'));
        if (initialState) File.Create(path).Dispose();
    }

    public bool WaitOne(int millisecondsTimeout)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
        while (!File.Exists(path))
        {
            if (DateTime.UtcNow >= deadline) return false;
            Thread.Sleep(10);
        }
        return true;
    }

    public void Dispose() => File.Delete(path);
}
