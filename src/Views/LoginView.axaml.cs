using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WowLauncher.Views;

public class LoginView : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
    internal UserControl Card;

    public static readonly StyledProperty<bool> ShowFriendsHeaderProperty =
        AvaloniaProperty.Register<LoginView, bool>(nameof(ShowFriendsHeader), defaultValue: true);

    public bool ShowFriendsHeader
    {
        get => GetValue(ShowFriendsHeaderProperty);
        set => SetValue(ShowFriendsHeaderProperty, value);
    }

    public LoginView() { AvaloniaXamlLoader.Load(this); }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        Card = nameScope?.Find<UserControl>("Card");
    }
}
