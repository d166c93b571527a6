/*
 * Builds the app's service collection under a temporary HOME and resolves each registered service
 * type, so a registration whose dependencies cannot be built fails the test.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class StartTests
{
    [Fact]
    public void EveryRegisteredServiceResolves()
    {
        using var home = new TestHome();
        var services = Program.AddElnotiaServices(new ServiceCollection());
        using var provider = services.BuildServiceProvider();
        foreach (var descriptor in services)
            Assert.NotNull(provider.GetRequiredService(descriptor.ServiceType));
    }
}
