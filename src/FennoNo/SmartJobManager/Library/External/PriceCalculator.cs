/*
 * Computes a single fixed price for a job from the user's counter price list and stores it on the
 * job as a range whose Min equals Max, marked actual. The price is black-and-white clicks plus
 * color clicks, both scaled by copies, plus a per-sheet amount looked up by the paper index.
 */
using log4net;
using FennoNo.SmartJobManager.Library.ApiModels;
using System.Linq;

namespace FennoNo.SmartJobManager.Library.External
{
    public static class PriceCalculator
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(PriceCalculator));

        public static void UpdateJobPrice(Job job, UserPriceList priceList)
        {
            var counterPrice = priceList.counterPrice.ToArray();
            var paperTypeIndex = job.Paper;
            var counterClicks = GetCounterClicks(paperTypeIndex);

            var amountCopies = job.Copies;
            var pageCount = job.PageCount;

            // E.g. 10 pages with 4 color, 2 copies and one click per page give 6 × 1 ×
            // counterPrice[0] × 2 plus 4 × 1 × counterPrice[1] × 2.
            var priceBw = (job.PageCount - job.ColorCount) * counterClicks * counterPrice[0] * amountCopies;
            var priceColor = job.ColorCount * counterClicks * counterPrice[1] * amountCopies;

            if (job.Duplex.HasValue)
            {
                // A Duplex value of true counts sheets, rounding up: 5 pages become 3.
                pageCount = job.Duplex.Value == true ? (pageCount + 1) / 2 : pageCount;
            }
            var priceProcessing = counterPrice[paperTypeIndex] * pageCount;

            var price = priceColor + priceBw + priceProcessing;
            job.PriceRange = new Price() { Min = price, Max = price, IsActual = true };
            _log.Info($"Updated job price to {price}.");
        }

        private static int GetCounterClicks(int paper)
        {
            switch (paper)
            {
                case 6:
                case 18:
                case 12:
                    {
                        return 2;
                    }
                default:
                    return 1;
            }
        }
    }
}
