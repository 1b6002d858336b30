using UnityEngine;

/**
    The game grid is a simple class that permits movement between cards.
    Directions are North, South, East, West, Over and Under.

    @see Card
 */

public class Grid 
{
    /**
        A card can link to six cards: north, south, east, west, over, under.
     */
    public enum Direction { NORTH, SOUTH, EAST, WEST, OVER, UNDER, NONE };

    /**
        @return Returns the reverse direction for the provided direction.
     */
    public static Direction opposite(Direction direction)
    {
        // Each direction maps to its reverse, so a link from one card to another can be mirrored
        // back. NONE and anything else map to NONE.
        switch (direction) {
            case Direction.NORTH:
                return Direction.SOUTH;
            case Direction.SOUTH:
                return Direction.NORTH;
            case Direction.EAST:
                return Direction.WEST;
            case Direction.WEST:
                return Direction.EAST;
            case Direction.OVER:
                return Direction.UNDER;
            case Direction.UNDER:
                return Direction.OVER;
            default:
                return Direction.NONE;
        }
    }

    /// <summary>
    /// This lists the six real directions without NONE. The array is shared, so callers must not
    /// modify it.
    /// </summary>
    private static Direction[] s_directions = {
                Direction.NORTH, Direction.SOUTH, Direction.EAST, Direction.WEST, Direction.OVER, Direction.UNDER};

    public static Direction[] Directions()
    {
        return s_directions;
    }
}
