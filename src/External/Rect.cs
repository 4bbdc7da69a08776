namespace TypinatorExpansion.External
{
    /// <summary>
    /// Field order defines the memory layout seen by native calls, because a struct is laid out
    /// sequentially by default. Do not reorder or insert fields.
    /// </summary>
    public struct Rect
    {
        public int Left;        // x position of upper-left corner 
        public int Top;         // y position of upper-left corner  
        /// <summary>
        /// Right and Bottom are coordinates, not sizes. Width is Right - Left, so Left 100 and
        /// Right 300 give 200.
        /// </summary>
        public int Right;       // x position of lower-right corner  
        public int Bottom;      // y position of lower-right corner  
    }
}
