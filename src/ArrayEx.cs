/*
 * Builds jagged arrays of m rows, each a separate new array of n default-valued elements.
 */
namespace Circuit
{
    public static class ArrayEx
    {
        public static T[][] New<T>(int m, int n)
        {
            T[][] arr = new T[m][];
            for (int i = 0; i < m; i++)
                arr[i] = new T[n];
            return arr;
        }
    }
}
