namespace TameBond
{
    /// <summary>One row of a bond stone's build cost.</summary>
    public struct Requirement
    {
        /// <summary>
        /// Item prefab name, as written before the colon in a stone line.
        /// </summary>
        public string Item;
        /// <summary>
        /// Count of that item, as written after the colon.
        /// </summary>
        public int Amount;
    }
}
