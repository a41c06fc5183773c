// Stand-in for the IDS peak .NET SDK (namespace peak.core.nodes): camera feature nodes; none can be reached without a camera.
namespace peak.core.nodes;

public abstract class Node
{
    private protected Node()
    {
    }
}

public sealed class IntegerNode : Node
{
    /// <summary>
    /// Each node member throws here, while the SDK's nodes read, write or run the camera feature
    /// they stand for.
    /// </summary>
    public long Value() => throw peak.Library.NoCamera();
    public void SetValue(long value) => throw peak.Library.NoCamera();
}

public sealed class FloatNode : Node
{
    public double Value() => throw peak.Library.NoCamera();
    public void SetValue(double value) => throw peak.Library.NoCamera();
    public double Minimum() => throw peak.Library.NoCamera();
    public double Maximum() => throw peak.Library.NoCamera();
}

public sealed class BooleanNode : Node
{
    public void SetValue(bool value) => throw peak.Library.NoCamera();
}

public sealed class StringNode : Node
{
    public void SetValue(string value) => throw peak.Library.NoCamera();
}

public sealed class CommandNode : Node
{
    public void Execute() => throw peak.Library.NoCamera();
    public void WaitUntilDone() => throw peak.Library.NoCamera();
}

public sealed class EnumerationNode : Node
{
    public EnumerationEntryNode CurrentEntry() => throw peak.Library.NoCamera();
    public void SetCurrentEntry(string symbolicValue) => throw peak.Library.NoCamera();
    public IReadOnlyList<EnumerationEntryNode> Entries() => throw peak.Library.NoCamera();
}

public sealed class EnumerationEntryNode : Node
{
    public string StringValue() => throw peak.Library.NoCamera();
    public string SymbolicValue() => throw peak.Library.NoCamera();
}
