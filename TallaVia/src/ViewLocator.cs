using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System;
using TallaVia.ViewModels.Base;


namespace TallaVia
{
    /// <summary>
    /// Resolves a view for a view model by naming convention.
    /// </summary>
    public class ViewLocator : IDataTemplate
    {

        public Control Build(object data)
        {
            // Every "ViewModel" in the full name is replaced, the namespace included; for example,
            // TallaVia.ViewModels.ArchiveViewModel becomes TallaVia.Views.ArchiveView.
            string name = data.GetType().FullName!.Replace("ViewModel", "View");
            Type? type = Type.GetType(name);

            if(type is not null)
            {
                return (Control)Activator.CreateInstance(type)!;
            }
            // An unresolved name shows a placeholder text instead of throwing.
            return new TextBlock { Text = "Not Found: " + name };

        }

        /// <summary>
        /// Only ViewModelBase instances are templated by this locator.
        /// </summary>
        public bool Match(object? data)
        {
            return data is ViewModelBase;
        }
    }
}
