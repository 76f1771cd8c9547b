// Stand-in for the game's SimulationDistance: near/far simulation distance in zones.
public struct SimulationDistance
{
    public static readonly SimulationDistance OriginalDistance = new SimulationDistance(1, 2);

    public int NearSimulationDistance;
    public int FarSimulationDistance;

    public bool IsClassic { get { return NearSimulationDistance == OriginalDistance.NearSimulationDistance && FarSimulationDistance == OriginalDistance.FarSimulationDistance; } }

    public SimulationDistance(int near, int far)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
    }
}
