// Stand-in for the game's IMonoUpdater: objects the game updates from one shared list per type.
public interface IMonoUpdater
{
}
