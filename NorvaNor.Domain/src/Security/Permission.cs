/*
 * Lists the rights a user can be granted, mostly as Read and Edit pairs for each business area.
 */
namespace NorvaNor.Domain.Security;

/// The permission bricks (28)

public enum Permission
{
    /// <summary>
    /// Values number from 0 in declaration order, so inserting a member renumbers every member
    /// after it.
    /// </summary>
    CatalogRead,
    CatalogEditLocalFields,
    CustomersRead,
    CustomersEdit,
    QuotesRead,
    QuotesEdit,
    DeliveriesRead,
    DeliveriesEdit,
    SalesRead,
    SalesEdit,
    PurchasesRead,
    PurchasesEdit,
    ExpensesRead,
    ExpensesCreate,
    CashJournalRead,
    CashDayClose,
    ComplaintsRead,
    ComplaintsEdit,
    CreditsRead,
    WorkersFinishersRead,
    RentRead,
    SyncDiagnostics,
    AdminUsers,
    AdminSites,
    AdminSettings,
    AdminLicense,
    AdminUpdates,
    AuditRead
}
