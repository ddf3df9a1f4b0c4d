/*
 * Holds one page of results in get-only properties set once by the constructor, which keeps the
 * given list rather than a copy; ushort caps page numbers at 65535.
 */
using System.Collections.Generic;

namespace TeleService.Shared.ApiModel
{
	public class PagedModel<T>
	{
        public List<T> PageList { get; }
        public ulong TotalCount { get; }
        public ushort Page { get; }
        public ushort PageSize { get; }

        public PagedModel(List<T> pageList, ulong totalCount, ushort page, ushort pageSize)
		{
			PageList = pageList;
			TotalCount = totalCount;
            Page = page;
            PageSize = pageSize;
		}
	}
}
