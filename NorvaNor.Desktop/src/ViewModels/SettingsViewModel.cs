/*
 * Lets staff manage expense types for two scopes, and payment methods. Load rebuilds the row lists
 * from the reference catalog. Every add or toggle goes through Run, which sends one save to the
 * server, shows any returned message in Error, then refreshes the catalog and rebuilds the lists.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNor.Domain.Cash;
using NorvaNor.Desktop.Services;
using NorvaNor.Infrastructure.Sync;

namespace NorvaNor.Desktop.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    public ObservableCollection<TypeRow> AtelierTypes { get; } = new();
    public ObservableCollection<TypeRow> ShowRoomTypes { get; } = new();
    public ObservableCollection<MethodRow> Methods { get; } = new();

    [ObservableProperty] private string _newAtelierType = "";
    [ObservableProperty] private string _newShowRoomType = "";
    [ObservableProperty] private string _newMethod = "";
    [ObservableProperty] private bool _newMethodAsksBank;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _busy;

    private readonly AppServices _s;
    /// <summary>
    /// Lists are filled at once from the references already held; then a server refresh starts
    /// without being awaited and rebuilds them when it finishes.
    /// </summary>
    public SettingsViewModel(AppServices s) { _s = s; Load(s.References.ExpenseCatalogs()); _ = ReloadAsync(); }

    private void Load(ExpenseCatalogs c)
    {
        AtelierTypes.Clear(); ShowRoomTypes.Clear(); Methods.Clear();
        // False sorts before true, so active entries come first, each group ordered by name; any
        // scope other than Atelier lands in the showroom list.
        foreach (var t in c.Types.OrderBy(t => !t.Active).ThenBy(t => t.Name))
            (t.Scope == ExpenseScope.Atelier ? AtelierTypes : ShowRoomTypes).Add(new TypeRow(t));
        foreach (var m in c.PaymentMethods.OrderBy(m => !m.Active).ThenBy(m => m.Name)) Methods.Add(new MethodRow(m));
    }

    private async Task ReloadAsync() { await _s.RefreshExpenseCatalogsAsync(); Load(_s.References.ExpenseCatalogs()); }

    private async Task Run(Func<Task<string?>> action)
    {
        Error = null; Busy = true;
        // A null result counts as success; the lists reload even when a message came back, but not
        // if the action throws, while Busy is still reset.
        try { Error = await action(); await ReloadAsync(); }
        finally { Busy = false; }
    }

    // ---- Types ----
    [RelayCommand] private Task AddAtelierType() => AddType(ExpenseScope.Atelier, NewAtelierType, () => NewAtelierType = "");
    [RelayCommand] private Task AddShowRoomType() => AddType(ExpenseScope.ShowRoom, NewShowRoomType, () => NewShowRoomType = "");

    private Task AddType(ExpenseScope scope, string name, Action clear)
    {
        // Blank input only sets the message: nothing is sent and the field keeps its text.
        if (string.IsNullOrWhiteSpace(name)) { Error = "Saisissez le nom du type."; return Task.CompletedTask; }
        return Run(async () =>
        {
            var e = await _s.ReferenceApi.SaveExpenseTypeAsync(null, new ReferenceClient.ExpenseTypeInput(scope, name.Trim(), true));
            if (e is null) clear();
            return e;
        });
    }

    /// <summary>
    /// Resends the row's current id, scope and name with Active flipped; the row itself changes
    /// only after the reload.
    /// </summary>
    [RelayCommand] private Task ToggleType(TypeRow row)
        => Run(() => _s.ReferenceApi.SaveExpenseTypeAsync(row.T.Id, new ReferenceClient.ExpenseTypeInput(row.T.Scope, row.T.Name, !row.T.Active)));

    // ---- Payment methods ----
    [RelayCommand] private Task AddMethod()
    {
        if (string.IsNullOrWhiteSpace(NewMethod)) { Error = "Saisissez le nom du mode de paiement."; return Task.CompletedTask; }
        return Run(async () =>
        {
            var e = await _s.ReferenceApi.SavePaymentMethodAsync(null, new ReferenceClient.PaymentMethodInput(NewMethod.Trim(), true, NewMethodAsksBank));
            // Clearing also unticks the bank-details box for the next entry.
            if (e is null) { NewMethod = ""; NewMethodAsksBank = false; }
            return e;
        });
    }

    [RelayCommand] private Task ToggleMethod(MethodRow row)
        => Run(() => _s.ReferenceApi.SavePaymentMethodAsync(row.M.Id, new ReferenceClient.PaymentMethodInput(row.M.Name, !row.M.Active, row.M.AsksBankDetails)));
}
