using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using TallaVia.Controls;

namespace CompiledAvaloniaXaml
{
    internal partial class MainWindowStyles
    {
        /// <summary>
        /// The context the closures build with. The XAML compiler emits a top-level
        /// CompiledAvaloniaXaml.XamlIlContext into every assembly with .axaml files, so this one is
        /// nested here, where the closures find it first.
        /// </summary>
        private static class XamlIlContext
        {
            public class Context<TTarget> : IServiceProvider, ITypeDescriptorContext, IUriContext, IRootObjectProvider
            {
                private readonly IServiceProvider _parentServiceProvider;
                private readonly object[] _staticProviders;

                public TTarget RootObject;

                /// <summary>
                /// The name scope the provider gives (a template's own scope), or a new one.
                /// </summary>
                public readonly INameScope AvaloniaNameScope;

                public Context(IServiceProvider parentServiceProvider, object[] staticProviders, string baseUri)
                {
                    _parentServiceProvider = parentServiceProvider;
                    _staticProviders = staticProviders;
                    // Relative asset paths given to type converters resolve against this URI.
                    BaseUri = new Uri(baseUri);
                    AvaloniaNameScope = (INameScope)parentServiceProvider?.GetService(typeof(INameScope)) ?? new NameScope();
                }

                public Uri BaseUri { get; set; }

                object IRootObjectProvider.RootObject => RootObject;

                object IRootObjectProvider.IntermediateRootObject => RootObject;

                public object GetService(Type serviceType)
                {
                    if (serviceType.IsInstanceOfType(this))
                        return this;
                    if (serviceType == typeof(INameScope))
                        return AvaloniaNameScope;
                    foreach (var provider in _staticProviders)
                    {
                        if (serviceType.IsInstanceOfType(provider))
                            return provider;
                    }
                    return _parentServiceProvider?.GetService(serviceType);
                }

                IContainer ITypeDescriptorContext.Container => null;

                object ITypeDescriptorContext.Instance => null;

                PropertyDescriptor ITypeDescriptorContext.PropertyDescriptor => null;

                void ITypeDescriptorContext.OnComponentChanged()
                {
                }

                bool ITypeDescriptorContext.OnComponentChanging() => false;
            }
        }

        /// <summary>
        /// Static service providers passed to every context. The compiler's XML namespace info
        /// would sit here; these closures resolve no types by name, so the singleton provides nothing.
        /// </summary>
        private static class SharedInstances
        {
            public static readonly object Singleton = new();
        }

        /// <summary>
        /// Hyperlink's template: a button that shows the link's Text.
        /// </summary>
        private class HyperlinkTemplateClosure
        {
            public static object Build(IServiceProvider provider)
            {
                var button = new Button();
                ((ISupportInitialize)button).BeginInit();
                button.Bind(ContentControl.ContentProperty, new TemplateBinding(Hyperlink.TextProperty));
                ((ISupportInitialize)button).EndInit();
                return button;
            }
        }
    }
}
