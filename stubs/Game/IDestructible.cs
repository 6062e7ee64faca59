// Stand-in for the game: IDestructible, something that can take a hit.
public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}
