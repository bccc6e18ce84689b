/*
 * Three sealed nested records derive from one abstract base, each a notice case.
 */
namespace DaldeVia.Core.UI;

public abstract record PremiumNotice {
    public sealed record Location(string Country): PremiumNotice;
    public sealed record Streaming: PremiumNotice;
    public sealed record Protocol(string Name): PremiumNotice;
}
