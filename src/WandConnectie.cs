/*
 * Holds a nullable LineObject reference paired with a float, both publicly writable.
 */
namespace ObriZa
{
    public class WandConnectie
    {
        public LineObject? w;
        public float ang;
    }
}
