/*
 * Immutable holder of five values (kind, name, path, count, unit), set once by the constructor and
 * exposed as read-only properties.
 */
namespace SelreZo;

public sealed class FoundLauncher
{
    public FoundLauncher(string kind, string name, string path, int count, string unit)
    {
        Kind = kind;
        Name = name;
        Path = path;
        Count = count;
        Unit = unit;
    }

    public string Kind { get; }

    public string Name { get; }

    public string Path { get; }

    public int Count { get; }

    public string Unit { get; }
}
