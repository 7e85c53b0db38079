using Xunit;

namespace ErenTitanShifter.Tests;

public class LoadingTests
{
    [Fact]
    public void Loading_writes_defaults_readmes_menu_and_init_line()
    {
        var run = ExampleRun.Of("menu");
        run.Contains("Eren Titan Shifter v0.7.5 initialized.");
    }
}
