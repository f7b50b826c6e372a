/*
 * Commands with table view support expose record filtering and pagination parameters.
 */
using QUASADEX.Commands.Database.Parameters;

namespace QUASADEX.Interfaces
{
    public interface ICommandWithTableViewSupport
    {
        RecordSetFilteringParameters Filtering { get; }
        RecordSetPaginationParameters Pagination { get; }
    }
}
