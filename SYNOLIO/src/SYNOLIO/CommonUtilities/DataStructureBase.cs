/*
 * Declares a generic delegate mapping a prior value and an object to T.
 */
namespace SYNOLIO.CommonUtilities
{
    #region RecursiveAction<T> delegate
    public delegate T RecursiveAction<T>(T last, T obj);
    #endregion
}
