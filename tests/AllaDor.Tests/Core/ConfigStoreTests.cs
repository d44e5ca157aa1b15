/*
 * Checks that loading a truncated JSON config throws InvalidDataException instead of returning an
 * empty configuration.
 */
using AllaDor.Core.Storage;

namespace AllaDor.Tests.Core;

public sealed class ConfigStoreTests
{
    [Fact]
    public void Load_OfAMalformedConfigFile_FailsInsteadOfReturningAnEmptyConfig()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, """{"terminals":[{"name":"t1",""");

        Assert.Throws<InvalidDataException>(() => new ConfigStore(path).Load());
        File.Delete(path);
    }
}
