/*
 * Lists the four sides an entry can start from, one value per side.
 */
using LandeVio.Domain.Sales;

namespace LandeVio.Application.Analytics;

public enum EntryDirection
{
    TopToBottom,
    BottomToTop,
    LeftToRight,
    RightToLeft
}
