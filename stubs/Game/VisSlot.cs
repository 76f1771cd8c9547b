// Stand-in for the game's VisSlot: the visual equipment slots of a character.
public enum VisSlot
{
    HandLeft,
    HandRight,
    BackLeft,
    BackRight,
    Chest,
    Legs,
    Helmet,
    Cape,
    Utility
}
