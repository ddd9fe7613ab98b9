using System.Drawing.Drawing2D;

namespace WelveVo.UI;

/// <summary>
/// Plain colour slots for one theme; nothing here sets defaults, so every field starts as an empty
/// Color until assigned.
/// </summary>
internal sealed class Palette
{
    public Color Teal, Ocean;
    public Color Primary;
    public Color PrimaryLight;
    public Color Accent;
    public Color AccentHover;
    public Color AccentSoft;
    public Color OnAccent;
    public Color Background;
    public Color Surface;
    public Color Card;
    public Color Hover;
    public Color Border;
    public Color Text;
    public Color Muted;
    public Color Subtle;
    public Color Success;
    public Color Warning;
    public Color Danger;
}
