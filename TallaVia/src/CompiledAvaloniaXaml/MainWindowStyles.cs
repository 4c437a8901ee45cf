/*
 * Builds Avalonia styling objects in code. One method fills a Styles collection with an include of
 * another style sheet, a template for Hyperlink, and colour rules for any Button inside a
 * Hyperlink. Another fills a ResourceDictionary with three font families. Each Create method makes
 * an empty container and passes it to its Populate counterpart.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;
using TallaVia.Controls;

namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal partial class MainWindowStyles
    {
        private static readonly Uri HyperlinkStylesUri = new Uri("avares://TallaVia/Controls/Hyperlink.axaml");
        /// <summary>
        /// Base for the font paths; "/Assets/Fonts/NeoSansPro.ttf#Neo Sans Pro" resolves inside the
        /// TallaVia assembly, and the part after # names the family inside the file.
        /// </summary>
        private static readonly Uri FontResourcesUri = new Uri("avares://TallaVia/Resources/Fonts.axaml");

        public static void PopulateHyperlinkStyles(IServiceProvider provider, Styles rootStyles)
        {
            var include = new StyleInclude(HyperlinkStylesUri)
            {
                Source = new Uri("/Resources/Styles/MainWindow.axaml", UriKind.Relative)
            };
            rootStyles.Add(include);

            var templateStyle = new Style(x => x.OfType<Hyperlink>());
            // The factory defers building the template content until the template is applied, and
            // it receives the provider.
            templateStyle.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(HyperlinkTemplateClosure.Build, provider)
            }));
            rootStyles.Add(templateStyle);

            var buttonStyle = new Style(x => x.OfType<Hyperlink>().Descendant().OfType<Button>());
            buttonStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("#2974cc")));
            // Takes the weight from the button's templated parent rather than fixing it here.
            buttonStyle.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, new TemplateBinding(TemplatedControl.FontWeightProperty)));
            rootStyles.Add(buttonStyle);

            // The leading colon makes this match a pseudoclass, not a style class.
            var pointerOverStyle = new Style(x => x.OfType<Hyperlink>().Descendant().OfType<Button>().Class(":pointerover"));
            pointerOverStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("#00BFFF")));
            rootStyles.Add(pointerOverStyle);

            // This is added after the pointer-over rule, so it wins while a button is both hovered
            // and pressed.
            var pressedStyle = new Style(x => x.OfType<Hyperlink>().Descendant().OfType<Button>().Class(":pressed"));
            pressedStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("LimeGreen")));
            rootStyles.Add(pressedStyle);
        }

        public static Styles CreateHyperlinkStyles(IServiceProvider provider)
        {
            var rootStyles = new Styles();
            PopulateHyperlinkStyles(provider, rootStyles);
            return rootStyles;
        }

        public static void PopulateFontResources(IServiceProvider provider, ResourceDictionary dictionary)
        {
            dictionary.Add("NeoSansPro", new FontFamily(FontResourcesUri, "/Assets/Fonts/NeoSansPro.ttf#Neo Sans Pro"));
            dictionary.Add("MontserratBold", new FontFamily(FontResourcesUri, "/Assets/Fonts/MontserratBold.ttf#Montserrat"));
            dictionary.Add("MontserratRegular", new FontFamily(FontResourcesUri, "/Assets/Fonts/MontserratRegular.ttf#Montserrat"));
        }

        public static ResourceDictionary CreateFontResources(IServiceProvider provider)
        {
            var dictionary = new ResourceDictionary();
            PopulateFontResources(provider, dictionary);
            return dictionary;
        }
    }
}
