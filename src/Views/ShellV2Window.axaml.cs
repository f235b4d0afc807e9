/*
 * Builds, in code, the visual tree for one row: a top-bordered grid with a fixed 110-pixel left
 * column holding two stacked text blocks and a right column holding a wrapping title and
 * description. Colours and the mono font are static resources looked up by key through the given
 * service provider. Each text block's Text gets a compiled binding to a property supplied by a
 * helper. BuildRoot returns the border as the root, and the two private helpers do the resource
 * lookup and the binding.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;

namespace WowLauncher.Views;

public partial class ShellV2Window : Window
{
    private static class XamlClosure
    {
        /// <summary>
        /// Creates a new tree on each call. The service provider must be able to resolve the
        /// resource keys and give binding context, since both helpers pass it on.
        /// </summary>
        public static object BuildRoot(IServiceProvider serviceProvider)
        {
            var border = new Border();
            SetStaticResource(border, Border.BorderBrushProperty, "OHair", serviceProvider);
            // Only the top edge gets a 1-pixel line, so stacked rows are split by a single
            // hairline.
            border.BorderThickness = new Thickness(0d, 1d, 0d, 0d);
            border.Padding = new Thickness(0d, 13d, 0d, 13d);

            var grid = new Grid();
            border.Child = grid;
            // Column 0 stays at 110 pixels and column 1 takes the rest of the width, which is why
            // the title and description wrap.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(110d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
            };

            var keyPanel = new StackPanel();
            grid.Children.Add(keyPanel);
            Grid.SetColumn(keyPanel, 0);
            keyPanel.Spacing = 3d;

            var keyText = new TextBlock();
            keyPanel.Children.Add(keyText);
            BindText(keyText, CompiledAvaloniaXaml.XamlIlHelpers.ihf(), serviceProvider);
            keyText.Classes.Add("okey");

            var tagText = new TextBlock();
            keyPanel.Children.Add(tagText);
            BindText(tagText, CompiledAvaloniaXaml.XamlIlHelpers.ihh(), serviceProvider);
            SetStaticResource(tagText, TextBlock.FontFamilyProperty, "OFontMono", serviceProvider);
            tagText.FontSize = 9d;
            tagText.LetterSpacing = 1.8d;
            SetStaticResource(tagText, TextBlock.ForegroundProperty, "OEmber", serviceProvider);

            var detailPanel = new StackPanel();
            grid.Children.Add(detailPanel);
            Grid.SetColumn(detailPanel, 1);
            detailPanel.Spacing = 4d;

            var titleText = new TextBlock();
            detailPanel.Children.Add(titleText);
            BindText(titleText, CompiledAvaloniaXaml.XamlIlHelpers.ihk(), serviceProvider);
            titleText.FontSize = 14d;
            titleText.FontWeight = FontWeight.SemiBold;
            SetStaticResource(titleText, TextBlock.ForegroundProperty, "OWarm", serviceProvider);
            titleText.TextWrapping = TextWrapping.Wrap;

            var descriptionText = new TextBlock();
            detailPanel.Children.Add(descriptionText);
            BindText(descriptionText, CompiledAvaloniaXaml.XamlIlHelpers.ihn(), serviceProvider);
            descriptionText.FontSize = 12d;
            descriptionText.LineHeight = 18d;
            SetStaticResource(descriptionText, TextBlock.ForegroundProperty, "OMute", serviceProvider);
            descriptionText.TextWrapping = TextWrapping.Wrap;

            return border;
        }

        private static void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            // The key is resolved once, when the tree is built; later changes to that resource do
            // not reach the target.
            var value = new StaticResourceExtension(key).ProvideValue(serviceProvider);
            target.SetValue(property, value);
        }

        private static void BindText(TextBlock textBlock, IPropertyInfo property, IServiceProvider serviceProvider)
        {
            // The path is one step that reads the property through a change-notifying accessor, so
            // the text updates when the source raises PropertyChanged for it.
            var path = new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            var binding = new CompiledBindingExtension(path).ProvideValue(serviceProvider);
            // The path names no explicit source, so the binding reads from the text block's data
            // context.
            textBlock.Bind(TextBlock.TextProperty, binding);
        }
    }
}
