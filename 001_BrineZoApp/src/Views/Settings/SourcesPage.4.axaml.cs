namespace BrineZo.App.Views.Settings;

using System;
using System.ComponentModel;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

using BrineZo.App.Models;
using BrineZo.App.Services;

using CompiledAvaloniaXaml;

public partial class SourcesPage : UserControl
{
    private partial class XamlClosure_8
    {
        /// <summary>
        /// Builds a one-step compiled binding on the data context and resolves it against the given
        /// target property; an optional format string is applied before resolving.
        /// </summary>
        private static CompiledBindingExtension ProvideBinding(
            XamlIlContext.Context<SourcesPage> context,
            AvaloniaProperty targetProperty,
            IPropertyInfo source,
            string? stringFormat = null)
        {
            var binding = new CompiledBindingExtension(
                new CompiledBindingPathBuilder(1)
                    .Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            if (stringFormat != null)
            {
                binding.StringFormat = stringFormat;
            }

            // The target property must be set on the context only while ProvideValue runs, so the
            // binding resolves for this property, then is cleared so a later value on the same
            // parent does not pick up a stale target.
            context.ProvideTargetProperty = targetProperty;
            var provided = binding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return provided;
        }

        private static void BindProperty(
            XamlIlContext.Context<SourcesPage> context,
            AvaloniaObject target,
            AvaloniaProperty targetProperty,
            IPropertyInfo source,
            string? stringFormat = null)
        {
            var binding = ProvideBinding(context, targetProperty, source, stringFormat);
            AvaloniaObjectExtensions.Bind(target, targetProperty, binding, null);
        }

        /// <summary>
        /// Header template for a category; the row content is built lazily by Build_6 each time the
        /// template is applied, not when the template itself is created.
        /// </summary>
        public static unsafe object Build_5(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var template = new DataTemplate();
            context.PushParent(template);
            template.DataType = typeof(PluginCategoryViewModel);
            template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                (nint)(delegate*<IServiceProvider, object>)&Build_6,
                context);
            context.PopParent();
            return template;
        }

        /// <summary>
        /// Category header: a star column for title, guide link and help text, and an auto column
        /// on the right sized to the switch.
        /// </summary>
        public static object Build_6(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Grid();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            // Each child is added to its parent and pushed on the context before its properties
            // are bound, and popped before EndInit, so nested markup values see the right parent
            // chain.
            var grid = (Grid)root;
            context.PushParent(grid);

            var columns = new ColumnDefinitions();
            columns.Capacity = 2;
            columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;

            var details = new StackPanel();
            ((ISupportInitialize)details).BeginInit();
            grid.Children.Add(details);
            context.PushParent(details);
            details.Spacing = 4;

            var header = new WrapPanel();
            ((ISupportInitialize)header).BeginInit();
            details.Children.Add(header);
            context.PushParent(header);

            var title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            header.Children.Add(title);
            context.PushParent(title);
            title.Classes.Add("title");
            // The title, the guide button's accessible name and the switch's accessible name share
            // this source, so screen readers hear the category title on both controls.
            BindProperty(context, title, TextBlock.TextProperty, XamlIlHelpers.ebs());
            title.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)title).EndInit();

            var guideButton = new Button();
            ((ISupportInitialize)guideButton).BeginInit();
            header.Children.Add(guideButton);
            context.PushParent(guideButton);
            guideButton.Classes.Add("link");
            guideButton.Classes.Add("guide");
            guideButton.Content = "Guide";
            guideButton.Command = AppLinks.OpenGuideCommand;
            // The command parameter goes through a dynamic setter because CommandParameter takes
            // an object value that is resolved from the binding here.
            var guideParameter = ProvideBinding(
                context,
                (StyledProperty<object?>)Button.CommandParameterProperty,
                XamlIlHelpers.ebu());
            XamlDynamicSetters.ewp(guideButton, guideParameter);
            guideButton.VerticalAlignment = VerticalAlignment.Center;
            guideButton.Margin = new Thickness(12, 0, 0, 0);
            // Formats the accessible name with the title, so a category titled Network reads
            // "Guide: Network" rather than just the button text.
            BindProperty(context, guideButton, AutomationProperties.NameProperty, XamlIlHelpers.ebs(), "Guide: {0}");
            context.PopParent();
            ((ISupportInitialize)guideButton).EndInit();

            context.PopParent();
            ((ISupportInitialize)header).EndInit();

            var help = new TextBlock();
            ((ISupportInitialize)help).BeginInit();
            details.Children.Add(help);
            context.PushParent(help);
            help.Classes.Add("help");
            BindProperty(context, help, TextBlock.TextProperty, XamlIlHelpers.ebw());
            context.PopParent();
            ((ISupportInitialize)help).EndInit();

            context.PopParent();
            ((ISupportInitialize)details).EndInit();

            var toggle = new ToggleSwitch();
            ((ISupportInitialize)toggle).BeginInit();
            grid.Children.Add(toggle);
            context.PushParent(toggle);
            // Column 1 is the auto column, keeping the switch at the right edge while the details
            // wrap in the star column.
            Grid.SetColumn(toggle, 1);
            BindProperty(context, toggle, ToggleButton.IsCheckedProperty, XamlIlHelpers.ebz());
            BindProperty(context, toggle, AutomationProperties.NameProperty, XamlIlHelpers.ebs());
            // Top alignment keeps the switch level with the title line when the help text spans
            // several lines.
            toggle.VerticalAlignment = VerticalAlignment.Top;
            toggle.HorizontalAlignment = HorizontalAlignment.Right;
            context.PopParent();
            ((ISupportInitialize)toggle).EndInit();

            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Body template for a category; Build_8 produces the content when the template is applied.
        /// </summary>
        public static unsafe object Build_7(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var template = new DataTemplate();
            context.PushParent(template);
            template.DataType = typeof(PluginCategoryViewModel);
            template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                (nint)(delegate*<IServiceProvider, object>)&Build_8,
                context);
            context.PopParent();
            return template;
        }

        public static unsafe object Build_8(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            context.IntermediateRoot = new StackPanel();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            var panel = (StackPanel)root;
            context.PushParent(panel);
            panel.Spacing = 8;

            var help = new TextBlock();
            ((ISupportInitialize)help).BeginInit();
            panel.Children.Add(help);
            context.PushParent(help);
            help.Classes.Add("help");
            BindProperty(context, help, TextBlock.TextProperty, XamlIlHelpers.ecb());
            // The help note's visibility has its own binding, so a category without help text can
            // hide it instead of leaving an empty line spaced into the panel.
            BindProperty(context, help, Visual.IsVisibleProperty, XamlIlHelpers.ece());
            context.PopParent();
            ((ISupportInitialize)help).EndInit();

            var items = new ItemsControl();
            ((ISupportInitialize)items).BeginInit();
            panel.Children.Add(items);
            context.PushParent(items);
            BindProperty(context, items, ItemsControl.ItemsSourceProperty, XamlIlHelpers.ecg());

            // The row template is created with the ItemsControl still on the parent stack, so
            // Build_9 runs each row against this context; its DataType limits it to
            // PluginRowViewModel items.
            var rowTemplate = new DataTemplate();
            context.PushParent(rowTemplate);
            rowTemplate.DataType = typeof(PluginRowViewModel);
            rowTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                (nint)(delegate*<IServiceProvider, object>)&Build_9,
                context);
            context.PopParent();
            items.ItemTemplate = rowTemplate;

            context.PopParent();
            ((ISupportInitialize)items).EndInit();

            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }
    }
}
