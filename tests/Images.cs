/// <summary>Image data the tests program: a pattern that differs by page and by seed.</summary>
static class Images
{
    public static byte[] Image(int pages, int seed) => Enumerable.Range(0, pages * 512).Select(i => (byte)(i * seed + i / 512)).ToArray();

    /// <summary>A user-area image of the given pages (seed 3), as region 0.</summary>
    public static Dictionary<int, byte[]> User(int pages) => new() { [0] = Image(pages, 3) };
}
