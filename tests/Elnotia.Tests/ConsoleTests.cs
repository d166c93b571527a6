using Bunit;
using Elnotia.Configuration;

namespace Elnotia.Tests;

public class ConsoleTests
{
    [Fact]
    public void ConsoleOpensWithTheDefaultProfilesColumnsAndCards()
    {
        using var console = new ConsoleRender();
        var profile = console.Service<IProfileManager>().CurrentProfile;
        var columns = console.Console.FindAll(".elnotia-column");
        Assert.Equal(profile.ColumnCount, columns.Count);
        Assert.Equal(profile.LeftColumnCards, columns[0].QuerySelectorAll(".elnotia-draggable-item").Select(e => e.Id));
        Assert.Contains("Live Station Chat", console.Console.Markup);
    }
}
