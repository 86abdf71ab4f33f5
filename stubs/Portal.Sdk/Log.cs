// Stand-in for the portal's SDK: the log that the timer job and event receiver APIs hand out.
namespace Portal.Contracts;

public sealed class PortalLog
{
    public List<string> Lines { get; } = new();

    public void Info(string text) => Lines.Add(text);
}
