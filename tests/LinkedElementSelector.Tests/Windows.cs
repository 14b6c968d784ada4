using Xunit;

namespace LinkedElementSelector.Tests
{
    /// <summary>
    /// Window tests share the open-window list and the settings folder, so they run one at a time.
    /// </summary>
    [CollectionDefinition("Windows", DisableParallelization = true)]
    public sealed class WindowsCollection
    {
    }
}
