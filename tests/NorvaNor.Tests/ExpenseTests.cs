/*
 * Expense entry: the structural and catalogue rules, the consequence lines shown before saving,
 * and ExpenseStore writing the expense and its outbox operation together.
 */
using NorvaNor.Domain.Cash;
using NorvaNor.Domain.Sync;
using NorvaNor.Infrastructure.Local;

namespace NorvaNor.Tests;

public class ExpenseTests
{
    /// <summary>
    /// t3 and p3 are inactive. t1 exists only in the Atelier scope and t2 only in ShowRoom. The
    /// last flag of p2 asks for bank details.
    /// </summary>
    static readonly ExpenseCatalogs Catalogs = new(
        [new("t1", ExpenseScope.Atelier, "Transport", true), new("t2", ExpenseScope.ShowRoom, "Ménage", true),
         new("t3", ExpenseScope.Atelier, "Ancien", false)],
        [new("p1", "Espèce", true, false), new("p2", "Chèque", true, true), new("p3", "Virement", false, false)]);

    /// <summary>
    /// The defaults form a draft that passes every rule for the comptoir role, so each case below
    /// changes a single field.
    /// </summary>
    internal static ExpenseDraft Draft(decimal amount = 12.5m, string label = "Taxi", string type = "Transport",
        string method = "Espèce", ExpenseScope scope = ExpenseScope.Atelier) => new()
    {
        SiteId = "s1", Scope = scope, Date = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero),
        ExpenseType = type, PaymentMethod = method, Amount = amount, Label = label, AffectsCash = true,
    };

    [Fact]
    public void Validate_reports_structural_errors_without_catalogues()
    {
        Assert.Empty(ExpenseRules.Validate(Draft()));
        // A blank label and a zero amount give two errors, Label first, then Amount.
        Assert.Equal(["Label", "Amount"], ExpenseRules.Validate(Draft(amount: 0, label: " ")).Select(e => e.Field));
        // Four decimals trip only the decimals rule; 12.3456 is positive, so the amount rule
        // holds.
        Assert.Equal("Le montant a plus de 3 décimales.", Assert.Single(ExpenseRules.Validate(Draft(amount: 12.3456m))).Message);
        // -0.0001 breaks both the above-zero rule and the three-decimal limit, hence two errors.
        Assert.Equal(2, ExpenseRules.Validate(Draft(amount: -0.0001m)).Count);
    }

    [Fact]
    public void ValidateAgainst_checks_scope_type_and_method_against_the_catalogues()
    {
        Assert.Empty(ExpenseRules.ValidateAgainst(Draft(), Catalogs, "comptoir"));
        // comptoir may not enter a show-room expense; the type is active only in the other scope.
        Assert.Equal(["Scope", "ExpenseType"],
            ExpenseRules.ValidateAgainst(Draft(scope: ExpenseScope.ShowRoom), Catalogs, "comptoir").Select(e => e.Field));
        // "Ancien" exists in Atelier but is inactive, so even admin gets the unknown-or-disabled
        // message.
        Assert.Equal("Type de dépense inconnu ou désactivé.",
            Assert.Single(ExpenseRules.ValidateAgainst(Draft(type: "Ancien"), Catalogs, "admin")).Message);
        // Virement is inactive, so only the payment method fails.
        Assert.Equal("PaymentMethod", Assert.Single(ExpenseRules.ValidateAgainst(Draft(method: "Virement"), Catalogs, "admin")).Field);
        // "Admin" with a capital is expected not to match "admin" and gets a Scope error, so the
        // role name is compared with its case.
        Assert.Equal("Scope", Assert.Single(ExpenseRules.ValidateAgainst(Draft(), Catalogs, "Admin")).Field);
    }

    [Fact]
    public void Consequences_give_three_lines_with_the_cash_effect()
    {
        var lines = ExpenseRules.Consequences(Draft());
        Assert.Equal(3, lines.Count);
        Assert.Contains("atelier", lines[0]);
        Assert.Contains("(Transport)", lines[0]);
        Assert.Equal("Un mouvement de sortie sera ajouté à la caisse du site.", lines[1]);
        Assert.Equal("La caisse ne sera pas modifiée.", ExpenseRules.Consequences(Draft() with { AffectsCash = false })[1]);
    }

    [Fact]
    public void Save_writes_the_expense_and_its_outbox_operation_together()
    {
        var store = TestSupport.TempStore();
        var expenses = new ExpenseStore(store);
        // Save returns the operation id that both the expense row and its outbox entry carry.
        var id = expenses.Save(Draft(), "ali", DateTimeOffset.UtcNow);

        var saved = Assert.Single(expenses.List("s1"));
        Assert.Equal(id, saved.OperationId);
        Assert.Equal(Draft(), saved.Draft);
        Assert.Equal("ali", saved.CreatedBy);
        Assert.Equal(SyncState.Pending, saved.State);
        var op = Assert.Single(new Outbox(store).All());
        // The outbox entry must have the same operation id, the expense kind and the draft's site.
        Assert.Equal((id, ExpenseStore.Kind, "s1"), (op.OperationId, op.Kind, op.SiteId));
        Assert.Empty(expenses.List("s2"));
    }

    [Fact]
    public void Save_of_a_rejected_draft_writes_nothing()
    {
        var store = TestSupport.TempStore();
        var expenses = new ExpenseStore(store);
        // A zero amount makes Save throw instead of writing. The expense list and the outbox both
        // stay empty, so neither row is left without the other.
        var ex = Assert.Throws<InvalidOperationException>(() => expenses.Save(Draft(amount: 0), "ali", DateTimeOffset.UtcNow));
        Assert.Contains("supérieur à 0", ex.Message);
        Assert.Empty(expenses.List("s1"));
        Assert.Empty(new Outbox(store).All());
    }
}
