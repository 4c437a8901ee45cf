/*
 * Supplies the about page's icon path and page name, and a path to Documentation/index.html beside
 * the running executable.
 */
using System.Diagnostics;
using System.IO;
using TallaVia.Models;
using TallaVia.ViewModels.Base;

namespace TallaVia.ViewModels;

public class AboutViewModel : ViewModelBase, IPage
{
    public string ImagePath { get; } = "/Assets/Img/Info.png";
    public string Name { get; } = "О программе";

    /// <summary>
    /// Taken from the main module's directory: an executable at /opt/app/TallaVia gives
    /// /opt/app/Documentation/index.html.
    /// </summary>
    public string HtmlDocumentationLink =>
        Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!
            .FileName) + "/Documentation/index.html";
}
