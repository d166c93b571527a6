using System.Collections.Generic;

namespace Elnotia.Audio;

/// <summary>
/// A folder of the library tree with its own track count and the count of its whole subtree.
/// </summary>
public class SubfolderNode
{
    public string FullPath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int DirectTrackCount { get; set; }
    public int TotalTrackCount { get; set; }
    public List<SubfolderNode> Children { get; } = new();
}
