/*
 * Plain data holders for pull requests, their review comments and per-commit build statuses from a
 * code hosting service. They carry no behaviour, and their string and list members start empty
 * rather than null, so readers can use them without null checks.
 */
namespace NeuroGit.Services;

public class PullRequestInfo
{
    public int Number { get; set; }
    public string Title { get; set; } = "";
    public string State { get; set; } = "";
    public string Author { get; set; } = "";
    public string Branch { get; set; } = "";
    public string BaseBranch { get; set; } = "";
    public string Url { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int Comments { get; set; }
    public int Additions { get; set; }
    public int Deletions { get; set; }
    /// <summary>
    /// Each instance gets its own empty lists, so adding labels or review comments to one pull
    /// request never touches another.
    /// </summary>
    public List<string> Labels { get; set; } = new();
    public List<PrReviewComment> ReviewComments { get; set; } = new();
}

public class PrReviewComment
{
    public string Author { get; set; } = "";
    public string Body { get; set; } = "";
    public string Path { get; set; } = "";
    public int Line { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CiCdStatus
{
    public string Sha { get; set; } = "";
    public string State { get; set; } = "";
    public string Description { get; set; } = "";
    public string TargetUrl { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
    public string Context { get; set; } = "";
}
