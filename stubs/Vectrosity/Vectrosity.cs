// Stand-in for the Vectrosity line-drawing library: a line with a width and a texture; drawing it
// is the renderer's part and does nothing here. Called members only (the texture is the engine's
// Texture, held as an object so this stand-in needs no engine of its own).
namespace Vectrosity
{
    public class VectorLine
    {
        public string name;
        public float lineWidth;
        public object texture;
        public float textureScale = 1f;
        public object color;

        public VectorLine(string name, float width)
        {
            this.name = name;
            lineWidth = width;
        }

        public void Draw() { }
    }
}
