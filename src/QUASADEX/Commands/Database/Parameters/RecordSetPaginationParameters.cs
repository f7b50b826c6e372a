/*
 * Plain holder for skip/top paging values and a sort key with direction.
 */
namespace QUASADEX.Commands.Database.Parameters
{
    public class RecordSetPaginationParameters
    {
        public int Skip;
        public int Top;
        public string SortingKey;
        public bool SortDescending;
    }
}
