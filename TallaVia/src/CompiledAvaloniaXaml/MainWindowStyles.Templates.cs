/*
 * Holds the control templates for the main window styles, each as a nested class with a static
 * Build method that returns the root of a fresh visual tree for one templated control. Every Build
 * runs the same sequence: it creates a context for the styles resource, takes the root object from
 * the caller's IRootObjectProvider when one is offered, then creates the elements between
 * BeginInit and EndInit calls and returns the outermost one. TemplateBindings tie element
 * properties to the control the template is applied to, so values set on that control flow into
 * the tree. Some templates register named parts in the context's name scope so they can be looked
 * up by name later. The classes share no state, and each call builds new objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Media;
using Avalonia.Styling;
namespace CompiledAvaloniaXaml
{
    internal partial class MainWindowStyles {
        private class PillButtonTemplateClosure
        {
            public static object Build(IServiceProvider provider)
            {
                // The context carries the shared singleton and the styles resource path, and it is
                // the context object handed to every type converter below, such as the brush,
                // bitmap and points converters.
                var context = new XamlIlContext.Context<Styles>(provider, new object[] { SharedInstances.Singleton }, "avares://TallaVia/Resources/Styles/MainWindow.axaml");
                // A null provider is allowed: building still proceeds, only RootObject stays unset
                // on the context.
                if (provider != null)
                {
                    // A hard cast is used, so a service of another type throws
                    // InvalidCastException, while a missing service gives null and is skipped; the
                    // later cast to Styles also throws if the root is not a Styles.
                    var service = (IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider));
                    if (service != null)
                        context.RootObject = (Styles)service.RootObject;
                }
                var border = new Border();
                ((ISupportInitialize)border).BeginInit();
                // Background is not set here but follows the templated control, so setting
                // Background on the control recolours this border.
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                // The radius is fixed while the height is bound; with a control height of 38 the
                // radius of 19 is exactly half, which rounds both ends fully into a pill, and
                // taller controls get flatter ends.
                border.CornerRadius = new CornerRadius(19.0, 19.0, 19.0, 19.0);
                border.Bind(Layoutable.HeightProperty, new TemplateBinding(Layoutable.HeightProperty));
                var content = new ContentControl();
                ((ISupportInitialize)content).BeginInit();
                // The child is attached while both elements are still inside their init brackets,
                // before its own properties are filled in.
                border.Child = content;
                content.Bind(ContentControl.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                // The control's VerticalContentAlignment becomes the inner element's own
                // VerticalAlignment, which is what positions the content inside the border; the
                // horizontal binding does the same across.
                content.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
                content.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                // Foreground is a fixed local value and not a binding, so it overrides whatever
                // Foreground the templated control would otherwise pass down.
                content.Foreground = (IBrush)new BrushConverter().ConvertFrom(context, CultureInfo.InvariantCulture, "White");
                // The size is fixed at 20, unlike the outlined template, which binds FontSize to
                // the control.
                content.FontSize = 20.0;
                ((ISupportInitialize)content).EndInit();
                ((ISupportInitialize)border).EndInit();
                return border;
            }
        }
        private class CrossIconTemplateClosure
        {
            public static object Build(IServiceProvider provider)
            {
                var context = new XamlIlContext.Context<Styles>(provider, new object[] { SharedInstances.Singleton }, "avares://TallaVia/Resources/Styles/MainWindow.axaml");
                if (provider != null)
                {
                    var service = (IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider));
                    if (service != null)
                        context.RootObject = (Styles)service.RootObject;
                }
                var image = new Image();
                ((ISupportInitialize)image).BeginInit();
                // The bitmap is produced by the converter from a relative asset path, using the
                // context created above.
                image.Source = (IImage)new BitmapTypeConverter().ConvertFrom(context, CultureInfo.InvariantCulture, "/Assets/Img/Cross.png");
                // Only Height follows the control; Width is not set, so it comes out of the
                // image's own layout.
                image.Bind(Layoutable.HeightProperty, new TemplateBinding(Layoutable.HeightProperty));
                ((ISupportInitialize)image).EndInit();
                return image;
            }
        }
        private class SecondPillButtonTemplateClosure
        {
            public static object Build(IServiceProvider provider)
            {
                // This Build repeats the pill template line for line, so changing one of them
                // leaves the other as it was.
                var context = new XamlIlContext.Context<Styles>(provider, new object[] { SharedInstances.Singleton }, "avares://TallaVia/Resources/Styles/MainWindow.axaml");
                if (provider != null)
                {
                    var service = (IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider));
                    if (service != null)
                        context.RootObject = (Styles)service.RootObject;
                }
                var border = new Border();
                ((ISupportInitialize)border).BeginInit();
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.CornerRadius = new CornerRadius(19.0, 19.0, 19.0, 19.0);
                border.Bind(Layoutable.HeightProperty, new TemplateBinding(Layoutable.HeightProperty));
                var content = new ContentControl();
                ((ISupportInitialize)content).BeginInit();
                border.Child = content;
                content.Bind(ContentControl.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                content.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
                content.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                content.Foreground = (IBrush)new BrushConverter().ConvertFrom(context, CultureInfo.InvariantCulture, "White");
                content.FontSize = 20.0;
                ((ISupportInitialize)content).EndInit();
                ((ISupportInitialize)border).EndInit();
                return border;
            }
        }
        private class CheckIconTemplateClosure
        {
            public static object Build(IServiceProvider provider)
            {
                var context = new XamlIlContext.Context<Styles>(provider, new object[] { SharedInstances.Singleton }, "avares://TallaVia/Resources/Styles/MainWindow.axaml");
                if (provider != null)
                {
                    var service = (IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider));
                    if (service != null)
                        context.RootObject = (Styles)service.RootObject;
                }
                var image = new Image();
                ((ISupportInitialize)image).BeginInit();
                // Same construction as the cross icon, differing only in the asset path.
                image.Source = (IImage)new BitmapTypeConverter().ConvertFrom(context, CultureInfo.InvariantCulture, "/Assets/Img/Check.png");
                image.Bind(Layoutable.HeightProperty, new TemplateBinding(Layoutable.HeightProperty));
                ((ISupportInitialize)image).EndInit();
                return image;
            }
        }
        private class BackButtonTemplateClosure
        {
            public static object Build(IServiceProvider provider)
            {
                var context = new XamlIlContext.Context<Styles>(provider, new object[] { SharedInstances.Singleton }, "avares://TallaVia/Resources/Styles/MainWindow.axaml");
                if (provider != null)
                {
                    var service = (IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider));
                    if (service != null)
                        context.RootObject = (Styles)service.RootObject;
                }
                var border = new Border();
                ((ISupportInitialize)border).BeginInit();
                // Setting Name alone does not put the element into the template's name scope; the
                // Register call on the next line makes "_border_circle" findable by name.
                border.Name = "_border_circle";
                context.AvaloniaNameScope.Register("_border_circle", border);
                // The circle is a fixed 30 by 30 box, so the Width and Height of the templated
                // control do not resize it, unlike the sized variant.
                border.Width = 30.0;
                border.Height = 30.0;
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                // The radius of 50 exceeds half of the 30-unit side.
                border.CornerRadius = new CornerRadius(50.0, 50.0, 50.0, 50.0);
                var arrow = new Polyline();
                ((ISupportInitialize)arrow).BeginInit();
                border.Child = arrow;
                // The points draw a left-pointing chevron: from (17,5) down to the tip at (7,15)
                // and back to (17,25), so the tip sits at y 15, half of the 30-unit height.
                arrow.Points = (IList<Point>)new PointsListTypeConverter().ConvertFrom(context, CultureInfo.InvariantCulture, "17,5 7,15 17,25");
                arrow.Stroke = (IBrush)new BrushConverter().ConvertFrom(context, CultureInfo.InvariantCulture, "Black");
                arrow.StrokeThickness = 1.7;
                // Round caps soften the two open ends of the stroke.
                arrow.StrokeLineCap = PenLineCap.Round;
                // The one-unit left margin shifts the whole chevron one unit to the right inside
                // the circle.
                arrow.Margin = new Thickness(1.0, 0.0, 0.0, 0.0);
                ((ISupportInitialize)arrow).EndInit();
                ((ISupportInitialize)border).EndInit();
                return border;
            }
        }
        private class SizedBackButtonTemplateClosure
        {
            public static object Build(IServiceProvider provider)
            {
                var context = new XamlIlContext.Context<Styles>(provider, new object[] { SharedInstances.Singleton }, "avares://TallaVia/Resources/Styles/MainWindow.axaml");
                if (provider != null)
                {
                    var service = (IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider));
                    if (service != null)
                        context.RootObject = (Styles)service.RootObject;
                }
                var border = new Border();
                ((ISupportInitialize)border).BeginInit();
                border.Name = "_border_circle";
                context.AvaloniaNameScope.Register("_border_circle", border);
                // Width and Height are bound to the templated control here instead of being fixed
                // at 30, so the caller sets the circle's size.
                border.Bind(Layoutable.WidthProperty, new TemplateBinding(Layoutable.WidthProperty));
                border.Bind(Layoutable.HeightProperty, new TemplateBinding(Layoutable.HeightProperty));
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.CornerRadius = new CornerRadius(50.0, 50.0, 50.0, 50.0);
                var arrow = new Polyline();
                ((ISupportInitialize)arrow).BeginInit();
                border.Child = arrow;
                // This chevron is larger: tip at (0,30) with ends at y 17 and 43, 26 units tall in
                // its own coordinates.
                arrow.Points = (IList<Point>)new PointsListTypeConverter().ConvertFrom(context, CultureInfo.InvariantCulture, "15,17 0,30 15,43");
                arrow.Stroke = (IBrush)new BrushConverter().ConvertFrom(context, CultureInfo.InvariantCulture, "Black");
                arrow.StrokeThickness = 1.7;
                arrow.StrokeLineCap = PenLineCap.Round;
                // The margin moves the drawing 12 units right and 7 up, so before any alignment
                // the tip lands at (12,23) and the ends at y 10 and 36.
                arrow.Margin = new Thickness(12.0, -7.0, 0.0, 0.0);
                ((ISupportInitialize)arrow).EndInit();
                ((ISupportInitialize)border).EndInit();
                return border;
            }
        }
        private class OutlinedPillButtonTemplateClosure
        {
            public static object Build(IServiceProvider provider)
            {
                var context = new XamlIlContext.Context<Styles>(provider, new object[] { SharedInstances.Singleton }, "avares://TallaVia/Resources/Styles/MainWindow.axaml");
                if (provider != null)
                {
                    var service = (IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider));
                    if (service != null)
                        context.RootObject = (Styles)service.RootObject;
                }
                var border = new Border();
                ((ISupportInitialize)border).BeginInit();
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.CornerRadius = new CornerRadius(19.0, 19.0, 19.0, 19.0);
                border.Bind(Layoutable.HeightProperty, new TemplateBinding(Layoutable.HeightProperty));
                // Border brush and thickness come from the templated control, so the outline shows
                // only when the control sets them; this is the one pill template with such
                // bindings.
                border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                var content = new ContentControl();
                ((ISupportInitialize)content).BeginInit();
                border.Child = content;
                content.Bind(ContentControl.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                content.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
                content.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                // The text is fixed black here, while font size is bound to the control instead of
                // the fixed 20 used by the filled pills.
                content.Foreground = (IBrush)new BrushConverter().ConvertFrom(context, CultureInfo.InvariantCulture, "Black");
                content.Bind(TemplatedControl.FontSizeProperty, new TemplateBinding(TemplatedControl.FontSizeProperty));
                ((ISupportInitialize)content).EndInit();
                ((ISupportInitialize)border).EndInit();
                return border;
            }
        }
        private class IconTileTemplateClosure
        {
            public static object Build(IServiceProvider provider)
            {
                var context = new XamlIlContext.Context<Styles>(provider, new object[] { SharedInstances.Singleton }, "avares://TallaVia/Resources/Styles/MainWindow.axaml");
                if (provider != null)
                {
                    var service = (IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider));
                    if (service != null)
                        context.RootObject = (Styles)service.RootObject;
                }
                var border = new Border();
                ((ISupportInitialize)border).BeginInit();
                // The border is registered as "BackColor" in the name scope; this template sets no
                // background for it.
                border.Name = "BackColor";
                context.AvaloniaNameScope.Register("BackColor", border);
                var icon = new Image();
                ((ISupportInitialize)icon).BeginInit();
                border.Child = icon;
                // The image is registered as "Ico" and gets no Source in this template, so it
                // shows nothing until a source is assigned.
                icon.Name = "Ico";
                context.AvaloniaNameScope.Register("Ico", icon);
                // The icon is fixed at 60 by 60, and the border around it has no size of its own.
                icon.Width = 60.0;
                icon.Height = 60.0;
                ((ISupportInitialize)icon).EndInit();
                ((ISupportInitialize)border).EndInit();
                return border;
            }
        }
        private class SizedIconTileTemplateClosure
        {
            public static object Build(IServiceProvider provider)
            {
                var context = new XamlIlContext.Context<Styles>(provider, new object[] { SharedInstances.Singleton }, "avares://TallaVia/Resources/Styles/MainWindow.axaml");
                if (provider != null)
                {
                    var service = (IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider));
                    if (service != null)
                        context.RootObject = (Styles)service.RootObject;
                }
                var border = new Border();
                ((ISupportInitialize)border).BeginInit();
                // This border is registered as "Back_color", so a lookup by name has to use this
                // exact spelling rather than "BackColor" from the other tile template.
                border.Name = "Back_color";
                context.AvaloniaNameScope.Register("Back_color", border);
                var image = new Image();
                ((ISupportInitialize)image).BeginInit();
                border.Child = image;
                // Width and Height of the image follow the templated control, so the control's
                // size sets the icon size; this image also gets no Source here.
                image.Bind(Layoutable.WidthProperty, new TemplateBinding(Layoutable.WidthProperty));
                image.Bind(Layoutable.HeightProperty, new TemplateBinding(Layoutable.HeightProperty));
                ((ISupportInitialize)image).EndInit();
                ((ISupportInitialize)border).EndInit();
                return border;
            }
        }
    }
}
