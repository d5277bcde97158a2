namespace TalleTia.Core.Models;

public static class SubscriptionLinkParser
{
    private const string TrustTunnelSchemePrefix = "tt://";

    public static SubscriptionLinkParseResult Parse(string body)
    {
        var links = new List<string>();
        var skipped = 0;

        var lines = body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Whitespace-only lines drop out here, so they do not count as skipped.
            if (line.Length == 0) continue;

            if (line.StartsWith(TrustTunnelSchemePrefix, StringComparison.OrdinalIgnoreCase))
                links.Add(line);
            else
                skipped++;
        }

        return new SubscriptionLinkParseResult(links, skipped);
    }
}
