using System;
using System.ComponentModel;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace WowLauncher.Localization;

/// <summary>
/// <c>{loc:Tr Key}</c>: a one-way binding to the key's text, so the caption follows a language
/// switch.
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    private readonly string _key;

    public TrExtension(string key)
    {
        _key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{_key}]") { Source = Translations.Instance, Mode = BindingMode.OneWay };

    /// <summary>The binding source: its indexer reads Loc.T, and a switch tells every binding.</summary>
    internal sealed class Translations : INotifyPropertyChanged
    {
        public static readonly Translations Instance = new();

        private Translations()
        {
            Loc.Changed += () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }

        public string this[string key] => Loc.T(key);

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
