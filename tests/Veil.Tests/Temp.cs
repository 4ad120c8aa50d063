namespace Veil.Tests;

/// <summary>A folder of the test's own, removed afterwards.</summary>
public sealed class Temp : IDisposable
{
    /// <summary>
    /// A fresh GUID keeps tests running in parallel out of each other's folders.
    /// </summary>
    public readonly string Dir = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "veil-test-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Writes a file into the folder and gives its path.</summary>
    public string File(string name, byte[] data)
    {
        var path = Path.Combine(Dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }

    public void Dispose()
    {
        // A file still held open must not fail the test, so the folder may be left behind.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
