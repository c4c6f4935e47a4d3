using NeuroGit.Services;

namespace NeuroGit.Tests;

public class AiServiceTests
{
    [Fact]
    public async Task NoKeyReturnsEmptyWithoutARequest()
    {
        Assert.Equal("", await AiService.GenerateCommitMessage("diff", ""));
        Assert.Equal("[]", await AiService.InlineReview("diff", ""));
    }
}
