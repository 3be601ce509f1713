namespace DiagnoseFramework
{
    /// <summary>
    /// A named group of actual values, listed by their AVId.
    /// </summary>
    public struct ActualValueGroups
    {
        public int SortPost;
        public int[] AVIds;
        public string Desc;
    }
}
