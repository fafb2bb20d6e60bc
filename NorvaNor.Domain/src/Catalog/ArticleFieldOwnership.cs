/*
 * Answers which system owns a catalogue field. Every field maps to the website, whatever its name,
 * and the desktop may edit only fields owned by the ERP.
 */
namespace NorvaNor.Domain.Catalog;

/// <summary>
/// Which program owns each catalogue field.
/// </summary>
public static class ArticleFieldOwnership
{
    public static FieldOwner OwnerOf(string field) => FieldOwner.Website;

    /// <summary>The desktop only edits ERP-owned fields.</summary>
    public static bool DesktopMayEdit(string field) => OwnerOf(field) is FieldOwner.Erp;
}
