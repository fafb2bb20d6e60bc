/*
 * A menu entry that pairs a title and glyph with a factory that creates its view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorvaNor.Desktop.ViewModels;

public sealed record NavItem(string Title, string Glyph, Func<ObservableObject> Create);
