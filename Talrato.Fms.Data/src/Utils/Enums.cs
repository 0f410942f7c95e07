/*
 * Groups the enums shared by the data layer, together with ParseState, which maps device state
 * strings onto SccState. Most enums set their numbers explicitly because the numbers are what get
 * stored. For example, DeviceUpdate casts UpdateType to a short column. LogFileType and MasterType
 * rely on default numbering from zero, so reordering their members changes their values.
 */
namespace Talrato.Fms.Data.Utils
{
    public class Enums
    {
        /// <summary>
        /// Each value is a distinct bit, so hardware kinds can be combined. For example, Scc5Net |
        /// Csi is 4 + 16 = 20, and Unknown = 0 means no bit is set.
        /// </summary>
        [System.Flags]
        public enum HardwareVersion
        {
            Unknown = 0,
            SccGen2 = 1,
            SccGen4 = 2,
            Scc5Net = 4,
            MercurySign = 8,
            Csi = 16
        }

        public enum LogFileType
        {
            SCCApiLog,
            SCCManagerLog
        }

        public enum ActionType
        {
            NotSet = 0,
            Add = 1,
            Edit = 2,
            Delete = 3
        }

        public enum AuditUserType
        {
            System = 0,
            User = 1,
            Scc = 2
        }

        /// <summary>
        /// The codes skip 7, 8, 11 to 15 and 18 to 20. A new member needs an explicit number so
        /// that existing codes keep their meaning.
        /// </summary>
        public enum UpdateType
        {
            SccPassword = 1,
            CodecSetting = 2,
            SccSetting = 3,
            Firmware = 4,
            ManagerSetting = 5,
            LicenseKey = 6,
            ServerCert = 9,
            SccUsername = 10,
            CertificateAuthorities = 16,
            MercuryImageList = 17,
            RegionAdminCredentials = 21,
            RegionInRoomPin = 22,
            RegionApiCredentials = 23
        }

        public enum AuditLogStatus
        {
            Success = 1,
            Error = 2
        }

        public enum MasterType
        {
            SCC,
            Manager,
            Merge,
            Remove
        }

        /// <summary>
        /// ParseState never returns None = -1; that method either maps a known string or throws.
        /// </summary>
        public enum SccState
        {
            None = -1,
            OffNetwork = 0,
            EnteringNetwork = 1,
            OnNetwork = 2,
            LeavingNetwork = 3,
            SccFirmwareUpdate = 4,
            ErrorRecovery = 5,
            MaintenanceMode = 6,
            UploadDone = 7
        }

        public enum AsyncTaskStatus
        {
            NotStarted = 0,
            InProgress = 1,
            Complete = 2,
            Error = 3,
            Canceled = 4
        }

        public enum SccSettingStatus
        {
            Passive = 0,
            Current = 1,
            Alarm = 2
        }

        /// <summary>
        /// Compares case-insensitively by lower-casing both sides. Three incoming names differ from
        /// the enum names: JoiningNetwork maps to EnteringNetwork, UpdatingFirmware to
        /// SccFirmwareUpdate, and SwitchError to ErrorRecovery. Any other text, including an empty
        /// string, reaches the final throw. A null state throws a NullReferenceException on its
        /// first ToLower call.
        /// </summary>
        public static SccState ParseState(string state)
        {
            if (state.ToLower().Equals("OffNetwork".ToLower()))
            {
                return SccState.OffNetwork;
            }
            else if (state.ToLower().Equals("JoiningNetwork".ToLower()))
            {
                return SccState.EnteringNetwork;
            }
            else if (state.ToLower().Equals("OnNetwork".ToLower()))
            {
                return SccState.OnNetwork;
            }
            else if (state.ToLower().Equals("LeavingNetwork".ToLower()))
            {
                return SccState.LeavingNetwork;
            }
            else if (state.ToLower().Equals("UpdatingFirmware".ToLower()))
            {
                return SccState.SccFirmwareUpdate;
            }
            else if (state.ToLower().Equals("SwitchError".ToLower()))
            {
                return SccState.ErrorRecovery;
            }
            else if (state.ToLower().Equals("MaintenanceMode".ToLower()))
            {
                return SccState.MaintenanceMode;
            }
            else if (state.ToLower().Equals("UploadDone".ToLower()))
            {
                return SccState.UploadDone;
            }
            else
            {
                throw new System.Exception("Invalid Scc State");
            }
        }


        /// <summary>
        /// The fixed region settings that are not codec settings; their negative ids stand in for
        /// a CodecSetting id.
        /// </summary>
        public enum SettingType
        {
            SCCCredential = -1,
            SCC5NetCredential = -2,
            SCC5NetPIN = -3,
            SignAdminCredential = -4,
            SignAPICredential = -5,
            CSICredential = -6,
            CSIPIN = -7
        }

        public enum UserType
        {
            SCCManager = 0,
            WindowsUser = 1
        }
    }
}
