// Stand-in for the game: IMonoUpdater, a component the game's update loop drives (Fish.Instances holds them).
public interface IMonoUpdater
{
}
