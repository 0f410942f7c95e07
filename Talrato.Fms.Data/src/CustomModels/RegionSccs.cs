/*
 * Groups a region with the list of its SCC models.
 */
using System.Collections.Generic;

namespace Talrato.Fms.Data.CustomModels
{
    public class RegionSccs
    {
        public RegionModel Region { get; set; }
        public List<SccModel> Sccs { get; set; }

        /// <summary>
        /// Creates empty objects so that neither property starts null; the other constructor stores
        /// the given references as they are.
        /// </summary>
        public RegionSccs()
        {
            Region = new RegionModel();
            Sccs = new List<SccModel>();
        }

        public RegionSccs(RegionModel region, List<SccModel> sccs)
        {
            Region = region;
            Sccs = sccs;
        }
    }
}
