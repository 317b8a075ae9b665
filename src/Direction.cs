/*
 * Fixed set of transfer directions as two shared instances. The constructor is private, so
 * comparing by reference is enough, and ToString gives the display text.
 */
namespace norbenor.tokengen
{
    public sealed class Direction
    {
        public static readonly Direction UPLOAD = new Direction("Upload");
        public static readonly Direction DOWNLOAD=new Direction("Download");
        private readonly string value;

        private Direction(string inValue)
        {
            this.value = inValue;
        }

        public override string ToString()
        {
            return this.value;
        }

        internal static Direction getDefault()
        {
            return Direction.UPLOAD;
        }
    }
}
