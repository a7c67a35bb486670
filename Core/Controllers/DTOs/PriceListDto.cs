/*
 * Price list and discount ids, counter prices, coverage flag and version used to price a release.
 */
namespace Core.Controllers.DTOs;

public class PriceListDto 
{
    public int? PriceListId { get; set; }
    public int? DiscountId { get; set; }
    public IReadOnlyCollection<double> CounterPrice { get; set; }
    public bool UseCoverage { get; set; }
    public int Version { get; set; }
}
