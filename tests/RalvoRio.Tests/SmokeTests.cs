using System.Runtime.CompilerServices;
using RalvoRio;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void Window_without_ui()
    {
        var w = (MainWindow)RuntimeHelpers.GetUninitializedObject(typeof(MainWindow));
        Assert.NotNull(w);
    }
}
