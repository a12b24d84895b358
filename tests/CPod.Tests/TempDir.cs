namespace CPod.Tests;

/// <summary>A fresh temporary folder per test, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cpod-" + Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Path);

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>Saves a pod of these entries as test.pod here and returns its path.</summary>
    public string Pod(params (string Path, byte[] Data)[] entries)
    {
        string pod = File("test.pod");
        using var a = CPod.Formats.Pod.PodArchive.Create();
        foreach (var (path, data) in entries) a.Add(path, data);
        a.Save(pod);
        return pod;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
