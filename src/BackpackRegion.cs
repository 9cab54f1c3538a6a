/*
 * Tests whether an island counts as a pack piece from its vertex count and its chest-relative
 * bounds. Because && binds tighter than ||, the island passes either a narrow vertex-count window
 * with tight box limits, or a looser box test that needs at least six vertices and checks the
 * vertical centre.
 */
namespace WarlockMod
{
    internal static class BackpackRegion
    {
        internal static bool IsPack(int vertices, float minX, float maxX, float minY, float maxY, float minZ, float maxZ)
        {
            var vertical = (minY + maxY) * 0.5f;
            return vertices >= 1350 && vertices <= 1450 && minX >= -0.19f && maxX <= 0.30f
                && minY >= -0.22f && maxY <= 0.42f && maxY - minY >= 0.50f && minZ >= -0.41f
                && minZ <= -0.30f && maxZ <= 0.02f && maxZ >= -0.08f
                || vertices >= 6 && minX >= -0.36f && maxX <= 0.36f && minY >= -0.62f && maxY <= 0.42f
                && vertical >= -0.43f && vertical <= 0.28f && minZ < -0.22f && maxZ <= -0.08f;
        }
    }
}
