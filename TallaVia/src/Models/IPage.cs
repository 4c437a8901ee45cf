namespace TallaVia.Models;

/// <summary>
/// A page of the main window's menu: the title and the icon path it is listed with.
/// </summary>
public interface IPage
{
    string Name { get; }
    string ImagePath { get; }
}
