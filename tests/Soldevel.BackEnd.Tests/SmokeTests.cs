namespace Soldevel.BackEnd.Tests;

public class SmokeTests
{
    [Fact]
    public void ProgramTypeIsThere() => Assert.NotNull(typeof(Program).Assembly);
}
