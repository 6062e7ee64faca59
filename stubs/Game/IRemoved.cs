// Stand-in for the game: IRemoved, what a piece does when a player takes it down with the hammer.
public interface IRemoved
{
    void OnRemoved();
}
