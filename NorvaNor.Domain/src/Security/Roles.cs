/*
 * Maps each role name to a fixed set of permissions and answers membership queries against that
 * map. The matrix is built once when the type initializes. Unknown role names are treated as
 * having no permissions rather than causing an error.
 */
namespace NorvaNor.Domain.Security;

/// <summary>Role-to-permission matrix. Pure domain truth so UI and API share it.</summary>
public static class Roles
{
    public const string Comptoir = "comptoir";
    public const string ServiceClient = "service_client";
    public const string Innovation = "innovation";
    public const string Admin = "admin";

    /// <summary>
    /// Lists the same four keys as Matrix. Adding a role means updating both, because IsKnown reads
    /// only the matrix.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Comptoir, ServiceClient, Innovation, Admin];

    /// <summary>
    /// Admin is filled from every enum value at type initialization, so a newly added Permission
    /// goes to admin automatically but to no other role until it is listed here. Keys use the
    /// default ordinal comparer, so lookups are case-sensitive and "Admin" matches nothing.
    /// </summary>
    private static readonly Dictionary<string, HashSet<Permission>> Matrix = new()
    {
        [Comptoir] = new()
        {
            Permission.CatalogRead, Permission.CustomersRead, Permission.CustomersEdit,
            Permission.QuotesRead, Permission.QuotesEdit, Permission.DeliveriesRead, Permission.DeliveriesEdit,
            Permission.SalesRead, Permission.SalesEdit, Permission.PurchasesRead, Permission.PurchasesEdit,
            Permission.ExpensesRead, Permission.ExpensesCreate, Permission.CashJournalRead,
            Permission.ComplaintsRead, Permission.CreditsRead,
            Permission.WorkersFinishersRead, Permission.RentRead,
        },
        [ServiceClient] = new()
        {
            Permission.CatalogRead, Permission.CustomersRead, Permission.CustomersEdit,
            Permission.QuotesRead, Permission.QuotesEdit, Permission.DeliveriesRead, Permission.DeliveriesEdit,
            Permission.ExpensesRead, Permission.ExpensesCreate,
            Permission.ComplaintsRead, Permission.ComplaintsEdit, Permission.CreditsRead,
        },
        [Innovation] = new()
        {
            Permission.CatalogRead, Permission.CustomersRead, Permission.CustomersEdit,
            Permission.QuotesRead, Permission.QuotesEdit, Permission.DeliveriesRead, Permission.DeliveriesEdit,
            Permission.ExpensesRead, Permission.ExpensesCreate,
            Permission.ComplaintsRead, Permission.CreditsRead,
        },
        [Admin] = new(Enum.GetValues<Permission>()),
    };

    public static bool IsKnown(string role) => Matrix.ContainsKey(role);

    public static bool Has(string role, Permission permission)
        => Matrix.TryGetValue(role, out var set) && set.Contains(permission);

    /// <summary>
    /// A known role gets its set from the matrix itself, while an unknown role gets a fresh empty
    /// set, never null.
    /// </summary>
    public static IReadOnlySet<Permission> PermissionsOf(string role)
        => Matrix.TryGetValue(role, out var set) ? set : new HashSet<Permission>();
}
