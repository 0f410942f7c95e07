/*
 * Records one pending update for an Scc, storing the kind as the short value of the UpdateType
 * enum and an optional id of the changed parameter.
 */
using System;
using static Talrato.Fms.Data.Utils.Enums;

namespace Talrato.Fms.Data.Models
{
    // data model
    public class SccUpdate
    {
        public SccUpdate()
        {
        }

        /// <summary>
        /// Both constructors mark the row as not deleted, and UpdatedParamId defaults to -1 when no
        /// parameter applies. This overload leaves SccId as Guid.Empty.
        /// </summary>
        public SccUpdate(UpdateType updateType, int updatedParamId = -1)
        {
            Deleted = false;
            UpdateType = (short) updateType;
            UpdatedParamId = updatedParamId;
        }

        public SccUpdate(Guid sccId, UpdateType updateType, int updatedParamId = -1)
        {
            Deleted = false;
            SccId = sccId;
            UpdateType = (short) updateType;
            UpdatedParamId = updatedParamId;
        }


        public int Id { get; set; }
        public Guid SccId { get; set; }
        public short UpdateType { get; set; }//Enum.UpdateType
        public int UpdatedParamId { get; set; }
        public bool Deleted { get; set; }
        public Scc Scc { get; set; }
    }
}
