/*
 * Keeps a list of at most 500 catalogue articles for one site and reloads it whenever the search
 * text or the inactive filter changes. Each reload also rebuilds a count line and a line telling
 * how old this machine's copy of the catalogue is.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using NorvaNor.Desktop.Services;
using NorvaNor.Domain.Catalog;
using NorvaNor.Domain.Sites;

namespace NorvaNor.Desktop.ViewModels;

public sealed partial class ArticlesViewModel : ObservableObject, IRefreshable
{
    private readonly AppServices _s;
    private readonly Site _site;
    public ObservableCollection<Article> Items { get; } = new();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _includeInactive;
    [ObservableProperty] private string _dataAge = "";
    [ObservableProperty] private string _countText = "";

    /// <summary>
    /// Refresh runs here so the list is filled before the view first shows it.
    /// </summary>
    public ArticlesViewModel(AppServices s, Site site) { _s = s; _site = site; Refresh(); }

    partial void OnSearchChanged(string value) => Refresh();
    partial void OnIncludeInactiveChanged(bool value) => Refresh();

    public void Refresh()
    {
        Items.Clear();
        foreach (var a in _s.Catalog.Search(_site.Id, Search, IncludeInactive, 500))
            Items.Add(a);
        // Exactly 500 rows means the search hit its cap, so the text says only the first results
        // are shown; 499 rows shows "499 article(s)".
        CountText = Items.Count == 500 ? "500 premiers résultats" : $"{Items.Count} article(s)";
        var last = _s.Catalog.LastSuccess(_site.Id);
        // When LastSuccess has no value, the text asks the user to go online to fetch the
        // catalogue.
        DataAge = last is { } l
            ? $"Catalogue du site web, copié sur ce poste le {l.LocalDateTime:dd/MM/yyyy HH:mm}. Les articles se modifient dans le tableau de bord du site."
            : "Catalogue jamais téléchargé sur ce poste : connectez-vous en ligne pour le récupérer.";
    }
}
