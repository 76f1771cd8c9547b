// Stand-in for the game's IDestructible: what a hit can damage besides a creature (pieces, rocks, trees).
public interface IDestructible
{
    void Damage(HitData hit);
}
