namespace NorvaNor.Domain.Sites;

/// <summary>A shop is a <c>site</c>; <c>Code</c> is the 3-letter prefix used in document numbers.</summary>
public sealed record Site(
    string Id,
    string Code,
    string Name,
    string? Location,
    bool Enabled = true);
