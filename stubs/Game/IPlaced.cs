// Stand-in for the game: IPlaced, a component told when its piece has been placed.
public interface IPlaced
{
    void OnPlaced();
}
