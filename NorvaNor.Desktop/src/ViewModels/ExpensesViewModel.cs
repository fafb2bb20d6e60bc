/*
 * Backs the expense entry screen for one site: it offers the scopes the session's role allows,
 * fills the type and payment method lists from the reference catalogs for the chosen scope, and
 * lists the site's expenses. Save parses the amount, builds a draft, runs the domain rules and
 * asks for confirmation. It then stores the draft under the session's username, resets the form,
 * reloads everything and calls the supplied callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNor.Desktop.Services;
using NorvaNor.Domain.Cash;
using NorvaNor.Domain.Sites;
using NorvaNor.Domain.Security;

namespace NorvaNor.Desktop.ViewModels;

public sealed partial class ExpensesViewModel : ObservableObject, IRefreshable
{
    private readonly AppServices _s;
    private readonly Site _site;
    private readonly Session _session;
    private readonly Action _onSaved;

    public ObservableCollection<ExpenseRow> Items { get; } = new();
    public ObservableCollection<string> ExpenseTypes { get; } = new();
    public ObservableCollection<PaymentMethod> PaymentMethods { get; } = new();
    public IReadOnlyList<ScopeOption> Scopes { get; }
    public bool ShowScope => Scopes.Count > 1;

    /// <summary>
    /// Snapshot of the reference catalogs that FillLists and the rule checks in Save read; only the
    /// constructor and Refresh replace it.
    /// </summary>
    private ExpenseCatalogs _catalogs;
    public bool CanCreate { get; }
    public string? CreateBlockedReason { get; }
    /// <summary>
    /// Cheque fields are shown only for methods that ask for bank details; the attribute on the
    /// payment method field raises the change for this property.
    /// </summary>
    public bool ShowBankFields => PaymentMethod?.AsksBankDetails ?? false;

    [ObservableProperty] private ScopeOption? _selectedScope;
    [ObservableProperty] private DateTime _date;
    [ObservableProperty] private string? _expenseType;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowBankFields))]
    private PaymentMethod? _paymentMethod;
    [ObservableProperty] private string _amountText = "";
    [ObservableProperty] private string _label = "";
    [ObservableProperty] private string _beneficiary = "";
    [ObservableProperty] private string _bank = "";
    [ObservableProperty] private string _chequeNumber = "";
    [ObservableProperty] private DateTime? _chequeDueDate;
    [ObservableProperty] private bool _affectsCash;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _info;
    [ObservableProperty] private string? _listsWarning;

    public ExpensesViewModel(AppServices s, Site site, Session session, Action onSaved)
    {
        _s = s;
        _site = site;
        _session = session;
        _onSaved = onSaved;
        _catalogs = s.References.ExpenseCatalogs();

        Scopes = ExpenseScopes.For(session.Role)
            .Select(x => new ScopeOption(x, ExpenseScopes.Label(x))).ToList();
        // Sets the backing field directly, so OnSelectedScopeChanged does not run here; ResetForm
        // calls FillLists below instead.
        _selectedScope = Scopes.FirstOrDefault();

        // Requiring at least one scope also guarantees SelectedScope is set when Save dereferences
        // it.
        CanCreate = session.Can(Permission.ExpensesCreate) && s.AllowsNewWork && Scopes.Count > 0;
        CreateBlockedReason = !session.Can(Permission.ExpensesCreate)
            ? "Votre rôle ne permet pas de saisir des dépenses."
            : !s.AllowsNewWork ? "Licence expirée : nouvelles saisies bloquées." : null;

        ResetForm();
        Refresh();
    }

    partial void OnSelectedScopeChanged(ScopeOption? value) => FillLists();

    private void FillLists()
    {
        var currentType = ExpenseType;
        ExpenseTypes.Clear();
        if (SelectedScope is not null)
            foreach (var t in _catalogs.ActiveTypes(SelectedScope.Scope))
                ExpenseTypes.Add(t.Name);
        // Keeps the chosen type only if the new scope's list still contains it, otherwise clears
        // it.
        ExpenseType = ExpenseTypes.Contains(currentType ?? "") ? currentType : null;

        var currentMethod = PaymentMethod?.Name;
        PaymentMethods.Clear();
        foreach (var m in _catalogs.ActiveMethods) PaymentMethods.Add(m);
        // Keeps the previous method by name, else falls back to the one named Espèce, else the
        // first active method, else null.
        PaymentMethod = PaymentMethods.FirstOrDefault(m => m.Name == currentMethod)
            ?? PaymentMethods.FirstOrDefault(m => m.Name == "Espèce") ?? PaymentMethods.FirstOrDefault();

        ListsWarning = ExpenseTypes.Count == 0
            ? (_session.Can(Permission.AdminSettings)
                ? "Aucun type de dépense pour cette liste. Ajoutez-les dans Paramètres."
                : "Aucun type de dépense configuré. Demandez à l'administrateur de les ajouter (Paramètres).")
            : null;
    }

    private void ResetForm()
    {
        Date = DateTime.Now;
        // Cleared before FillLists so the type is not carried over, while the payment method
        // survives a reset by name.
        ExpenseType = null;
        AffectsCash = _s.Config.ExpenseDefaults.AffectsCash;
        AmountText = Label = Beneficiary = Bank = ChequeNumber = "";
        ChequeDueDate = null;
        FillLists();
    }

    public void Refresh()
    {
        // Catalogs are reloaded before FillLists so the dropdowns reflect the current reference
        // data.
        _catalogs = _s.References.ExpenseCatalogs();
        FillLists();
        Items.Clear();
        foreach (var e in _s.Expenses.List(_site.Id, 200)) Items.Add(new ExpenseRow(e));
    }

    [RelayCommand]
    private void Save()
    {
        Error = Info = null;
        if (!CanCreate) { Error = CreateBlockedReason; return; }
        // Spaces are stripped and a comma becomes the decimal point, so 1 250,50 parses as
        // 1250.50; a mix such as 1.250,50 becomes 1.250.50 and is rejected.
        if (!decimal.TryParse(AmountText.Replace(" ", "").Replace(',', '.'),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
        { Error = "Montant invalide."; return; }

        // Bank, cheque number and due date are kept only while the method shows bank fields, so
        // values typed under another method are dropped; blank text becomes null.
        var draft = new ExpenseDraft
        {
            SiteId = _site.Id,
            Scope = SelectedScope!.Scope,
            Date = new DateTimeOffset(Date),
            ExpenseType = ExpenseType ?? "",
            PaymentMethod = PaymentMethod?.Name ?? "",
            Amount = amount,
            Label = Label.Trim(),
            Beneficiary = string.IsNullOrWhiteSpace(Beneficiary) ? null : Beneficiary.Trim(),
            Bank = ShowBankFields && !string.IsNullOrWhiteSpace(Bank) ? Bank.Trim() : null,
            ChequeNumber = ShowBankFields && !string.IsNullOrWhiteSpace(ChequeNumber) ? ChequeNumber.Trim() : null,
            ChequeDueDate = ShowBankFields && ChequeDueDate is { } d ? DateOnly.FromDateTime(d) : null,
            AffectsCash = AffectsCash,
        };

        var problems = ExpenseRules.ValidateAgainst(draft, _catalogs, _session.Role);
        if (problems.Count > 0) { Error = string.Join("\n", problems.Select(e => e.Message)); return; }

        // Shows the rule consequences and defaults to Cancel; anything but OK leaves the form
        // untouched and saves nothing.
        var confirm = System.Windows.MessageBox.Show(
            string.Join("\n", ExpenseRules.Consequences(draft)) + "\n\nConfirmer l'enregistrement ?",
            "Confirmer la dépense", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.Cancel);
        if (confirm != System.Windows.MessageBoxResult.OK) return;

        _s.Expenses.Save(draft, _session.Username, DateTimeOffset.UtcNow);
        Info = "Dépense enregistrée sur ce poste. Elle sera marquée « Confirmée » après validation par le serveur.";
        // The form is cleared and the list reloaded so the new entry appears, then the owner is
        // notified through the constructor callback.
        ResetForm();
        Refresh();
        _onSaved();
    }

    [RelayCommand]
    private void Cancel()
    {
        Error = Info = null;
        ResetForm();
    }
}
