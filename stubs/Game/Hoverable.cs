// Stand-in for the game: Hoverable, something that shows a text when looked at.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
