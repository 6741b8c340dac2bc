namespace ValmeLix.Core
{
    /// <summary>
    /// The example that a TreeNodeData holds.
    /// </summary>
    public class Example
    {
    }
}
