namespace CPod.Formats.Pod;

/// <summary>One file in a pod: its backslash-separated path and where its bytes come from.</summary>
public sealed class PodEntry(string path, IPayloadSource payload)
{
    public string Path { get; set; } = path;

    public IPayloadSource Payload { get; set; } = payload;

    public long Size => Payload.Length;

    public override string ToString() => Path;
}
