namespace Elnotia.Server;

/// <summary>
/// The open poll of the listener website: votes per option, one vote per listener id.
/// </summary>
public class PollState
{
    public PollState(string question, List<string> options)
    {
        Question = question;
        Options = options;
        Votes = new int[options.Count];
    }

    public string Question { get; }
    public List<string> Options { get; }
    public int[] Votes { get; }
    internal HashSet<string> Voters { get; } = new();
}
