/*
 * Builds the index buffer for a tube whose vertices are laid out ring by ring, with two apex
 * vertices after all ring vertices. The caller must supply rings * sides + 2 vertices.
 */
namespace WarlockMod
{
    using System;

    /// <summary>Tube of rings closed at both ends by an apex cap.</summary>
    internal static class BeamTopology
    {
        internal static int[] ClosedTube(int rings, int sides)
        {
            if (rings < 2 || sides < 3)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Index count is (rings − 1) · sides quads × 6, plus two caps of sides triangles × 3.
            // For rings = 40 and sides = 12 that is 2808 + 72 = 2880.
            var triangles = new int[(rings - 1) * sides * 6 + sides * 6];
            var index = 0;
            for (var ring = 0; ring < rings - 1; ring += 1)
            {
                for (var side = 0; side < sides; side += 1)
                {
                    var a = ring * sides + side;
                    // The modulo wraps the last side back to side 0, closing each ring.
                    var b = ring * sides + (side + 1) % sides;
                    var c = a + sides;
                    var d = b + sides;
                    triangles[index++] = a;
                    triangles[index++] = c;
                    triangles[index++] = b;
                    triangles[index++] = b;
                    triangles[index++] = c;
                    triangles[index++] = d;
                }
            }

            for (var side = 0; side < sides; side += 1)
            {
                triangles[index++] = rings * sides;
                triangles[index++] = side;
                triangles[index++] = (side + 1) % sides;
                // The far cap lists its ring vertices in reverse order, so its winding faces the
                // opposite way from the near cap.
                triangles[index++] = rings * sides + 1;
                triangles[index++] = (rings - 1) * sides + (side + 1) % sides;
                triangles[index++] = (rings - 1) * sides + side;
            }

            return triangles;
        }
    }
}
