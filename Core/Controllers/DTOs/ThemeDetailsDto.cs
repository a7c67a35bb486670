/*
 * Theme with lowercase property names: id, name, base URL, color scheme, sprites, and styles with
 * enabled, pressed and disabled colors.
 */
namespace Core.Controllers.DTOs;

public class ThemeDetailsDto
{
    public string id { get; set; }
    public string name { get; set; }
    public string baseUrl { get; set; }
    public ColorScheme colorScheme { get; set; }
    public List<Sprite> sprites { get; set; }
    public List<Style> styles { get; set; }
}

public class ColorScheme
{
    public string color { get; set; }
    public string font { get; set; }
}

public class Sprite
{
    public int iconWidth { get; set; }
    public string spriteUrl { get; set; }
}

public class StyleColorScheme
{
    public string enabled { get; set; }
    public string pressed { get; set; }
    public string disabled { get; set; }
}

public class Style
{
    public string id { get; set; }
    public string name { get; set; }
    public StyleColorScheme colorScheme { get; set; }
    public int pos { get; set; }
    /// <summary>
    /// Typed as object, so any JSON value can end up here.
    /// </summary>
    public object iconUrl { get; set; }
}
