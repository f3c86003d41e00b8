namespace Circuit
{
    public class RowInfo
    {
        public const int ROW_NORMAL = 0; // ordinary value
        public const int ROW_CONST = 1; // value is constant
        public const int ROW_EQUAL = 2; // value is equal to another value
        public int nodeEq, type, mapCol, mapRow;
        public double value;
        public bool rsChanges, lsChanges, dropRow;
        /// <summary>
        /// Every new row starts as ROW_NORMAL; other types must be set explicitly.
        /// </summary>
        public RowInfo() {
            type = ROW_NORMAL;
        }
    }

}
