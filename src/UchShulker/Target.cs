/*
 * Holds a player id, a distance in tiles, and alive and visible flags.
 */
namespace UchShulker {
    public struct Target {
        public int PlayerId;
        public float DistanceTiles;
        public bool Alive;
        public bool Visible;
    }
}
